/*
 * Keeps users, groups and user-to-group membership in three concurrent dictionaries that live only
 * as long as the instance, and answers every call with an already-completed task. A user's id is
 * the email given when the user is added. Ids are shared between users and groups, so adding
 * either under an id the other already uses throws a ConflictException. Membership is a set of
 * group ids per user: deleting a group walks every set to drop its id, and a user's group listings
 * resolve those ids back to group records. List methods treat limit as an end position, and search
 * methods take a comma-separated list of exact ids rather than a text pattern.
 */
using System.Collections.Concurrent;
using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.AccessControl;

public class InMemoryPrincipalsService : IPrincipalsService
{
    /// <summary>
    /// Keyed by user id, which is the email given to AddUserAsync; this dictionary is also the lock
    /// object that keeps user and group ids apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, IUser> _users = new();
    /// <summary>
    /// Keyed by group id; because both adds check the other dictionary under the shared lock, no
    /// key here is also a key of _users.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPrincipal> _groups = new();
    
    // Maps userId -> set of groupIds
    private readonly ConcurrentDictionary<string, HashSet<string>> _userGroups = new();

    /// <summary>
    /// AddUserAsync sets both Id and Email to the email; UpdateUserAsync may later change Email
    /// while Id stays the same.
    /// </summary>
    private record User(string Id, string Email, string Name) : IUser;

    private record Group(string Id, string Name) : IPrincipal;
    
    public Task AddGroupAsync(string id, string name, CancellationToken cancellationToken)
    {
        // This check and the TryAdd below run under the lock that AddUserAsync takes too, so a
        // user added between them with the same id is caught.
        lock (_users)
        {
            if (_users.ContainsKey(id))
                throw new ConflictException($"ID '{id}' already exists as a user.");

            var group = new Group(id, name);

            if (!_groups.TryAdd(id, group))
                throw new ConflictException($"Group ID '{group.Id}' already exists.");
        }

        return Task.CompletedTask;
    }

    public Task<string> AddUserAsync(string email, string name, CancellationToken cancellationToken)
    {
        // The email becomes the id, so a second user with the same email collides in TryAdd and
        // gets a ConflictException.
        var user = new User(email, email, name);
        lock (_users)
        {
            if (_groups.ContainsKey(email))
                throw new ConflictException($"'{email}' already exists as a group.");

            if (!_users.TryAdd(user.Id, user))
                throw new ConflictException($"User ID '{user.Id}' already exists.");
        }

        // Initialize empty group membership list
        if (!_userGroups.ContainsKey(user.Id))
            _userGroups[user.Id] = [];

        // The returned id is the email that was passed in.
        return Task.FromResult(user.Id);
    }

    public Task AddUserToGroupAsync(string userId, string groupId, CancellationToken cancellationToken)
    {
        // Both ids are checked before membership is touched, so a missing user is reported ahead
        // of a missing group.
        if (!_users.ContainsKey(userId))
            throw new NotFoundException($"User '{userId}' does not exist.");

        if (!_groups.ContainsKey(groupId))
            throw new NotFoundException($"Group '{groupId}' does not exist.");

        // GetOrAdd covers a user whose membership entry is missing; the HashSet itself is not
        // thread-safe, so it is locked while it is checked and changed.
        var userGroupsSet = _userGroups.GetOrAdd(userId, _ => []);
        
        lock (userGroupsSet)
        {
            if (userGroupsSet.Contains(groupId))
                throw new ConflictException($"User '{userId}' is already in group '{groupId}'.");
            
            userGroupsSet.Add(groupId);
        }
        return Task.CompletedTask;
    }

    public Task DeleteGroupAsync(string id, CancellationToken cancellationToken)
    {
        if (!_groups.ContainsKey(id))
            throw new NotFoundException($"Group '{id}' does not exist.");

        // If another caller deletes the same group between the check above and this Remove, this
        // call throws InvalidOperationException instead of NotFoundException.
        if (!_groups.Remove(id, out _))
            throw new InvalidOperationException($"Failed to delete group '{id}'.");

        // The group's id also leaves every member's set, so listing their groups still works.
        foreach (var userGroupsSet in _userGroups.Values)
            lock (userGroupsSet)
                userGroupsSet.Remove(id);
            
        return Task.CompletedTask;
    }

