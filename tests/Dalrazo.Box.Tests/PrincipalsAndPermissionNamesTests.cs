/*
 * Runs the in-memory principals service through users, groups, membership, paging and
 * comma-separated search, and checks the permission-flag helpers. Ids are shared between users and
 * groups, and deleting a group also ends its memberships. The flag test covers name lists both
 * ways and the merging of several flag sets into "all" or "some" per flag.
 */
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.Tests;

public class PrincipalsAndPermissionNamesTests
{
    [Fact]
    public async Task Principals_UsersGroupsMembershipAndSearch()
    {
        IPrincipalsService principals = new InMemoryPrincipalsService();
        Assert.Equal("ann@x", await principals.AddUserAsync("ann@x", "Ann"));
        await principals.AddUserAsync("bob@x", "Bob");
        await principals.AddGroupAsync("staff", "Staff");
        await principals.AddGroupAsync("admins", "Admins");
        await Assert.ThrowsAsync<ConflictException>(() => principals.AddUserAsync("ann@x", "Again"));
        // Users and groups share one id space, so a group can't reuse a user's id or the other way
        // round.
        await Assert.ThrowsAsync<ConflictException>(() => principals.AddGroupAsync("ann@x", "Clash"));
        await Assert.ThrowsAsync<ConflictException>(() => principals.AddUserAsync("staff", "Clash"));

        await principals.UpdateUserAsync("ann@x", "ann@y", "Annie");
        // The update changes the email and name, but the user is still found by "ann@x".
        Assert.Equal(("ann@y", "Annie"), ((await principals.GetUserAsync("ann@x")).Email, (await principals.GetUserAsync("ann@x")).Name));
        await principals.UpdateGroupAsync("staff", "All staff");
        Assert.Equal("All staff", (await principals.GetGroupAsync("staff")).Name);
        await Assert.ThrowsAsync<NotFoundException>(() => principals.UpdateGroupAsync("none", "x"));

        await principals.AddUserToGroupAsync("ann@x", "staff");
        await principals.AddUserToGroupAsync("ann@x", "admins");
        await Assert.ThrowsAsync<ConflictException>(() => principals.AddUserToGroupAsync("ann@x", "staff"));
        await Assert.ThrowsAsync<NotFoundException>(() => principals.AddUserToGroupAsync("ann@x", "none"));
        Assert.Equal(2, (await principals.ListUserGroupsAsync("ann@x", 0, 100)).TotalItems);
        await principals.RemoveUserFromGroupAsync("ann@x", "admins");
        await Assert.ThrowsAsync<NotFoundException>(() => principals.RemoveUserFromGroupAsync("ann@x", "admins"));
        Assert.Equal(["staff"], (await principals.GetUserGroupsAsync("ann@x")).Select(group => group.Id));

        var groups = await principals.ListGroupsAsync(0, 1);
        // Groups are listed by id, so "admins" comes before "staff"; limit 1 leaves one more.
        Assert.Equal(("admins", true, 2), (groups.Items[0].Id, groups.HasMore, groups.TotalItems));
        // Offset 1 over the users ann@x and bob@x leaves bob@x.
        Assert.Equal(["bob@x"], (await principals.ListUsersAsync(1, 2)).Items.Select(user => user.Id));
        // The query is split on commas and trimmed; empty parts and unknown ids are dropped, while
        // a repeated id is returned again.
        Assert.Equal(["staff", "staff"], (await principals.SearchGroupsAsync("staff, none,,staff", 0, 10)).Items.Select(group => group.Id));
        var found = await principals.SearchPrincipalsAsync("staff,bob@x,none", 0, 10);
        // Results follow the query order and mix groups and users.
        Assert.Equal([PrincipalType.Group, PrincipalType.User], found.Items.Select(item => item.Type));

        await principals.AddUserToGroupAsync("bob@x", "admins");
        await principals.DeleteGroupAsync("admins");
        await Assert.ThrowsAsync<NotFoundException>(() => principals.GetGroupAsync("admins"));
        // Deleting the group also removed bob@x's membership.
        Assert.Empty(await principals.GetUserGroupsAsync("bob@x"));
        await principals.DeleteUserAsync("bob@x");
        // GetUserAsync returns null for a missing user, unlike GetGroupAsync, which throws.
        Assert.Null(await principals.GetUserAsync("bob@x"));
        await Assert.ThrowsAsync<NotFoundException>(() => principals.DeleteUserAsync("bob@x"));
        await Assert.ThrowsAsync<NotFoundException>(() => principals.ListUserGroupsAsync("bob@x", 0, 10));
    }

    [Fact]
    public void PermissionUtils_NamesAndConsolidation()
    {
        var flags = PermissionFlags.Upload | PermissionFlags.ReadMetadata | PermissionFlags.DirectCreateDirectory;
        // Names are camel case, and the direct flags carry a "direct-" prefix.
        Assert.Equal(["upload", "readMetadata", "direct-createDirectory"], flags.Names());
        Assert.Equal(flags.Names(), flags.ToArray());
        Assert.Empty(PermissionFlags.None.ToArray());
        // Unknown names are ignored when reading flags back.
        Assert.Equal(flags, PermissionUtils.FromArray(["upload", "nonsense", "readMetadata", "direct-createDirectory"]));
        Assert.Equal(PermissionFlags.None, PermissionUtils.FromArray(null!));

        var consolidated = new[] { PermissionFlags.Upload | PermissionFlags.List, PermissionFlags.Upload }.Consolidate();
        // A flag set in every entry maps to "all", one set in only some entries maps to "some",
        // and flags in none are left out.
        Assert.Equal(new Dictionary<string, string> { ["upload"] = "all", ["list"] = "some" }, consolidated);
        var withNulls = new PermissionFlags?[] { PermissionFlags.Copy, null, PermissionFlags.Copy | PermissionFlags.Move }.Consolidate();
        // Null entries are skipped, so Copy still counts as "all".
        Assert.Equal(new Dictionary<string, string> { ["copy"] = "all", ["move"] = "some" }, withNulls);
        Assert.Empty(new PermissionFlags?[] { null }.Consolidate());
    }
}
