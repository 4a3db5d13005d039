/*
 * Runs every file operation of the local-disk driver through a virtual file system with one
 * "/local" mount over a fresh temporary folder. The tests cover writes, listing, copy, move,
 * rename and delete, and refusals of paths that leave the root. They also mount a folder whose
 * path is bound from a mount parameter, join chunked uploads in index order, and read and set
 * metadata. xUnit builds a new class instance per test, so each test starts with an empty root.
 */
using System.IO.Pipelines;
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Drivers.Metadata;
using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.Tests;

public class LocalDriverTests
{
    /// <summary>
    /// Created per instance, so no test sees files from another.
    /// </summary>
    private readonly string _root = Helpers.TempDir();
    private readonly IVirtualFileSystem _vfs = new VirtualFileSystem();

    public LocalDriverTests() =>
        _vfs.MountDriver(new LocalFileSystemDriver(_root, new LocalFileSystemService()), "/local");

    [Fact]
    public async Task LocalMount_RunsEveryFileCall()
    {
        // Uploading to a nested path creates the missing "docs" folder.
        await _vfs.UploadFileAsync("/local/docs/a.txt", Helpers.Text("hello"), null!);
        Assert.Equal("hello", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/local/docs/a.txt")));
        await _vfs.CreateDirectoryAsync("/local/empty");
        // Creating a folder that already exists raises ConflictException on this driver.
        await Assert.ThrowsAsync<ConflictException>(() => _vfs.CreateDirectoryAsync("/local/empty"));
        await _vfs.UploadFileAsync("/local/b.txt", Helpers.Text("b"), null!);

        var names = await _vfs.NamesAsync("/local");
        // Folders are listed before files; their order between themselves is not fixed, so the
        // first two names are sorted before comparing.
        Assert.Equal(["docs", "empty"], names[..2].Order());
        Assert.Equal("b.txt", names[2]);

        var file = Assert.IsAssignableFrom<IFile>(await _vfs.GetObjectAsync("/local/docs/a.txt"));
        Assert.Equal("text/plain", file.MimeType);
        // "hello" is five UTF-8 bytes.
        Assert.Equal(5, await file.GetSizeAsync());

        // Rename takes only the new name, not a path.
        await _vfs.RenameObjectAsync("/local/docs/a.txt", "c.txt");
        await _vfs.MoveObjectAsync("/local/docs/c.txt", "/local/moved/c.txt");
        await _vfs.CopyObjectAsync("/local/moved/c.txt", "/local/copy.txt");
        // Copying a folder copies what it holds, as the listing of "moved2" shows.
        await _vfs.CopyObjectAsync("/local/moved", "/local/moved2");
        Assert.Equal(["c.txt"], await _vfs.NamesAsync("/local/moved2"));
        Assert.Equal("hello", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/local/copy.txt")));

        await _vfs.DeleteObjectAsync("/local/moved");
        await Assert.ThrowsAsync<NotFoundException>(() => _vfs.GetObjectAsync("/local/moved/c.txt"));
        // Deleting something that is already gone is a NotFoundException, not a silent success.
        await Assert.ThrowsAsync<NotFoundException>(() => _vfs.DeleteObjectAsync("/local/moved"));
        // "docs" is empty because its only file was renamed and then moved out.
        Assert.Empty(await _vfs.NamesAsync("/local/docs"));
    }

    [Fact]
    public async Task LocalMount_KeepsToItsRoot_AndBindsRootFromThePattern()
    {
        // A ".." that would climb above the mount root is refused before any disk access.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vfs.DownloadFileAsync("/local/../x"));
        // The same check holds for a new name passed to rename.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vfs.RenameObjectAsync("/local/b", "../../x"));
        // Passing a checksum to a local upload is not implemented.
        await Assert.ThrowsAsync<NotImplementedException>(() => _vfs.UploadFileAsync("/local/a", Helpers.Text("a"), "sum"));

        var homes = Helpers.TempDir();
        // "[user]" in the disk path is replaced by the value bound from the mount path, so
        // "/home/alice" maps to the "alice" folder under homes.
        _vfs.MountDriver(new LocalFileSystemDriver(Path.Combine(homes, "[user]"), new LocalFileSystemService()),
            "/home/[user]", new ListDiscoverer("alice", "bob"));
        await _vfs.UploadFileAsync("/home/alice/n.txt", Helpers.Text("n"), null!);
        Assert.True(File.Exists(Path.Combine(homes, "alice", "n.txt")));
        Assert.Equal(["n.txt"], await _vfs.NamesAsync("/home/alice"));
        // "bob" is an accepted value without a folder on disk yet, and it lists as empty instead
        // of failing.
        Assert.Empty(await _vfs.NamesAsync("/home/bob"));
    }

    [Fact]
    public async Task ChunkedUpload_JoinsChunksInIndexOrder_OnceAllAreIn()
    {
        // A null upload id starts a new upload; this is chunk 0 of 3.
        var first = await _vfs.UploadFileChunkAsync("/local/big.txt", Helpers.Text("aa"), new ChunkedUploadInfo(null, 0, 3, null!, null!));
        Assert.False(first.Done);
        // Chunks are kept under the system temp folder, in "uploads" and a folder named by the
        // upload id, next to a ".last_updated" marker file.
        var tempDir = Path.Combine(Path.GetTempPath(), "uploads", first.UploadId.ToString());
        Assert.True(File.Exists(Path.Combine(tempDir, ".last_updated")));

        // Chunks may arrive out of order; here chunk 2 comes before chunk 1.
        var third = await _vfs.UploadFileChunkAsync("/local/big.txt", Helpers.Text("cc"), new ChunkedUploadInfo(first.UploadId, 2, 3, null!, null!));
        Assert.False(third.Done);
        // The target file is written only once every chunk is in.
        Assert.False(File.Exists(Path.Combine(_root, "big.txt")));

        // The last missing chunk completes the upload; chunks are joined by index, giving
        // "aabbcc", and the temp folder is removed.
        var second = await _vfs.UploadFileChunkAsync("/local/big.txt", Helpers.Text("bb"), new ChunkedUploadInfo(first.UploadId, 1, 3, null!, null!));
        Assert.True(second.Done);
        Assert.Equal(first.UploadId, second.UploadId);
        Assert.Equal("aabbcc", await File.ReadAllTextAsync(Path.Combine(_root, "big.txt")));
        Assert.False(Directory.Exists(tempDir));

        // A chunk still being written when the others are in is not counted, and is joined once whole.
        var id = Guid.NewGuid();
        // The pipe keeps chunk 0 open so it is still being written when chunk 1 arrives.
        var slow = new Pipe();
        await slow.Writer.WriteAsync("x"u8.ToArray());
        var writing = _vfs.UploadFileChunkAsync("/local/par.txt", slow.Reader.AsStream(), new ChunkedUploadInfo(id, 0, 2, null!, null!));
        var uploadDir = Path.Combine(Path.GetTempPath(), "uploads", id.ToString());
        // Waits up to ten seconds for the marker file and the partial chunk 0 to appear on disk.
        Assert.True(SpinWait.SpinUntil(() => Directory.Exists(uploadDir) && Directory.GetFiles(uploadDir).Length == 2, 10000));
        // Chunk 1 doesn't finish the upload, because chunk 0 is not yet whole.
        Assert.False((await _vfs.UploadFileChunkAsync("/local/par.txt", Helpers.Text("y"), new ChunkedUploadInfo(id, 1, 2, null!, null!))).Done);
        await slow.Writer.WriteAsync("x"u8.ToArray());
        await slow.Writer.CompleteAsync();
        // Completing the pipe lets the first call finish; it now sees both chunks and joins them
        // into "xxy".
        Assert.True((await writing).Done);
        Assert.Equal("xxy", await File.ReadAllTextAsync(Path.Combine(_root, "par.txt")));
    }

    [Fact]
    public async Task Metadata_OfLocalFiles_VirtualFolders_AndMemoryMounts()
    {
        await _vfs.UploadFileAsync("/local/a.txt", Helpers.Text("hello"), null!);
        var metadata = await _vfs.GetObjectMetadataAsync("/local/a.txt");
        // Sizes come back as long.
        Assert.Equal(5L, await metadata.GetMetadataValueAsync<long>("size"));
        Assert.True(await metadata.GetMetadataValueAsync<DateTime>("modifiedOn") > DateTime.UtcNow.AddMinutes(-5));
        Assert.False(await metadata.GetMetadataValueAsync<bool>("isReadOnly"));
        // Values are set as strings and converted; "true" makes the file read-only.
        await metadata.SetMetadataValueAsync("isReadOnly", "true");
        Assert.True(await (await _vfs.GetObjectMetadataAsync("/local/a.txt")).GetMetadataValueAsync<bool>("isReadOnly"));
        // Size is derived from the file and can't be set.
        await Assert.ThrowsAsync<NotSupportedException>(() => metadata.SetMetadataValueAsync("size", "1"));
        // Task.Result would wrap a failed lookup in AggregateException, so this passes only if the
        // lookup of a missing file succeeds and reading its values raises NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => _vfs.GetObjectMetadataAsync("/local/none.txt")
            .ContinueWith(task => task.Result.GetAllMetadataValuesAsync()).Unwrap());

        // Mounting at "/v/mem" makes "/v" a virtual folder with no driver of its own.
        _vfs.MountDriver(new InMemoryFileSystemDriver(), "/v/mem");
        var folder = await (await _vfs.GetObjectMetadataAsync("/v")).GetAllMetadataValuesAsync();
        // Virtual folders report themselves as read-only.
        Assert.Equal(true, folder["isReadOnly"]);
        Assert.True(await (await _vfs.GetObjectMetadataAsync("/v")).GetMetadataValueAsync<bool>("isReadOnly"));
        // The in-memory driver offers no metadata for its mount root.
        await Assert.ThrowsAsync<NotSupportedException>(() => _vfs.GetObjectMetadataAsync("/v/mem"));

        // The metadata service keeps values by path, so a later lookup of "/a.txt" sees what an
        // earlier one set, until they are cleared.
        IMetadataService memory = new InMemoryFileSystemMetadataService();
        await (await memory.GetObjectMetadataAsync("/a.txt")).SetMetadataValueAsync("tag", "x");
        var stored = await memory.GetObjectMetadataAsync("/a.txt");
        Assert.Equal("x", await stored.GetMetadataValueAsync("tag"));
        await stored.ClearMetadataAsync();
        Assert.Empty(await (await memory.GetObjectMetadataAsync("/a.txt")).GetAllMetadataValuesAsync());
    }
}