    public Task DeleteUserAsync(string id, CancellationToken cancellationToken)
    {
        if (!_users.ContainsKey(id))
            throw new NotFoundException($"User '{id}' does not exist.");

        if (!_users.Remove(id, out _))
            throw new InvalidOperationException($"Failed to delete user '{id}'.");

        // AddUserAsync gives every added user a membership entry; if that entry is absent here,
        // this throws InvalidOperationException after the user record has already been removed.
        if (!_userGroups.TryRemove(id, out _))
            throw new InvalidOperationException($"Failed to remove user '{id}' from user-groups mapping.");

        return Task.CompletedTask;
    }

    public Task<IPrincipal> GetGroupAsync(string id, CancellationToken cancellationToken)
    {
        // Unlike GetUserAsync, a missing group throws NotFoundException rather than yielding null.
        var group = _groups.GetValueOrDefault(id);
        if (group is null)
            throw new NotFoundException($"Group {id}' not found.");
        return Task.FromResult(group);
    }

    /// <summary>
    /// An unknown id yields null instead of throwing.
    /// </summary>
    public Task<IUser?> GetUserAsync(string id, CancellationToken cancellationToken) =>
        Task.FromResult(_users.GetValueOrDefault(id));

    public Task<Page<IPrincipal>> ListGroupsAsync(int offset, int limit, CancellationToken cancellationToken)
    {
        // Limit works as an end position: with offset 10 and limit 30, take is 20 and the page
        // holds the items at positions 10 to 29 in id order.
        var take = limit - offset;
        // Ordering by id keeps pages stable across calls, since dictionary enumeration order is
        // not defined.
        var allGroups = _groups.Values.OrderBy(group => group.Id).Skip(offset);
        // Counts everything from offset onward: with 45 groups and offset 10 that is 35, so
        // hasMore is true because 35 exceeds 20, and TotalItems is 10 + 35 = 45.
        var totalCount = allGroups.Count();
        var hasMore = totalCount > take;

        return Task.FromResult(new Page<IPrincipal>(
            allGroups.Take(take).ToArray(),
            Offset: offset,
            Limit: limit,
            HasMore: hasMore,
            TotalItems: offset + totalCount
        ));
    }

    public async Task<Page<IPrincipal>> ListUserGroupsAsync(string id, int offset, int limit,
        CancellationToken cancellationToken)
    {
        if (!_users.ContainsKey(id))
            throw new NotFoundException($"User '{id}' not found.");
            
        // A user with no membership entry gets an empty page.
        if (!_userGroups.TryGetValue(id, out var groupIds))
            return new([], offset, limit, false, 0);

        // Group ids come out in the set's enumeration order, not sorted, and each is resolved
        // through GetGroupAsync, which throws if an id no longer names a group.
        var groups = new IPrincipal[groupIds.Count];
        for (var i = 0;i < groupIds.Count;i++)
        {
            groups[i] = await GetGroupAsync(groupIds.ElementAt(i), cancellationToken);
        }
        
        // Paging follows ListGroupsAsync: limit is an end position, and TotalItems is offset plus
        // what remains after skipping.
        var take = limit - offset;
        var allGroups = groups.Skip(offset);
        var totalCount = allGroups.Count();
        var hasMore = totalCount > take;
        
        return new(
            allGroups.Take(take).ToArray(),
            Offset: offset,
            Limit: limit,
            HasMore: hasMore,
            TotalItems: offset + totalCount
        );
    }

    public Task<Page<IUser>> ListUsersAsync(int offset, int limit, CancellationToken cancellationToken)
    {
        var take = limit - offset;
        // Uses the same paging arithmetic as ListGroupsAsync, over users sorted by id.
        var allUsers = _users.Values.OrderBy(user => user.Id).Skip(offset);
        var totalCount = allUsers.Count();
        var hasMore = totalCount > take;

        return Task.FromResult(
            new Page<IUser>(
                allUsers.Take(take).ToArray(),
                Offset: offset,
                Limit: limit,
                HasMore: hasMore,
                TotalItems: offset + totalCount
            )
        );
    }

