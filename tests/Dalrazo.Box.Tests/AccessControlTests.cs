/*
 * Drives an access-controlled local mount through the virtual file system. It checks which calls
 * pass or throw UnauthorizedAccessException and what the permission queries report. SetUpAsync
 * builds the mount from a nested driver config and adds users, a group and entries. Each check
 * reads _currentUser, so assigning it switches between ann and bob.
 */
using System.Text.Json;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Drivers.FactoryEntries;

namespace Dalrazo.Box.Tests;

public class AccessControlTests
{
    /// <summary>
    /// The six file-operation flags, all granted to ann on /docs.
    /// </summary>
    private const PermissionFlags Files = PermissionFlags.Upload | PermissionFlags.Download | PermissionFlags.Rename |
                                          PermissionFlags.Delete | PermissionFlags.Copy | PermissionFlags.Move;

    private readonly IPrincipalsService _principals = new InMemoryPrincipalsService();
    private readonly IVirtualFileSystem _vfs = new VirtualFileSystem();
    private string _currentUser = "ann@x";

    /// <summary>
    /// An access-controlled local mount "/box", built as a saved configuration would build it.
    /// ann may traverse, list and create folders everywhere and work with files in /docs, but not
    /// download from /docs/secret; /private breaks inheritance; staff may upload to /shared.
    /// </summary>
    private async Task SetUpAsync()
    {
        var accessControl = new InMemoryAccessControlServiceFactory(_principals);
        DriverFactory factory = null!;
        factory = new DriverFactory(new Lazy<IEnumerable<IDriverFactoryEntry>>(() =>
        [
            new LocalFileSystemDriverFactoryEntry(accessControl, new LocalFileSystemService()),
            new AccessControlDriverFactoryEntry(factory, accessControl, _ => Task.FromResult(_currentUser))
        ]));
        var config = new Dictionary<string, object>
        {
            ["inner"] = JsonSerializer.SerializeToElement(new { driver = "local", config = new { root = Helpers.TempDir() } })
        };
        _vfs.MountDriver(factory.CreateDriver("/box", "accessControl", config), "/box");

        await _principals.AddUserAsync("ann@x", "Ann");
        await _principals.AddUserAsync("bob@x", "Bob");
        await _principals.AddGroupAsync("staff", "Staff");
        await _principals.AddUserToGroupAsync("bob@x", "staff");
        var none = PermissionFlags.None;
        // Set at virtual paths but kept relative to the mount, so this entry lands at "/" and the
        // next at "/docs", as the listing test shows.
        await _vfs.SetPermissionAsync("ann@x", "/box", PermissionFlags.Traverse | PermissionFlags.List | PermissionFlags.CreateDirectory, none, false);
        await _vfs.SetPermissionAsync("ann@x", "/box/docs", Files, none, false);
        await _vfs.SetPermissionAsync("ann@x", "/box/docs/secret", none, PermissionFlags.Download, false);
        // No flags, only broken inheritance: the walk up from /private/x stops here, so ann's root
        // flags never reach it.
        await _vfs.SetPermissionAsync("ann@x", "/box/private", none, none, true);
        // bob reaches this group entry through his staff membership, which is looked up because he
        // is a known user.
        await _vfs.SetPermissionAsync("staff", "/box/shared", PermissionFlags.Upload | PermissionFlags.Traverse, none, false);
    }

    [Fact]
    public async Task AccessControlledMount_AllowsByUserGroupDenyAndBreak()
    {
        await SetUpAsync();
        await _vfs.UploadFileAsync("/box/docs/a.txt", Helpers.Text("a"), null!);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.UploadFileAsync("/box/a.txt", Helpers.Text("a"), null!));
        // Allowed, because /docs grants Upload and /docs/secret denies only Download.
        await _vfs.UploadFileAsync("/box/docs/secret/s.txt", Helpers.Text("s"), null!);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.DownloadFileAsync("/box/docs/secret/s.txt"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.CreateDirectoryAsync("/box/private/x"));

