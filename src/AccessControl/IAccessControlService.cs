using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box.AccessControl;

/// <summary>
/// Represents the contract for an access control service responsible for managing permissions of users and groups.
/// </summary>
public interface IAccessControlService
{
    /// <summary>Checks whether the specified principal has the given permission for the resource at <paramref name="path"/>.
    /// Resolution order is: User-specific permissions -&gt; Group-specific permissions -&gt; Parent path (recursively) -&gt; Default.</summary>
    /// <param name="principalId">Identifier of the user (or group) to check.</param>
    /// <param name="path">Path to the resource to check, relative to the root of the virtual file system.</param>
    /// <param name="permission">Single <see cref="PermissionFlags"/> value to check.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>True if access is granted, false if access is denied.</returns>
    Task<bool> HasPermissionAsync(string principalId, string path, PermissionFlags permission, CancellationToken cancellationToken = default);

    /// <summary>Lists all permission entries for the specified principal, paginated.</summary>
    /// <param name="principalId">Identifier of the user (or group) whose permissions are to be listed.</param>
    /// <param name="offset">How many permission entries to skip.</param>
    /// <param name="limit">How many permission entries to take after skipping.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A page of permission entries for the specified principal.</returns>
    Task<Page<PermissionEntry>> ListPermissionsAsync(string principalId, int offset, int limit, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the permissions set for the specified principal at the provided path.</summary>
    /// <param name="principalId">Identifier of the user (or group) to retrieve permissions for.</param>
    /// <param name="path">Path to the resource, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The allowed and denied permissions for the principal on the resource at the specified path in the first and second tuple elements, respectively. The third element is a boolean indicating whether permissions inheritance is broken at this path.</returns>
    Task<(PermissionFlags Allow, PermissionFlags Deny, bool Break)> GetPermissionsAsync(string principalId, string path, CancellationToken cancellationToken = default);

    /// <summary>Sets the allowed and denied permissions and permission inheritance for the specified principal at the given path.</summary>
    /// <param name="principalId">Identifier of the user (or group) to set permissions for.</param>
    /// <param name="path">Path to the resource, relative to the root of the virtual file system.</param>
    /// <param name="allow">Permissions to allow for the principal on the specified path.</param>
    /// <param name="deny">Permissions to deny for the principal on the specified path.</param>
    /// <param name="breakInheritance">Indicates whether to break permissions inheritance at this path.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task SetPermissionAsync(string principalId, string path, PermissionFlags allow, PermissionFlags deny, bool breakInheritance, CancellationToken cancellationToken = default);

    /// <summary>Removes all permissions for the specified principal at the given path.</summary>
    /// <param name="principalId">Identifier of the user (or group) to remove permissions for.</param>
    /// <param name="path">Path to the resource, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <exception cref="InvalidOperationException">Thrown when no permissions are set at this path for the specified principal.</exception>
    Task RemovePermissionAsync(string principalId, string path, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the effective permissions for the principal at the resource at the specified path.
    /// Effective permissions are the union of all permissions the principal has on the resource and its parent paths.</summary>
    /// <param name="principalId">Identifier of the user (or group) to retrieve permissions for.</param>
    /// <param name="path">Path to the resource, relative to the root of the virtual file system.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Effective <see cref="PermissionFlags"/> that the principal has on the resource and its parent paths.</returns>
    Task<PermissionFlags> GetEffectivePermissionsAsync(string principalId, string path, CancellationToken cancellationToken = default);
}