    public Task RemoveUserFromGroupAsync(string userId, string groupId, CancellationToken cancellationToken)
    {
        if (!_users.ContainsKey(userId))
            throw new NotFoundException($"User '{userId}' does not exist.");

        if (!_groups.ContainsKey(groupId))
            throw new NotFoundException($"Group '{groupId}' does not exist.");

        // GetOrAdd creates an empty set when the entry is missing, so the Contains check below
        // then reports the user as not in the group.
        var userGroupsSet = _userGroups.GetOrAdd(userId, _ => []);
        
        lock (userGroupsSet)
        {
            if (!userGroupsSet.Contains(groupId))
                throw new NotFoundException($"User '{userId}' is not in group '{groupId}'.");
            
            userGroupsSet.Remove(groupId);
        }
        return Task.CompletedTask;
    }

    public Task<Page<IPrincipal>> SearchGroupsAsync(string query, int offset, int limit, CancellationToken cancellationToken)
    {
        // The query is split on commas, each piece is trimmed and blank pieces are dropped;
        // unknown ids are skipped, and order and duplicates follow the query. For "g1, ,g9,g1"
        // where only g1 exists, the result is g1, g1.
        IEnumerable<IPrincipal> allGroups = query
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => _groups.TryGetValue(id, out var group) ? (true, group) : (false, null))
            .Where(t => t.Item1)
            .Select(t => t.group!);
            
        // The matches are materialised once and then paged with the same end-position arithmetic
        // as ListGroupsAsync.
        var take = limit - offset;
        var all = allGroups.Skip(offset).ToArray();
        var totalCount = all.Length;
        var hasMore = totalCount > take;

        return Task.FromResult(new Page<IPrincipal>(
            all
                .Take(take)
                .ToArray(),
            Offset: offset,
            Limit: limit,
            HasMore: hasMore,
            TotalItems: offset + totalCount
        ));
    }

    public Task<Page<(IPrincipal Principal, PrincipalType Type)>> SearchPrincipalsAsync(string query, int offset, int limit, CancellationToken cancellationToken)
    {
        IEnumerable<(IPrincipal Principal, PrincipalType Type)> allPrincipals = query
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id =>
            {
                // An id is looked up as a user first and as a group second.
                if (_users.TryGetValue(id, out var user))
                    return (true, (IPrincipal?) user, (PrincipalType?) PrincipalType.User);
                if (_groups.TryGetValue(id, out var group))
                    return (true, (IPrincipal?) group, (PrincipalType?) PrincipalType.Group);
                return (false, (IPrincipal?) null, (PrincipalType?) null);
            })
            .Where(t => t.Item1)
            .Select(t => (t.Item2!, t.Item3!.Value));
            
        var take = limit - offset;
        var all = allPrincipals.Skip(offset).ToArray();
        var totalCount = all.Length;
        var hasMore = totalCount > take;

        return Task.FromResult(
            new Page<(IPrincipal Principal, PrincipalType Type)>(
                all
                    .Take(take)
                    .ToArray(),
                Offset: offset,
                Limit: limit,
                HasMore: hasMore,
                TotalItems: offset + totalCount
            )
        );
    }

    public async Task<IPrincipal[]> GetUserGroupsAsync(string userId, CancellationToken cancellationToken)
    {
        if (!_users.ContainsKey(userId))
            throw new NotFoundException($"User '{userId}' not found.");

        // Resolves group ids as ListUserGroupsAsync does, without paging; a user with no
        // membership entry gets an empty array.
        if (_userGroups.TryGetValue(userId, out var groupIds))
        {
            var groups = new IPrincipal[groupIds.Count];
            for (var i = 0; i < groupIds.Count; i++)
            {
                groups[i] = await GetGroupAsync(groupIds.ElementAt(i), cancellationToken);
            }
            return groups;
        }
        return [];
    }

    public Task UpdateGroupAsync(string id, string name, CancellationToken cancellationToken)
    {
        if (!_groups.ContainsKey(id))
            throw new NotFoundException($"Group '{id}' does not exist.");

        // The group keeps its id and only its name changes, so members' sets need no update
        // because they store ids.
        var group = new Group(id, name);
        _groups[id] = group;

        return Task.CompletedTask;
    }

    public Task UpdateUserAsync(string id, string email, string name, CancellationToken cancellationToken)
    {
        if (!_users.ContainsKey(id))
            throw new NotFoundException($"User '{id}' does not exist.");

        // Id stays fixed while Email may change, so after an update the id can differ from the
        // stored email, and lookups still use the original id.
        var user = new User(id, email, name);
        _users[id] = user;

        return Task.CompletedTask;
    }
}
