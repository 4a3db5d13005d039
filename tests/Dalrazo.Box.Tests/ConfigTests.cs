/*
 * Saves a virtual file system's mounts as configuration and restores them, and checks the helpers
 * that read values from configuration dictionaries. The round-trip test mounts local, in-memory,
 * access-controlled and parameterised drivers, writes files and a permission, and turns the saved
 * config into JSON text and back. It then rebuilds the system through the same driver factory and
 * a discoverer registry, and checks that files, driver types and the upload refusal carry over.
 * The second test shows how plain values, JSON elements, missing keys and values that can't
 * convert are read, with and without a default.
 */
using System.Text.Json;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Drivers.FactoryEntries;

namespace Dalrazo.Box.Tests;

public class ConfigTests
{
    [Fact]
    public async Task SavedConfiguration_RestoresTheSameMounts()
    {
        var principals = new InMemoryPrincipalsService();
        var accessControl = new InMemoryAccessControlServiceFactory(principals);
        GetCurrentUserIdAsync currentUser = _ => Task.FromResult("ann@x");
        // Assigned null first so the lambda below can capture the variable; the Lazy runs the
        // lambda only after the factory is built, so the access-control entry gets the finished
        // factory.
        DriverFactory factory = null!;
        factory = new DriverFactory(new Lazy<IEnumerable<IDriverFactoryEntry>>(() =>
        [
            new LocalFileSystemDriverFactoryEntry(accessControl, new LocalFileSystemService()),
            new InMemoryFileSystemDriverFactoryEntry(),
            new RemoteFileSystemDriverFactoryEntry(new HttpClient()),
            new AccessControlDriverFactoryEntry(factory, accessControl, currentUser)
        ]));
        var root = Helpers.TempDir();
        var homes = Helpers.TempDir();
        IVirtualFileSystem vfs = new VirtualFileSystem();
        vfs.MountDriver(new LocalFileSystemDriver(root, new LocalFileSystemService()), "/local");
        vfs.MountDriver(new InMemoryFileSystemDriver(), "/mem");
        // Uses the same root as "/local", which is why "/secure/a.txt" can be downloaded after the
        // restore.
        vfs.MountDriver(new AccessControlDriver("/secure", new LocalFileSystemDriver(root, new LocalFileSystemService()),
            accessControl, currentUser), "/secure");
        vfs.MountDriver(new LocalFileSystemDriver(Path.Combine(homes, "[user]"), new LocalFileSystemService()),
            "/home/[user]", new ListDiscoverer("ann"));
        await vfs.UploadFileAsync("/local/a.txt", Helpers.Text("a"), null!);
        await vfs.UploadFileAsync("/home/ann/h.txt", Helpers.Text("h"), null!);
        await principals.AddUserAsync("ann@x", "Ann", default);
        // Sets only Download and Traverse for ann@x on "/secure", so the upload under "/secure"
        // after the restore must be refused.
        await vfs.SetPermissionAsync("ann@x", "/secure", PermissionFlags.Download | PermissionFlags.Traverse, PermissionFlags.None, false);

        // Going through JSON text means the restored config holds JsonElement values instead of
        // the original objects, so factory entries and discoverers must read them through
        // ConfigUtils.
        var json = JsonSerializer.Serialize(vfs.GetConfig(factory));
        var registry = new ParameterDiscovererRegistry();
        // The "list" key and the "values" entry match what ListDiscoverer.Describe writes, so the
        // saved "/home/[user]" mount can be rebuilt with its list of values.
        registry.Register("list", config => new ListDiscoverer(ConfigUtils.GetValue<string[]>(config, "values")));
        IVirtualFileSystem restored = VirtualFileSystem.FromConfigAsync(
            JsonSerializer.Deserialize<VirtualFileSystemConfig>(json)!, factory, registry);

        // Four mounts were made: "/local", "/mem", "/secure" and "/home/[user]".
        Assert.Equal(4, restored.ListMountPoints(0, 100).TotalItems);
        Assert.Equal("a", await Helpers.ReadAsync(await restored.DownloadFileAsync("/local/a.txt")));
        Assert.Equal("a", await Helpers.ReadAsync(await restored.DownloadFileAsync("/secure/a.txt")));
        Assert.Equal("h", await Helpers.ReadAsync(await restored.DownloadFileAsync("/home/ann/h.txt")));
        Assert.IsType<InMemoryFileSystemDriver>(restored.GetMountPoint("/mem").Driver);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => restored.UploadFileAsync("/secure/b.txt", Helpers.Text("b"), null!));
        // No factory entry handles the "ftp" type, so creating that driver is refused.
        Assert.Throws<NotSupportedException>(() => factory.CreateDriver("/x", "ftp", new Dictionary<string, object>()));
        // Only "list" was registered, so any other discoverer type is refused.
        Assert.Throws<InvalidOperationException>(() => registry.Create("other", new Dictionary<string, object?>()));
    }

    [Fact]
    public void ConfigUtils_ReadsPlainAndJsonValues()
    {
        // Mixes a raw string with JsonElement values, the two shapes a config value can take once
        // it has been through JSON.
        var config = new Dictionary<string, object?>
        {
            ["plain"] = "p",
            ["json"] = JsonSerializer.SerializeToElement(42),
            ["bad"] = JsonSerializer.SerializeToElement("text")
        };
        Assert.Equal("p", ConfigUtils.GetValue<string>(config, "plain"));
        Assert.Equal(42, ConfigUtils.GetValue<int>(config, "json"));
        Assert.Throws<InvalidOperationException>(() => ConfigUtils.GetValue<string>(config, "missing"));
        // The JSON string "text" can't become an int, so the read fails and does not return zero.
        Assert.Throws<InvalidOperationException>(() => ConfigUtils.GetValue<int>(config, "bad"));
        // A raw string is not parsed into an int either.
        Assert.Throws<InvalidOperationException>(() => ConfigUtils.GetValue<int>(config, "plain"));
        // The overload with a default returns it when the key is missing and, on the next line,
        // when the value can't be converted.
        Assert.Equal(7, ConfigUtils.GetValue(config, "missing", 7));
        Assert.Equal(7, ConfigUtils.GetValue(config, "bad", 7));
        Assert.True(ConfigUtils.TryGetValue<int>(config, "json", out var value) && value == 42);
        // TryGetValue reports failure instead of throwing.
        Assert.False(ConfigUtils.TryGetValue<int>(config, "bad", out _));
    }
}
