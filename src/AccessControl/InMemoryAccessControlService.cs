using System.Collections.Concurrent;

namespace Dalrazo.Box.AccessControl;

/// <summary>
/// Keeps one <see cref="PermissionEntry"/> per principal and path in memory only. Paths are
/// relative to the mount, as the virtual file system passes them.
/// </summary>
public class InMemoryAccessControlService(IPrincipalsService principalsService) : IAccessControlService
{
    private readonly IPrincipalsService _principalsService = principalsService;

    // Maps (principalId, path) -> entry
    private readonly ConcurrentDictionary<(string PrincipalId, string Path), PermissionEntry> _entries = new();

    public Task SetPermissionAsync(string principalId, string path, PermissionFlags allow, PermissionFlags deny,
        bool breakInheritance, CancellationToken cancellationToken)
    {
        path = VirtualPath.Normalize(path);
        _entries[(principalId, path)] = new PermissionEntry
        {
            PrincipalId = principalId,
            Path = path,
            Allow = allow,
            Deny = deny,
            Break = breakInheritance
        };
        return Task.CompletedTask;
    }

    public Task<(PermissionFlags Allow, PermissionFlags Deny, bool Break)> GetPermissionsAsync(string principalId,
        string path, CancellationToken cancellationToken)
    {
        // A principal with no entry at this path gets nothing allowed, nothing denied.
        return Task.FromResult(_entries.TryGetValue((principalId, VirtualPath.Normalize(path)), out var entry)
            ? (entry.Allow, entry.Deny, entry.Break)
            : (PermissionFlags.None, PermissionFlags.None, false));
    }

    public Task RemovePermissionAsync(string principalId, string path, CancellationToken cancellationToken)
    {
        if (!_entries.TryRemove((principalId, VirtualPath.Normalize(path)), out _))
            throw new InvalidOperationException($"No permissions are set for '{principalId}' at '{path}'.");
        return Task.CompletedTask;
    }

    public Task<Page<PermissionEntry>> ListPermissionsAsync(string principalId, int offset, int limit,
        CancellationToken cancellationToken)
    {
        // As in InMemoryPrincipalsService, limit acts as an end index, not a page size.
        var take = limit - offset;
        var entries = _entries.Values.Where(entry => entry.PrincipalId == principalId)
            .OrderBy(entry => entry.Path, StringComparer.Ordinal)
            .Skip(offset)
            .ToArray();

        return Task.FromResult(new Page<PermissionEntry>(
            entries.Take(take).ToArray(),
            Offset: offset,
            Limit: limit,
            HasMore: entries.Length > take,
            TotalItems: offset + entries.Length
        ));
    }

    /// <summary>
    /// Walks from the path up through each parent to "/", taking at each level the principal's own
    /// entry and, for a user the principals service knows, those of its groups; a level with broken
    /// inheritance ends the walk after it. The result is the union of their Allow less the union of
    /// their Deny.
    /// </summary>
    public async Task<PermissionFlags> GetEffectivePermissionsAsync(string principalId, string path,
        CancellationToken cancellationToken)
    {
        var groups = await _principalsService.GetUserAsync(principalId, cancellationToken) is null
            ? []
            : await _principalsService.GetUserGroupsAsync(principalId, cancellationToken);
        var principalIds = groups.Select(group => group.Id).Prepend(principalId).ToArray();

        PermissionFlags allow = PermissionFlags.None, deny = PermissionFlags.None;
        for (string? level = VirtualPath.Normalize(path); level != null; level = VirtualPath.GetDirectory(level))
        {
            var entries = principalIds
                .Select(id => _entries.GetValueOrDefault((id, level)))
                .OfType<PermissionEntry>()
                .ToArray();
            foreach (var entry in entries)
            {
                allow |= entry.Allow;
                deny |= entry.Deny;
            }

            if (entries.Any(entry => entry.Break))
                break;
        }

        return allow & ~deny;
    }

    public async Task<bool> HasPermissionAsync(string principalId, string path, PermissionFlags permission,
        CancellationToken cancellationToken)
    {
        var permissions = await GetEffectivePermissionsAsync(principalId, path, cancellationToken);
        return permissions.HasFlag(permission);
    }
}
