/*
 * Reads a list of streams as one forward-only stream: each read is served by the current source,
 * and a source that returns 0 bytes is left for the next one. The position counts only bytes
 * returned; seeking, writing and length are not supported.
 */
namespace Dalrazo.Box.Drivers;

/// <summary>
/// A read-only stream that reads the given streams one after the other; disposing it disposes
/// them.
/// </summary>
public class ConcatStream(List<Stream> streams) : Stream
{
    private readonly List<Stream> _streams = streams;
    private int _current;
    private long _position;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // A zero-length buffer returns 0 at once. Each read comes from a single source, so one
        // call never spans two of them. For example, memory streams of 3 and 2 bytes read with a
        // 10-byte buffer give 3, then 2, then 0.
        while (_current < _streams.Count && buffer.Length > 0)
        {
            var read = _streams[_current].Read(buffer);
            if (read > 0)
            {
                _position += read;
                return read;
            }
            _current++;
        }
        return 0;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Every source is disposed, including ones never read.
        if (disposing)
            _streams.ForEach(stream => stream.Dispose());
        base.Dispose(disposing);
    }
}
