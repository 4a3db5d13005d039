/*
 * Integration tests that run a local HTTP server over a temporary data directory and drive it
 * through a VirtualFileSystem whose "/remote" mount uses the remote driver. The fixture builds and
 * starts the server once, and every test in the class shares it, so each test mounts a different
 * server root to keep its files and permission entries apart. Tests cover file calls, paged
 * listings, chunked uploads, metadata and permissions, and a delete through an access-control
 * wrapper.
 */
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Drivers.FactoryEntries;
using Microsoft.AspNetCore.Builder;
using Dalrazo.Box.Drivers.Metadata;

namespace Dalrazo.Box.Tests;

/// <summary>Starts the API stand-in in stubs/ on loopback, on a free port.</summary>
public sealed class RemoteBoxFixture : IAsyncLifetime
{
    /// <summary>
    /// Set only in InitializeAsync, so Url and DisposeAsync assume the fixture has been
    /// initialized.
    /// </summary>
    private WebApplication _app = null!;
    public string Data { get; } = Helpers.TempDir();
    /// <summary>
    /// Port 0 lets the OS pick a free port, so the real address is known only after StartAsync and
    /// is read back from the bound URLs.
    /// </summary>
    public string Url => _app.Urls.First();

    public Task InitializeAsync()
    {
        _app = RemoteBox.RemoteBoxApp.Build(["--urls", "http://127.0.0.1:0", "--data", Data]);
        return _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// xUnit creates one fixture for the whole class, which is why each test passes its own root to
/// Mount.
/// </summary>
public class RemoteTests(RemoteBoxFixture remoteBox) : IClassFixture<RemoteBoxFixture>
{
    /// <summary>
    /// The same client is handed to the driver entry and to the directly built metadata service.
    /// </summary>
    private readonly HttpClient _http = new();

    private IVirtualFileSystem Mount(string root)
    {
        // The factory knows only the remote entry, so "remote" is the only driver type it can
        // resolve.
        var factory = new DriverFactory(new Lazy<IEnumerable<IDriverFactoryEntry>>(() => [new RemoteFileSystemDriverFactoryEntry(_http)]));
        IVirtualFileSystem vfs = new VirtualFileSystem();
        // "root" picks a directory on the server, so "/remote/a.txt" with root "/data" is stored
        // under Data/data/a.txt, as the next test checks.
        vfs.MountDriver(factory.CreateDriver("/remote", "remote", new Dictionary<string, object> { ["url"] = remoteBox.Url, ["root"] = root }), "/remote");
        return vfs;
    }

    [Fact]
    public async Task RemoteMount_RunsEveryFileCall()
    {
        var vfs = Mount("/data");
        await vfs.UploadFileAsync("/remote/a.txt", Helpers.Text("hello"), null!);
        Assert.True(File.Exists(Path.Combine(remoteBox.Data, "data", "a.txt")));
        Assert.Equal("hello", await Helpers.ReadAsync(await vfs.DownloadFileAsync("/remote/a.txt")));

        await vfs.CreateDirectoryAsync("/remote/d");
        foreach (var name in new[] { "x.txt", "y.txt", "z.txt" })
            await vfs.UploadFileAsync("/remote/d/" + name, Helpers.Text(name), null!);
        // Page from index 0 holding two of the three names, with HasMore set and TotalItems
        // counting all three.
        var first = await vfs.ListDirectoryAsync("/remote/d", 0, 2);
        Assert.Equal(["x.txt", "y.txt"], first.Items.Select(item => item.Name));
        Assert.Equal((true, 3), (first.HasMore, first.TotalItems));
        // Starting at index 2 leaves only z.txt, so HasMore turns false.
        var second = await vfs.ListDirectoryAsync("/remote/d", 2, 4);
        Assert.Equal(["z.txt"], second.Items.Select(item => item.Name));
        Assert.False(second.HasMore);

        var file = Assert.IsAssignableFrom<IFile>(await vfs.GetObjectAsync("/remote/a.txt"));
        Assert.Equal("text/plain", file.MimeType);
        Assert.Equal("hello", await Helpers.ReadAsync(await file.GetContentAsync()));
        var folder = Assert.IsAssignableFrom<IDirectory>(await vfs.GetObjectAsync("/remote/d"));
        Assert.Equal(3, (await folder.GetChildrenAsync()).TotalItems);

        // Rename takes a bare new name, not a path, and keeps the object in its folder.
        await vfs.RenameObjectAsync("/remote/a.txt", "b.txt");
        await vfs.MoveObjectAsync("/remote/b.txt", "/remote/d/b.txt");
        // Copying d to e copies b.txt with it, so the file can still be read from e after d is
        // deleted.
        await vfs.CopyObjectAsync("/remote/d", "/remote/e");
        await vfs.DeleteObjectAsync("/remote/d");
        Assert.Equal(["e"], await vfs.NamesAsync("/remote"));
        Assert.Equal("hello", await Helpers.ReadAsync(await vfs.DownloadFileAsync("/remote/e/b.txt")));
        // A missing path on the server surfaces as an HTTP failure, not as a file-system
        // exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => vfs.DownloadFileAsync("/remote/d/b.txt"));
    }

    [Fact]
    public async Task RemoteMount_ChunkedUploadAndMetadata()
    {
        var vfs = Mount("/chunks");
        // A null upload id starts a new upload, and the server's id from this result ties the
        // later chunks to it.
        var result = await vfs.UploadFileChunkAsync("/remote/c.txt", Helpers.Text("aa"), new ChunkedUploadInfo(null, 0, 3, null!, null!));
        Assert.False(result.Done);
        Assert.False((await vfs.UploadFileChunkAsync("/remote/c.txt", Helpers.Text("cc"), new ChunkedUploadInfo(result.UploadId, 2, 3, null!, null!))).Done);
        // Chunks arrive as 0, 2, 1; Done is set only once all three are in, and the content is
        // joined by index into "aabbcc".
        var last = await vfs.UploadFileChunkAsync("/remote/c.txt", Helpers.Text("bb"), new ChunkedUploadInfo(result.UploadId, 1, 3, null!, null!));
        Assert.True(last.Done);
        Assert.Equal("aabbcc", await Helpers.ReadAsync(await vfs.DownloadFileAsync("/remote/c.txt")));

        var metadata = await vfs.GetObjectMetadataAsync("/remote/c.txt");
        Assert.Equal(6L, await metadata.GetMetadataValueAsync<long>("size"));
        Assert.True(await metadata.GetMetadataValueAsync<DateTime>("modifiedOn") > DateTime.UtcNow.AddMinutes(-5));
        // Metadata read through the mount rejects writes.
        await Assert.ThrowsAsync<NotSupportedException>(() => metadata.SetMetadataValueAsync("size", "1"));

        // Built without the VFS, this service takes server-side paths that include the root
        // ("/chunks/c.txt"), not "/remote/...".
        IMetadataService service = new RemoteFileSystemMetadataService(_http, remoteBox.Url + "/");
        var direct = await service.GetObjectMetadataAsync("/chunks/c.txt");
        var values = await direct.GetAllMetadataValuesAsync();
        Assert.Equal("6", values["size"].ToString());
        Assert.Equal(6L, await direct.GetMetadataValueAsync<long>("size"));
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetObjectMetadataAsync("/none"));
    }

    [Fact]
    public async Task RemotePermissions_ThroughTheVirtualFileSystem()
    {
        var vfs = Mount("/perm");
        await vfs.SetPermissionAsync("ann", "/remote", PermissionFlags.Download | PermissionFlags.Traverse, PermissionFlags.None, false);
        await vfs.SetPermissionAsync("ann", "/remote/docs", PermissionFlags.Upload | PermissionFlags.List, PermissionFlags.Download, false);
        await vfs.SetPermissionAsync("ann", "/remote/docs/private", PermissionFlags.Copy, PermissionFlags.None, true);

        Assert.Equal((PermissionFlags.Upload | PermissionFlags.List, PermissionFlags.Download, false),
            await vfs.GetPermissionsAsync("ann", "/remote/docs"));
        // Upload|List come from docs and Traverse is inherited from "/remote", while Download is
        // allowed above but denied at docs.
        Assert.Equal(PermissionFlags.Upload | PermissionFlags.List | PermissionFlags.Traverse,
            await vfs.GetEffectivePermissionsAsync("ann", "/remote/docs/x"));
        // The private entry, set with the last argument true, yields only its own Copy, with
        // nothing inherited from above.
        Assert.Equal(PermissionFlags.Copy, await vfs.GetEffectivePermissionsAsync("ann", "/remote/docs/private/x"));
        Assert.True(await vfs.HasPermissionAsync("ann", "/remote/docs/x", PermissionFlags.Traverse));
        Assert.False(await vfs.HasPermissionAsync("ann", "/remote/docs/x", PermissionFlags.Download));

        // An entry under another root is not listed, and paths are relative to this one.
        await Mount("/other").SetPermissionAsync("ann", "/remote", PermissionFlags.List, PermissionFlags.None, false);
        // Entries are listed from the mount root as "/", "/docs", "/docs/private"; TotalItems
        // stays 3 because the "/other" entry belongs to another root.
        var page = (await vfs.ListPermissionsAsync("ann", "/remote", 0, 2))!;
        Assert.Equal(["/", "/docs"], page.Items.Select(entry => entry.Path));
        Assert.Equal((true, 3), (page.HasMore, page.TotalItems));
        Assert.Equal(PermissionFlags.Copy, (await vfs.ListPermissionsAsync("ann", "/remote", 2, 4))!.Items.Single().Allow);
        await Assert.ThrowsAsync<NotSupportedException>(() => vfs.RemovePermissionAsync("ann", "/remote/docs"));

        // Behind access control, a delete goes through though this service removes no entries.
        var remote = vfs.GetMountPoint("/remote").Driver;
        IVirtualFileSystem guarded = new VirtualFileSystem();
        // The user resolver always returns "ann", so the checks below use the entries set for her.
        guarded.MountDriver(new AccessControlDriver("/remote", remote, new SameServiceFactory(remote.GetAccessControlService()),
            _ => Task.FromResult("ann")), "/remote");
        await vfs.UploadFileAsync("/remote/gone.txt", Helpers.Text("g"), null!);
        // "/remote" alone grants only Download|Traverse, so this Delete grant is what lets the
        // guarded delete pass.
        await vfs.SetPermissionAsync("ann", "/remote/gone.txt", PermissionFlags.Delete, PermissionFlags.None, false);
        await guarded.DeleteObjectAsync("/remote/gone.txt");
        Assert.DoesNotContain("gone.txt", await vfs.NamesAsync("/remote"));
    }
}

/// <summary>A host's factory that gives every mount the one service it was handed.</summary>
public class SameServiceFactory(IAccessControlService service) : IAccessControlServiceFactory
{
    /// <summary>
    /// The mount path is ignored.
    /// </summary>
    public IAccessControlService Create(string mountPath) => service;
}
