using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Drivers.Metadata;

namespace Dalrazo.Box;

/// <summary>
/// A virtual file system that can mount multiple storage drivers at different paths and provides a unified interface for file operations.
/// </summary>
public interface IVirtualFileSystem
{
    /// <summary>Mounts a driver instance at the given mount path.</summary>
    /// <param name="driver">Driver implementation. Paths passed to the driver's methods are relative (URL-decoded, normalized) to the driver's root.</param>
    /// <param name="mountPath">Path within the virtual file system. Must start with '/'.</param>
    /// <param name="parameterDiscoverers">Parameter discoverers used by admin UI to help populate path variables during path configuration.</param>
    void MountDriver(IDriver driver, string mountPath, params IParameterValueDiscoverer[] parameterDiscoverers);

    /// <summary>Unmounts the driver mounted at the given mount path.</summary>
    /// <param name="mountPath">Mount path to unmount.</param>
    void UnmountDriver(string mountPath);

    /// <summary>Gets information about where the driver is mounted within the path.</summary>
    /// <param name="mountPath">Mount path.</param>
    /// <returns>Mount point info.</returns>
    public IMountPoint GetMountPoint(string mountPath);

    /// <summary>Lists all mount points (keyed by mount path), paginated.</summary>
    /// <param name="offset">How many mount points to skip.</param>
    /// <param name="limit">How many mount points to take after skipping.</param>
    /// <returns>Page of mount points.</returns>
    Page<IMountPoint> ListMountPoints(int offset = 0, int limit = 100);

    /// <summary>Finds the mount point that a path uses, along with driver name and strict path.</summary>
    /// <param name="path">Path to find the driver for, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>
    /// <c>Item1</c> - driver currently associated with the mount point;<br />
    /// <c>Item2</c> - path parameters extracted from the path, based on the mount path pattern of the driver;<br />
    /// <c>Item3</c> - strict path, i.e. the remainder of the path that is not part of the mount path and is used to identify the file in the driver's storage. It should always start with a <c>/</c>.<br />
    /// For example, for a driver mounted at <c>/local/{region}/</c> and a path of <c>/local/us-west-2/example/file.txt</c>, the strict path would be <c>/example/file.txt</c>.
    /// </returns>
    Task<(IMountPoint MountPoint, PathParameters Parameters, string RelativePath)> FindMountPointAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Uploads a file (not chunked).</summary>
    /// <param name="path">Path to the file, relative to the root of the virtual file system.</param>
    /// <param name="content">Stream providing binary content. Will not be disposed by this implementation.</param>
    /// <param name="checksum">Expected checksum of the uploaded content. Parameter can be null or empty string - if not provided, file is uploaded without verification. Implementations should manage checksum format and algorithm internally, ensuring it remains consistent from uploading to verification.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task UploadFileAsync(string path, Stream content, string checksum, CancellationToken cancellationToken = default);

    /// <summary>Uploads a file chunk or starts/completes a chunked upload.</summary>
    /// <param name="path">Path to the file, relative to the root of the virtual file system.</param>
    /// <param name="content">Stream providing bytes of the chunk. Must contain exactly the number of bytes indicated by <paramref name="uploadInfo"/>.</param>
    /// <param name="uploadInfo">Chunked upload state. Set <see cref="ChunkedUploadInfo.UploadId"/> null to start a new upload.
    /// On final chunk (Done = true), <see cref="ChunkedUploadInfo.FileChecksum"/> is checked if it is not null or an empty string.
    /// The validity of the checksum has to be verified according to the checksum provided during the start of the upload.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns <see cref="ChunkedUploadResult"/> for requesting the next chunk. If <see cref="ChunkedUploadResult.Done"/> is true,
    /// the file has been fully uploaded and no further chunk upload is needed.</returns>
    Task<ChunkedUploadResult> UploadFileChunkAsync(string path, Stream content, ChunkedUploadInfo uploadInfo, CancellationToken cancellationToken = default);

    /// <summary>Starts a binary read stream of the file's content.</summary>
    /// <param name="path">Path to the file, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Stream of binary content. Consumer should dispose when done.</returns>
    Task<Stream> DownloadFileAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Creates a new directory at the specified path, creating any missing parent directories.</summary>
    /// <param name="path">Path to the directory, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Deletes the object at the specified path.</summary>
    /// <param name="path">Path to the object, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task DeleteObjectAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the object at the specified path.</summary>
    /// <param name="path">Path to the object, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Retrieved object (directory or file per driver implementation).</returns>
    Task<IObject> GetObjectAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Lists the children of the directory at the specified path.</summary>
    /// <param name="path">Path to the directory, relative to the root of the virtual file system.</param>
    /// <param name="offset">Zero-based index of the first child to return.</param>
    /// <param name="limit">Maximum number of children to return.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>List of object names and their corresponding objects.</returns>
    Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(string path, int offset = 0, int limit = 100, CancellationToken cancellationToken = default);

