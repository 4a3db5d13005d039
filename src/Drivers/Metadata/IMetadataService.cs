using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>A service for managing metadata associated with a specific file or directory path.</summary>
public interface IMetadataService
{
    /// <summary>Gets the metadata of the file or directory at the specified path.</summary>
    /// <param name="path">Path to the file or directory, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Metadata of the file or directory at the specified path.</returns>
    Task<IMetadata> GetObjectMetadataAsync(string path, CancellationToken cancellationToken = default);
}