        _currentUser = "bob@x";
        await _vfs.UploadFileAsync("/box/shared/b.txt", Helpers.Text("b"), null!);
        // bob's only grant is at /shared, so uploads elsewhere, chunked or not, are refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.UploadFileAsync("/box/docs/b.txt", Helpers.Text("b"), null!));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            _vfs.UploadFileChunkAsync("/box/docs/b.txt", Helpers.Text("b"), new ChunkedUploadInfo(null, 0, 1, null!, null!)));
    }

    [Fact]
    public async Task AccessControlledMount_ChecksEachCallsFlags()
    {
        await SetUpAsync();
        await _vfs.CreateDirectoryAsync("/box/docs");
        await _vfs.UploadFileAsync("/box/docs/a.txt", Helpers.Text("hello"), null!);
        Assert.Equal(["a.txt"], await _vfs.NamesAsync("/box/docs"));
        Assert.Equal("hello", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/box/docs/a.txt")));
        Assert.True((await _vfs.GetObjectAsync("/box/docs")).IsDirectory);
        await _vfs.RenameObjectAsync("/box/docs/a.txt", "b.txt");
        await _vfs.CopyObjectAsync("/box/docs/b.txt", "/box/docs/c.txt");
        await _vfs.MoveObjectAsync("/box/docs/c.txt", "/box/docs/d.txt");
        // ann holds no file flags at the mount root, so moving or copying from /docs into it is
        // refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.MoveObjectAsync("/box/docs/d.txt", "/box/d.txt"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.CopyObjectAsync("/box/docs/d.txt", "/box/d.txt"));
        // ann holds no entry on the file itself, and the delete still goes through.
        await _vfs.DeleteObjectAsync("/box/docs/d.txt");
        Assert.Equal(["b.txt"], await _vfs.NamesAsync("/box/docs"));

        _currentUser = "bob@x";
        // Nothing at /docs or the root applies to bob, so listing, reading, renaming and deleting
        // there are refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.NamesAsync("/box/docs"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.GetObjectAsync("/box/docs/b.txt"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.RenameObjectAsync("/box/docs/b.txt", "x.txt"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.DeleteObjectAsync("/box/docs/b.txt"));
        // staff's entry gives no CreateDirectory; bob's own entry below adds it.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.CreateDirectoryAsync("/box/shared/new"));
        // The parent's Traverse comes from staff's entry on /shared, read relative to the mount.
        await _vfs.SetPermissionAsync("bob@x", "/box/shared", PermissionFlags.CreateDirectory, PermissionFlags.None, false);
        await _vfs.CreateDirectoryAsync("/box/shared/new");

        _currentUser = "ann@x";
        // ReadMetadata appears in none of ann's entries until one on the file itself grants it.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _vfs.GetObjectMetadataAsync("/box/docs/b.txt"));
        await _vfs.SetPermissionAsync("ann@x", "/box/docs/b.txt", PermissionFlags.ReadMetadata, PermissionFlags.None, false);
        var metadata = await _vfs.GetObjectMetadataAsync("/box/docs/b.txt");
        Assert.Equal(5L, await metadata.GetMetadataValueAsync<long>("size"));
    }

    [Fact]
    public async Task PermissionAdmin_ThroughTheVirtualFileSystem()
    {
        await SetUpAsync();
        // Only the entry at exactly that path counts, with no inheritance; a path with no entry
        // gives None, None, false.
        Assert.Equal((Files, PermissionFlags.None, false), await _vfs.GetPermissionsAsync("ann@x", "/box/docs"));
        Assert.Equal((PermissionFlags.None, PermissionFlags.None, false), await _vfs.GetPermissionsAsync("ann@x", "/box/none"));

        // Limit is an end index. ann's entries in ordinal order are "/", "/docs", "/docs/secret",
        // "/private". Offset 1 leaves three and take is 3 - 1 = 2, so HasMore is true (3 > 2) and
        // TotalItems is 1 + 3 = 4.
        var page = await _vfs.ListPermissionsAsync("ann@x", "/box", 1, 3);
        Assert.Equal(["/docs", "/docs/secret"], page.Items.Select(entry => entry.Path));
        Assert.Equal((true, 4), (page.HasMore, page.TotalItems));

        var effective = await _vfs.GetEffectivePermissionsAsync("ann@x", "/box/docs/secret/s.txt");
        // The file has no entry. /docs/secret denies Download, /docs allows Files and the root
        // adds Traverse, List and CreateDirectory. Since & binds tighter than |, only Files loses
        // Download.
        Assert.Equal(PermissionFlags.Traverse | PermissionFlags.List | PermissionFlags.CreateDirectory | Files & ~PermissionFlags.Download, effective);
        Assert.Equal(PermissionFlags.None, await _vfs.GetEffectivePermissionsAsync("ann@x", "/box/private/x"));
        // bob gets staff's flags through the group lookup, while staff, asked directly, gets its
        // own entry.
        Assert.Equal(PermissionFlags.Upload | PermissionFlags.Traverse, await _vfs.GetEffectivePermissionsAsync("bob@x", "/box/shared/f"));
        Assert.Equal(PermissionFlags.Upload | PermissionFlags.Traverse, await _vfs.GetEffectivePermissionsAsync("staff", "/box/shared/f"));
        Assert.False(await _vfs.HasPermissionAsync("ann@x", "/box/docs/secret/s.txt", PermissionFlags.Download));

        await _vfs.RemovePermissionAsync("ann@x", "/box/docs/secret");
        // With the deny removed, Download comes back from the /docs entry.
        Assert.True(await _vfs.HasPermissionAsync("ann@x", "/box/docs/secret/s.txt", PermissionFlags.Download));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vfs.RemovePermissionAsync("ann@x", "/box/docs/secret"));

        // A virtual parent folder answers with fixed, read-only permissions.
        _vfs.MountDriver(new InMemoryFileSystemDriver(), "/v/mem");
        Assert.Equal(PermissionFlags.List | PermissionFlags.Traverse | PermissionFlags.ReadMetadata,
            await _vfs.GetEffectivePermissionsAsync("ann@x", "/v"));
        Assert.True((await _vfs.GetPermissionsAsync("ann@x", "/v"))!.Value.BreakInheritance);
        Assert.True(await _vfs.HasPermissionAsync("ann@x", "/v", PermissionFlags.Traverse));
        // Every flag asked for must be held: Traverse is, but Delete is not.
        Assert.False(await _vfs.HasPermissionAsync("ann@x", "/v", PermissionFlags.Traverse | PermissionFlags.Delete));
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            _vfs.SetPermissionAsync("ann@x", "/v", PermissionFlags.Upload, PermissionFlags.None, false));
        // A mount without access control gives null, not true or false.
        Assert.Null(await _vfs.HasPermissionAsync("ann@x", "/v/mem", PermissionFlags.Traverse));
    }
}
