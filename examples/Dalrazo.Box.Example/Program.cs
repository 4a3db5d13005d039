// Dalrazo.Box example: mounts a local folder, memory and an access-controlled folder (and, given a
// URL, the remote API stand-in in stubs/RemoteBox), runs the common calls and prints each result.
// Usage: dotnet run --project examples/Dalrazo.Box.Example -- [folder] [url]
// The URL may also come from the REMOTEBOX_URL environment setting.
using System.Text.Json;
using Dalrazo.Box;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Drivers.FactoryEntries;

// The first argument starting with "http" is the server URL, otherwise the REMOTEBOX_URL
// environment variable is used. When both are missing, url is null and the remote mount below is
// skipped.
var url = args.FirstOrDefault(arg => arg.StartsWith("http")) ?? Environment.GetEnvironmentVariable("REMOTEBOX_URL");
// The first argument not starting with "http" is the folder for the local mount. Without one, a
// new temporary subdirectory is created.
var folder = args.FirstOrDefault(arg => !arg.StartsWith("http")) ?? Directory.CreateTempSubdirectory("dalrazo-example").FullName;
// A relative folder is resolved against the current directory, so the root written into the saved
// configuration is absolute.
folder = Path.GetFullPath(folder);

// What a host hands in: the principals, the current user's id and an HttpClient.
const string user = "ann@example.com";
var principals = new InMemoryPrincipalsService();
// Ann must be a known user, because only then does the access-control service also add her groups'
// entries.
await principals.AddUserAsync(user, "Ann", default);
// Gives the same service on every call for a given mount path.
var accessControl = new InMemoryAccessControlServiceFactory(principals);
DriverFactory factory = null!;
// The lambda captures the variable, not its value, so the access-control entry receives the
// assigned factory as long as the Lazy is evaluated after this assignment. Its last argument names
// the current user, so every check runs as Ann.
factory = new DriverFactory(new Lazy<IEnumerable<IDriverFactoryEntry>>(() =>
[
    new LocalFileSystemDriverFactoryEntry(accessControl, new LocalFileSystemService()),
    new InMemoryFileSystemDriverFactoryEntry(),
    new RemoteFileSystemDriverFactoryEntry(new HttpClient()),
    new AccessControlDriverFactoryEntry(factory, accessControl, _ => Task.FromResult(user))
]));

IVirtualFileSystem vfs = new VirtualFileSystem();
vfs.MountDriver(factory.CreateDriver("/local", "local", new Dictionary<string, object> { ["root"] = folder }), "/local");
vfs.MountDriver(factory.CreateDriver("/memory", "memory", new Dictionary<string, object>()), "/memory");
// The inner local driver is rooted at folder/secure, so /secure/notes.txt is stored on disk where
// /local/secure/notes.txt points.
var secure = JsonSerializer.SerializeToElement(new { driver = "local", config = new { root = Path.Combine(folder, "secure") } });
vfs.MountDriver(factory.CreateDriver("/secure", "accessControl", new Dictionary<string, object> { ["inner"] = secure }), "/secure");
Console.WriteLine($"Mounted: {string.Join(", ", vfs.ListMountPoints().Items.Select(mount => mount.MountPath))} (local folder {folder})");

await vfs.UploadFileAsync("/local/hello.txt", new MemoryStream("Hello, box!"u8.ToArray()), null!);
Console.WriteLine("Uploaded /local/hello.txt");
await PrintListingAsync(vfs, "/local");
await vfs.CopyObjectAsync("/local/hello.txt", "/memory/hello.txt");
Console.WriteLine($"Copied to /memory/hello.txt, downloaded back: {await ReadAsync(vfs, "/memory/hello.txt")}");

// Upload and Traverse without Download, so the upload below passes and the download after it is
// refused.
await vfs.SetPermissionAsync(user, "/secure", PermissionFlags.Upload | PermissionFlags.Traverse, PermissionFlags.None, false);
Console.WriteLine($"Gave {user} on /secure: {string.Join(", ", (await vfs.GetEffectivePermissionsAsync(user, "/secure"))!.Value.Names())}");
await vfs.UploadFileAsync("/secure/notes.txt", new MemoryStream("Notes"u8.ToArray()), null!);
Console.WriteLine("Upload to /secure/notes.txt: allowed");
try
{
    // Ann lacks Download on /secure, so this throws UnauthorizedAccessException instead of
    // returning a stream.
    await vfs.DownloadFileAsync("/secure/notes.txt");
}
catch (UnauthorizedAccessException ex)
{
    Console.WriteLine($"Download of /secure/notes.txt: refused ({ex.Message})");
}

if (url is not null)
{
    var remote = new Dictionary<string, object> { ["url"] = url, ["root"] = "/example" };
    vfs.MountDriver(factory.CreateDriver("/remote", "remote", remote), "/remote");
    await vfs.CopyObjectAsync("/local/hello.txt", "/remote/hello.txt");
    Console.WriteLine($"Copied to /remote/hello.txt on {url}, downloaded back: {await ReadAsync(vfs, "/remote/hello.txt")}");
}

// GetConfig uses the factory to record each mount's driver type and config. Turning it into JSON
// text and back checks that the saved form round-trips.
var json = JsonSerializer.Serialize(vfs.GetConfig(factory), new JsonSerializerOptions { WriteIndented = true });
Console.WriteLine($"Saved configuration:\n{json}");
// Built with the same factory, the restored /local reads the same hello.txt, because its absolute
// root was saved.
IVirtualFileSystem restored = VirtualFileSystem.FromConfigAsync(JsonSerializer.Deserialize<VirtualFileSystemConfig>(json)!, factory);
Console.WriteLine($"Restored {restored.ListMountPoints().TotalItems} mount points; /local/hello.txt reads: {await ReadAsync(restored, "/local/hello.txt")}");

static async Task PrintListingAsync(IVirtualFileSystem vfs, string path)
{
    var page = await vfs.ListDirectoryAsync(path);
    // Directories get a trailing "/", for example "docs/, hello.txt".
    Console.WriteLine($"Listing of {path}: {string.Join(", ", page.Items.Select(item => item.Name + (item.Object.IsDirectory ? "/" : "")))}");
}

static async Task<string> ReadAsync(IVirtualFileSystem vfs, string path)
{
    await using var stream = await vfs.DownloadFileAsync(path);
    return await new StreamReader(stream).ReadToEndAsync();
}