    /// <summary>Renames the object at the specified path.</summary>
    /// <param name="path">Path to the object, relative to the root of the virtual file system.</param>
    /// <param name="newName">New name of the object.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task RenameObjectAsync(string path, string newName, CancellationToken cancellationToken = default);

    /// <summary>Moves the object at the specified source path to the specified destination path.</summary>
    /// <param name="sourcePath">Path to the object to move, relative to the root of the virtual file system.</param>
    /// <param name="destPath">New path (including name) of the object, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task MoveObjectAsync(string sourcePath, string destPath, CancellationToken cancellationToken = default);

    /// <summary>Copies the object at the specified source path to the specified destination path.</summary>
    /// <param name="sourcePath">Path to the object, relative to the root of the virtual file system.</param>
    /// <param name="destPath">Path to the destination, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task CopyObjectAsync(string sourcePath, string destPath, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the metadata service for the object at the specified path.</summary>
    /// <param name="path">Path to the object, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Metadata service for the object.</returns>
    Task<IMetadata> GetObjectMetadataAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Checks if a given user has the specified permissions to perform an action on the resource at the specified path.</summary>
    /// <param name="principalId">Identifier of the user to check permissions for.</param>
    /// <param name="path">Path to the resource to check permissions for.</param>
    /// <param name="permission">Specific permission(s) to check.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>True if the user has the specified permissions, false otherwise. Null if their access cannot be determined.</returns>
    Task<bool?> HasPermissionAsync(string principalId, string path, PermissionFlags permission, CancellationToken cancellationToken = default);

    /// <summary>Lists all permission entries for a given user, paginated.</summary>
    /// <param name="principalId">Identifier of the user whose permissions are to be listed.</param>
    /// <param name="mountPath">Path to the resource to list permissions for. All mount points are used.</param>
    /// <param name="offset">How many permission entries to skip.</param>
    /// <param name="limit">How many permission entries to take after skipping.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A page of permission entries for the specified user.</returns>
    Task<Page<PermissionEntry>> ListPermissionsAsync(string principalId, string mountPath, int offset, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the allowed and denied permissions for a given user on the resource at the specified path.
    /// </summary>
    /// <param name="principalId">Identifier of the user to check permissions for.</param>
    /// <param name="path">Path to the resource to check permissions for.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>
    /// The allowed and denied permissions for the user on the resource at the specified path in the first and second elements, respectively.
    /// The third element is a boolean indicating whether permissions inheritance is broken at this path. If null, then permission is not set for the specified user and path.
    /// </returns>
    Task<(PermissionFlags Allow, PermissionFlags Deny, bool BreakInheritance)?> GetPermissionsAsync(string principalId, string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the allowed and denied permissions and permission inheritance for a given user on the resource at the specified path.
    /// </summary>
    /// <param name="principalId">Identifier of the user to set permissions for.</param>
    /// <param name="path">Path to the resource to set permissions for.</param>
    /// <param name="allow">Permissions to allow for the user on the specified path.</param>
    /// <param name="deny">Permissions to deny for the user on the specified path.</param>
    /// <param name="breakInheritance">Indicates whether to break permissions inheritance at this path.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task SetPermissionAsync(string principalId, string path, PermissionFlags allow, PermissionFlags deny, bool breakInheritance, CancellationToken cancellationToken = default);

    /// <summary>Removes all permissions for a given user on the resource at the specified path.</summary>
    /// <param name="principalId">Identifier of the user to remove permissions for.</param>
    /// <param name="path">Path to the resource to remove permissions for.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <exception cref="InvalidOperationException">When no permissions are set at this path.</exception>
    Task RemovePermissionAsync(string principalId, string path, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the effective permissions for a given user on the resource at the specified path.</summary>
    /// <param name="principalId">Identifier of the user to check permissions for.</param>
    /// <param name="path">Path to the resource to check permissions for.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Effective permissions given to the user on the specified path. Null if their permissions cannot be determined.</returns>
    Task<PermissionFlags?> GetEffectivePermissionsAsync(string principalId, string path, CancellationToken cancellationToken = default);

    /// <summary>Snapshots this virtual file system (mount points + access control config) into its serializable form.</summary>
    /// <param name="factory">Driver factory used to describe drivers back into type + config.</param>
    VirtualFileSystemConfig GetConfig(IDriverFactory factory);
}
