/*
 * Parses and matches mount path patterns with bracketed parameters, checks what mounting accepts
 * and refuses, and shows how paths are routed to mounts. A path goes to the deepest matching
 * mount, a parameter value must pass the discoverer, and two mounts matching at the same depth are
 * refused. Paths above a mount appear as virtual folders listing discovered values and literal
 * segments, page by page.
 */
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.Tests;

public class MountTests
{
    [Fact]
    public void MountPathPattern_MatchesPathsAndParents()
    {
        // Parsing adds the leading slash and drops the trailing one; "[id]" becomes a parameter,
        // and the pattern has three segments.
        var pattern = MountPathPattern.Parse("users/[id]/docs/");
        Assert.Equal("/users/[id]/docs", pattern.OriginalPattern);
        Assert.Equal(["id"], pattern.ParameterNames);
        Assert.Equal(3, pattern.SegmentCount);

        // The part of the path past the pattern is returned as the relative path.
        Assert.True(pattern.TryMatch("/users/alice/docs/a/b.txt", out var parameters, out var relative));
        Assert.Equal("alice", parameters!["id"]);
        Assert.Equal("/a/b.txt", relative);
        Assert.True(pattern.TryMatch("/users/alice/docs", out _, out relative));
        // An exact match gives "/" as the relative path.
        Assert.Equal("/", relative);
        Assert.False(pattern.TryMatch("/users/alice/other", out _, out _));
        Assert.False(pattern.TryMatch("/users/alice", out _, out _));

        // TryMatchParent matches a path above the mount and returns the rest of the pattern; at
        // "/users" no parameter is bound yet.
        Assert.True(pattern.TryMatchParent("/users", out var parent, out parameters, out var rest));
        Assert.Equal(("/users", "/[id]/docs", 0), (parent, rest, parameters!.Count));
        Assert.True(pattern.TryMatchParent("/users/bob", out _, out parameters, out rest));
        Assert.Equal(("bob", "/docs"), (parameters!["id"], rest));
        Assert.False(pattern.TryMatchParent("/groups", out _, out _, out _));
        // The full mount path is a match, not a parent, so TryMatchParent refuses it.
        Assert.False(pattern.TryMatchParent("/users/bob/docs", out _, out _, out _));
    }

    [Fact]
    public void MountDriver_ChecksDiscoverersAndParameters_AndManagesMounts()
    {
        IVirtualFileSystem vfs = new VirtualFileSystem();
        vfs.MountDriver(new InMemoryFileSystemDriver(), "/b/");
        vfs.MountDriver(new InMemoryFileSystemDriver(), "/a");
        vfs.MountDriver(new InMemoryFileSystemDriver(), "/c/d");

        Assert.Throws<InvalidOperationException>(() => vfs.MountDriver(new InMemoryFileSystemDriver(), "/a"));
        // One parameter but no discoverer, then a discoverer for a parameter the driver can't take.
        Assert.Throws<InvalidOperationException>(() => vfs.MountDriver(new InMemoryFileSystemDriver(), "/u/[id]"));
        // The in-memory driver takes no parameters, so a discoverer for "id" is refused and the
        // message names it.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            vfs.MountDriver(new InMemoryFileSystemDriver(), "/u/[id]", new ListDiscoverer("x")));
        Assert.Contains("id", ex.Message);

        // "/b/" was stored as "/b", and a lookup without the leading slash finds it.
        Assert.Equal("/b", vfs.GetMountPoint("b").MountPath);
        // With three mounts, offset 1 and limit 2 give one item, and more are reported.
        var page = vfs.ListMountPoints(1, 2);
        Assert.Equal(1, page.Items.Length);
        Assert.True(page.HasMore);
        Assert.Equal(3, page.TotalItems);
        // "/c/d", mounted last and the only two-segment mount, is expected first.
        Assert.Equal("/c/d", vfs.ListMountPoints(0, 1).Items[0].MountPath);

        vfs.UnmountDriver("/a");
        Assert.Throws<NotFoundException>(() => vfs.GetMountPoint("/a"));
        // Unmounting a missing path is an InvalidOperationException, while looking it up is a
        // NotFoundException.
        Assert.Throws<InvalidOperationException>(() => vfs.UnmountDriver("/a"));
        Assert.False(vfs.ListMountPoints(0, 100).HasMore);
    }

