/*
 * Wraps another driver and checks the calling user's permissions before passing each file
 * operation on to it. Every guarded method first gets the user id through the injected delegate.
 * It then asks an access control service, created from the factory for this mount path, for that
 * user's effective permissions on a path, and throws UnauthorizedAccessException when any required
 * flag is missing. Operations that add content check the parent directory, operations on an
 * existing object check the object's own path, and move and copy check both source and
 * destination. A call reaches the inner driver only after all of its checks pass.
 */
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers.Metadata;
using System.Diagnostics;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// The debugger shows the mount path, which is also the key this class uses to get an access
/// control service from the factory.
/// </summary>
[DebuggerDisplay("AccessControl: {_mountPath}")]
public class AccessControlDriver(
    string mountPath,
    IDriver inner,
    IAccessControlServiceFactory accessControlServiceFactory,
    GetCurrentUserIdAsync getCurrentUserIdAsync) : IDriver
{
    private readonly string _mountPath = mountPath;
    private readonly IDriver _inner = inner;
    private readonly IAccessControlServiceFactory _accessControlServiceFactory = accessControlServiceFactory;
    private readonly GetCurrentUserIdAsync _getCurrentUserIdAsync = getCurrentUserIdAsync;

    /// <summary>
    /// Gives callers the wrapped driver that every operation here is forwarded to.
    /// </summary>
    public IDriver InnerDriver => _inner;

    /// <summary>
    /// Asks a service from the factory for the user's effective flags on the path, and requires
    /// every flag in requiredPermissions, not just one of them. For example, if Upload | Traverse
    /// is required and only Traverse is granted, the AND gives Traverse, which differs from the
    /// required set. The method then throws, and the message names the missing part, required &amp;
    /// ~granted, which is Upload. On success it returns the full effective set, which this class's
    /// own methods ignore.
    /// </summary>
    private async Task<PermissionFlags> CheckPermissionsAsync(
        string currentUserId,
        string path,
        PermissionFlags requiredPermissions,
        CancellationToken cancellationToken = default)
    {
        PermissionFlags permission = await _accessControlServiceFactory.Create(_mountPath).GetEffectivePermissionsAsync(currentUserId, path, cancellationToken);

        if ((permission & requiredPermissions) != requiredPermissions)
        {
            throw new UnauthorizedAccessException($"User '{currentUserId}' lacks '{requiredPermissions & ~permission}' permission on '{path}'.");
        }
        return permission;
    }

    public async Task UploadFileAsync(
        string path,
        PathParameters parameters,
        Stream content,
        string? checksum,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Permission is checked on the directory that will hold the new file, not on the file
        // path. If GetDirectory gives null, no check runs and the upload goes straight to the
        // inner driver.
        string? parentPath = VirtualPath.GetDirectory(path);
        if (parentPath != null)
        {
            await CheckPermissionsAsync(currentUserId, parentPath, PermissionFlags.Upload | PermissionFlags.Traverse, cancellationToken);
        }

        await _inner.UploadFileAsync(path, parameters, content, checksum, cancellationToken);
    }

    public async Task<ChunkedUploadResult> UploadFileChunkAsync(
        string path,
        PathParameters parameters,
        Stream content,
        ChunkedUploadInfo uploadInfo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Same parent-directory check as UploadFileAsync, repeated for every chunk rather than
        // once per upload.
        string? parentPath = VirtualPath.GetDirectory(path);
        if (parentPath != null)
        {
            await CheckPermissionsAsync(currentUserId, parentPath, PermissionFlags.Upload | PermissionFlags.Traverse, cancellationToken);
        }

        return await _inner.UploadFileChunkAsync(path, parameters, content, uploadInfo, cancellationToken);
    }

    public async Task<Stream> DownloadFileAsync(
        string path,
        PathParameters parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Reading a file needs both Download and Traverse on the file's own path.
        await CheckPermissionsAsync(currentUserId, path, PermissionFlags.Download | PermissionFlags.Traverse, cancellationToken);
        return await _inner.DownloadFileAsync(path, parameters, cancellationToken);
    }

    public async Task CreateDirectoryAsync(
        string path,
        PathParameters parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Creating a directory needs Traverse on the parent, when there is one, and
        // CreateDirectory on the new path itself. Both checks run in that order and must pass
        // before the inner driver is called.
        string? parentPath = VirtualPath.GetDirectory(path);
        if (parentPath != null)
        {
            await CheckPermissionsAsync(currentUserId, parentPath, PermissionFlags.Traverse, cancellationToken);
        }

        await CheckPermissionsAsync(currentUserId, path, PermissionFlags.CreateDirectory, cancellationToken);
        await _inner.CreateDirectoryAsync(path, parameters, cancellationToken);
    }

    public async Task DeleteObjectAsync(
        string path,
        PathParameters parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Delete and Traverse are checked on the object itself before the inner driver removes it.
        await CheckPermissionsAsync(currentUserId, path, PermissionFlags.Delete | PermissionFlags.Traverse, cancellationToken);

        await _inner.DeleteObjectAsync(path, parameters);

        // Once the object is gone, the user's own permission entry for that exact path is removed.
        // This step is reached only when the inner delete did not throw.
        IAccessControlService accessControlService = _accessControlServiceFactory.Create(_mountPath);

        try
        {
            await accessControlService.RemovePermissionAsync(currentUserId, path, cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            // A user who holds no entry on this exact path, or a service that keeps no entries it
            // can remove, has nothing to remove.
        }
    }

    public async Task RenameObjectAsync(
        string path,
        string newName,
        PathParameters parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Renaming is checked only against the current path; newName gets no separate check.
        await CheckPermissionsAsync(currentUserId, path, PermissionFlags.Rename | PermissionFlags.Traverse, cancellationToken);

        await _inner.RenameObjectAsync(path, newName, parameters);
    }

    public async Task MoveObjectAsync(
        string sourcePath, PathParameters sourceParameters,
        string destPath, PathParameters destParameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destPath);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // The source must allow Move and the destination must allow Upload, each together with
        // Traverse. Both checks run before the inner driver is called, so a refused check leaves
        // nothing moved.
        await CheckPermissionsAsync(currentUserId, sourcePath, PermissionFlags.Move | PermissionFlags.Traverse, cancellationToken);
        await CheckPermissionsAsync(currentUserId, destPath, PermissionFlags.Upload | PermissionFlags.Traverse, cancellationToken);
        await _inner.MoveObjectAsync(
            sourcePath, sourceParameters,
            destPath, destParameters,
            cancellationToken);
    }

    public async Task CopyObjectAsync(
        string sourcePath, PathParameters sourceParameters,
        string destPath, PathParameters destParameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destPath);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Same pair of checks as MoveObjectAsync, with Copy in place of Move on the source.
        await CheckPermissionsAsync(currentUserId, sourcePath, PermissionFlags.Copy | PermissionFlags.Traverse, cancellationToken);
        await CheckPermissionsAsync(currentUserId, destPath, PermissionFlags.Upload | PermissionFlags.Traverse, cancellationToken);
        await _inner.CopyObjectAsync(
            sourcePath, sourceParameters,
            destPath, destParameters,
            cancellationToken);
    }

    public async Task<IObject> GetObjectAsync(
        string path,
        PathParameters parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);

        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Getting an object's details needs only Traverse on its path.
        await CheckPermissionsAsync(currentUserId, path, PermissionFlags.Traverse, cancellationToken);
        return await _inner.GetObjectAsync(path, parameters, cancellationToken);
    }

    public async Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(
        string path,
        int offset,
        int limit,
        PathParameters parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        string currentUserId = await _getCurrentUserIdAsync(cancellationToken);
        // Listing needs List on the directory alone; the entries the inner driver returns are not
        // filtered one by one.
        await CheckPermissionsAsync(currentUserId, path, PermissionFlags.List, cancellationToken);
        return await _inner.ListDirectoryAsync(path, offset, limit, parameters, cancellationToken);
    }

    public IMetadataService? GetMetadataService(PathParameters parameters)
    {
        // Without an inner metadata service there is nothing to guard, so null passes through.
        // Otherwise the wrapper receives this class's permission check and the user id delegate to
        // apply to metadata calls.
        IMetadataService? innerService = _inner.GetMetadataService(parameters);
        if (innerService is null)
        {
            return null;
        }

        return new AccessControlMetadataService(innerService, new CheckPermissionAsyncDelegate(CheckPermissionsAsync), _getCurrentUserIdAsync);
    }

    public IAccessControlService? GetAccessControlService()
    {
        // Each call asks the factory again for this mount path's service; nothing is kept in this
        // class.
        return _accessControlServiceFactory.Create(_mountPath);
    }

    /// <summary>
    /// The supported path parameters are exactly the inner driver's; this layer adds none.
    /// </summary>
    public IReadOnlyCollection<string> SupportedPathParameters => _inner.SupportedPathParameters;
}
