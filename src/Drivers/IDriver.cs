using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers.Metadata;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// Represents a contract for managing file and directory operations asynchronously across a variety of storage mechanisms.
/// </summary>
public interface IDriver
{
    /// <summary>Uploads a file (not chunked).</summary>
    /// <param name="path">Path to the file to upload, relative to the root of the virtual file system.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="content">Stream providing binary content.</param>
    /// <param name="checksum">Expected checksum of the uploaded content. Parameter can be null or empty string - if not provided, file is uploaded without verification. Implementations should manage checksum format and algorithm internally, ensuring it remains consistent from uploading to verification.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task UploadFileAsync(string path, PathParameters parameters, Stream content, string? checksum, CancellationToken cancellationToken = default);

    /// <summary>Uploads a file chunk or starts/completes a chunked upload.</summary>
    /// <param name="path">Path to the file to upload, relative to the root of the virtual file system.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="content">Stream providing bytes of the chunk. Must contain exactly the number of bytes indicated by <paramref name="uploadInfo"/>.</param>
    /// <param name="uploadInfo">Chunked upload state. Set <see cref="ChunkedUploadInfo.UploadId"/> null to start a new upload.
    /// On final chunk (Done = true), <see cref="ChunkedUploadInfo.FileChecksum"/> is checked if it is not null or an empty string.
    /// The validity of the checksum has to be verified according to the checksum provided during the start of the upload.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns <see cref="ChunkedUploadResult"/> for requesting the next chunk. If <see cref="ChunkedUploadResult.Done"/> is true,
    /// the file has been fully uploaded and no further chunk upload is needed.</returns>
    Task<ChunkedUploadResult> UploadFileChunkAsync(string path, PathParameters parameters, Stream content, ChunkedUploadInfo uploadInfo, CancellationToken cancellationToken = default);

    /// <summary>Starts a binary read stream of the file's content.</summary>
    /// <param name="path">Path to the file to read and download, relative to the root of the virtual file system.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Stream of binary content. Consumer should dispose when done.</returns>
    Task<Stream> DownloadFileAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Creates a new directory at the specified path, creating any missing parent directories.</summary>
    /// <param name="path">Path to the directory, relative to the root of the virtual file system.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task CreateDirectoryAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Deletes the object at the specified path.</summary>
    /// <param name="path">Path to the object, relative to the root of the virtual file system.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task DeleteObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the object at the specified path.</summary>
    /// <param name="path">Path to the object, relative to the root of the virtual file system.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Retrieved object (directory or file per driver implementation).</returns>
    Task<IObject> GetObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Lists the children of the directory at the specified path.</summary>
    /// <param name="path">Path to the directory to list, relative to the root of the virtual file system.</param>
    /// <param name="offset">Zero-based index of the first child to return.</param>
    /// <param name="limit">Maximum number of children to return.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>List of object names and their corresponding objects.</returns>
    Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(string path, int offset, int limit, PathParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Renames the object at the specified path.</summary>
    /// <param name="path">Path to the object to rename, relative to the root of the virtual file system.</param>
    /// <param name="newName">New name of the object.</param>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task RenameObjectAsync(string path, string newName, PathParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Moves the object at the specified source path to the specified destination path.</summary>
    /// <param name="sourcePath">Path to the object to move, relative to the root of the virtual file system.</param>
    /// <param name="sourceParameters">Parameters resolved from the source path by the virtual file system and derived from the mount path pattern.</param>
    /// <param name="destPath">New path (including name) of the object, relative to the root of the virtual file system.</param>
    /// <param name="destParameters">Parameters resolved from the destination path by the virtual file system and derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task MoveObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath, PathParameters destParameters, CancellationToken cancellationToken = default);

    /// <summary>Copies the object at the specified source path to the specified destination path.</summary>
    /// <param name="sourcePath">Path to the object to copy, relative to the root of the virtual file system.</param>
    /// <param name="sourceParameters">Parameters resolved from the source path by the virtual file system and derived from the mount path pattern.</param>
    /// <param name="destPath">Path to the destination, relative to the root of the virtual file system.</param>
    /// <param name="destParameters">Parameters resolved from the destination path by the virtual file system and derived from the mount path pattern.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task CopyObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath, PathParameters destParameters, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the metadata service associated with the specified path.</summary>
    /// <param name="parameters">The parameters of the driver, derived from the mount path pattern.</param>
    /// <returns>Metadata service for items in the path.</returns>
    IMetadataService GetMetadataService(PathParameters parameters);

    /// <summary>Retrieves the access control service for this specified path.</summary>
    /// <returns>Access control service the items in the path.</returns>
    IAccessControlService GetAccessControlService();

    /// <summary>
    /// Gets a collection of supported path parameters for the current driver instance.
    /// These path parameters are used when mounting the driver into the <see cref="IVirtualFileSystem"/>.
    /// </summary>
    IReadOnlyCollection<string> SupportedPathParameters { get; }
}