    [Fact]
    public async Task FindMountPoint_PicksDeepestMount_AndRefusesAmbiguity()
    {
        var root = Helpers.TempDir();
        IVirtualFileSystem vfs = new VirtualFileSystem();
        var shallow = new InMemoryFileSystemDriver();
        var deep = new InMemoryFileSystemDriver();
        vfs.MountDriver(shallow, "/a");
        vfs.MountDriver(deep, "/a/b");

        // Both "/a" and "/a/b" match; the deeper one wins and gets the rest as "/x/y".
        var (mount, _, relative) = await vfs.FindMountPointAsync("/a/b/x/y");
        Assert.Same(deep, mount.Driver);
        Assert.Equal("/x/y", relative);
        Assert.Same(shallow, (await vfs.FindMountPointAsync("/a/c")).MountPoint.Driver);

        vfs.MountDriver(new LocalFileSystemDriver(Path.Combine(root, "[user]"), new LocalFileSystemService()), "/a/[user]",
            new ListDiscoverer("b", "alice"));
        // "/a/b" and "/a/[user]" with user "b" now match at the same depth, so the path is refused
        // as ambiguous.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vfs.FindMountPointAsync("/a/b/x"));
        var (_, parameters, _) = await vfs.FindMountPointAsync("/a/alice/x");
        Assert.Equal("alice", parameters["user"]);
        // A value the discoverer refuses drops that mount, so the shallower one takes the path.
        Assert.Same(shallow, (await vfs.FindMountPointAsync("/a/bob/x")).MountPoint.Driver);
        // No mount matches "/z".
        await Assert.ThrowsAsync<NotFoundException>(() => vfs.FindMountPointAsync("/z"));
    }

    [Fact]
    public async Task VirtualParentFolders_ListTheMountsBelowThem()
    {
        IVirtualFileSystem vfs = new VirtualFileSystem();
        vfs.MountDriver(new LocalFileSystemDriver(Path.Combine(Helpers.TempDir(), "[user]"), new LocalFileSystemService()),
            "/users/[user]/docs", new ListDiscoverer("alice", "bob"));
        vfs.MountDriver(new InMemoryFileSystemDriver(), "/users/shared");
        vfs.MountDriver(new InMemoryFileSystemDriver(), "/tmp");

        // The root lists first segments in the order their mounts were added, not sorted.
        Assert.Equal(["users", "tmp"], await vfs.NamesAsync("/"));
        // Discovered values come first, then literal segments such as "shared".
        Assert.Equal(["alice", "bob", "shared"], await vfs.NamesAsync("/users"));
        // Below a bound value, the next segment of the pattern is listed.
        Assert.Equal(["docs"], await vfs.NamesAsync("/users/alice"));
        Assert.True((await vfs.GetObjectAsync("/users")).IsDirectory);
        // A value the discoverer refuses is no folder.
        await Assert.ThrowsAsync<NotFoundException>(() => vfs.NamesAsync("/users/carol"));
        // Virtual folders can't be written to.
        await Assert.ThrowsAsync<NotSupportedException>(() => vfs.CreateDirectoryAsync("/users"));

        // A later page holds each discovered value once, past the hundredth too.
        var users = Assert.IsAssignableFrom<IDirectory>(await vfs.GetObjectAsync("/users"));
        // The children are alice, bob and shared, so skipping one leaves bob and shared.
        Assert.Equal(["bob", "shared"], (await users.GetChildrenAsync(1, 3)).Items.Select(item => item.Name));
        vfs.MountDriver(new LocalFileSystemDriver(Path.Combine(Helpers.TempDir(), "[user]"), new LocalFileSystemService()),
            "/many/[user]", new ListDiscoverer(Enumerable.Range(0, 101).Select(i => "u" + i).ToArray()));
        // With 101 discovered values, offset 100 gives only "u100", listed once.
        Assert.Equal(["u100"], (await vfs.ListDirectoryAsync("/many", 100, 200)).Items.Select(item => item.Name));
    }
}
