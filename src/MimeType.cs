namespace Dalrazo.Box;

/// <summary>
/// The MIME type of a file, looked up from its extension; ToString gives the type text.
/// </summary>
public readonly record struct MimeType(string Value)
{
    public static MimeType FromPath(string path) => new(MimeTypes.GetMimeType(Path.GetFileName(path)));

    public override string ToString() => Value;
}
