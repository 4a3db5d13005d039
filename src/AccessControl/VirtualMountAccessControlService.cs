/*
 * Gives fixed permission answers that ignore the principal and path, and is shared through the
 * single Instance field. Reads and listings return constants, while setting or removing a
 * permission throws NotSupportedException.
 */
namespace Dalrazo.Box.AccessControl;

internal class VirtualMountAccessControlService : IAccessControlService
{
    public Task<PermissionFlags> GetEffectivePermissionsAsync(string principalId, string path,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(PermissionFlags.List | PermissionFlags.Traverse | PermissionFlags.ReadMetadata);
    }

    /// <summary>
    /// Reports a wide allow set, a deny set made of direct operations, and Break as true;
    /// GetEffectivePermissionsAsync does not derive its answer from these values.
    /// </summary>
    public Task<(PermissionFlags Allow, PermissionFlags Deny, bool Break)> GetPermissionsAsync(string principalId, string path,
        CancellationToken cancellationToken) => Task.FromResult<(PermissionFlags Allow, PermissionFlags Deny, bool Break)>((
        PermissionFlags.List | PermissionFlags.Traverse | PermissionFlags.ReadMetadata | PermissionFlags.Download |
        PermissionFlags.Upload |
        PermissionFlags.CreateDirectory |
        PermissionFlags.Delete | PermissionFlags.Move |
        PermissionFlags.Rename | PermissionFlags.DirectUpload | PermissionFlags.DirectDownload,
        PermissionFlags.DirectUpload | PermissionFlags.DirectDownload | PermissionFlags.DirectDelete |
        PermissionFlags.DirectCopy |
        PermissionFlags.DirectMove | PermissionFlags.DirectRename | PermissionFlags.DirectCreateDirectory, true));

    /// <summary>
    /// For example, Traverse | DirectList gives true, Traverse | Download gives false, and a value
    /// with no flags set gives true.
    /// </summary>
    public Task<bool> HasPermissionAsync(string principalId, string path, PermissionFlags permission,
        CancellationToken cancellationToken)
    {
        // True only when every requested flag is among these three; these flags are not the same
        // set as the effective permissions.
        return Task.FromResult(
            (permission & (PermissionFlags.Traverse | PermissionFlags.DirectList | PermissionFlags.DirectReadMetadata)) ==
            permission);
    }

    public static readonly VirtualMountAccessControlService
        Instance = new();

    public Task<Page<PermissionEntry>> ListPermissionsAsync(string principalId, int offset, int limit,
        CancellationToken cancellationToken)
    {
        // Returns an empty page with no more items and a total of zero for any principal.
        return Task.FromResult(new Page<PermissionEntry>([], offset, limit, false, 0));
    }

    public Task RemovePermissionAsync(string principalId, string path, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task SetPermissionAsync(string principalId, string path, PermissionFlags allow, PermissionFlags deny,
        bool breakInheritance, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }
}
