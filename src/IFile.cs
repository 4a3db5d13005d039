using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box;

/// <summary>
/// Represents a virtual file, which contains content (data stream).
/// </summary>
public interface IFile : IObject
{
    /// <summary>Gets the size, in bytes, of the file content.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The content size in bytes.</returns>
    Task<long> GetSizeAsync(CancellationToken cancellationToken = default);

    /// <summary>Opens a read stream over the file content.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A readable stream of the file content.</returns>
    Task<Stream> GetContentAsync(CancellationToken cancellationToken = default);
}
