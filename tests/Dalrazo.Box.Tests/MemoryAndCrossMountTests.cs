/*
 * Runs every file operation on the in-memory driver, then copies and moves files and folders
 * between an in-memory mount and a local-disk mount. The cross-mount test covers nested folders, a
 * folder with more than 100 children, and moving a whole mount's content. Each test gets fresh
 * mounts from the constructor.
 */
using Dalrazo.Box.Drivers;

namespace Dalrazo.Box.Tests;

public class MemoryAndCrossMountTests
{
    private readonly IVirtualFileSystem _vfs = new VirtualFileSystem();

    public MemoryAndCrossMountTests()
    {
        _vfs.MountDriver(new InMemoryFileSystemDriver(), "/mem");
        _vfs.MountDriver(new LocalFileSystemDriver(Helpers.TempDir(), new LocalFileSystemService()), "/local");
    }

    [Fact]
    public async Task MemoryMount_RunsEveryFileCall()
    {
        await _vfs.UploadFileAsync("/mem/a.txt", Helpers.Text("one"), null!);
        // A second upload to the same path replaces the content.
        await _vfs.UploadFileAsync("/mem/a.txt", Helpers.Text("two"), null!);
        Assert.Equal("two", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/mem/a.txt")));
        await _vfs.CreateDirectoryAsync("/mem/d");
        // The in-memory driver raises InvalidOperationException for an existing folder, where the
        // local driver raises ConflictException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vfs.CreateDirectoryAsync("/mem/d"));
        // Uploading onto a path that is a folder is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vfs.UploadFileAsync("/mem/d", Helpers.Text("x"), null!));
        Assert.Equal(["a.txt", "d"], (await _vfs.NamesAsync("/mem")).Order());

        var file = Assert.IsAssignableFrom<IFile>(await _vfs.GetObjectAsync("/mem/a.txt"));
        Assert.Equal("text/plain", file.MimeType);
        Assert.Equal(3, await file.GetSizeAsync());

        await _vfs.RenameObjectAsync("/mem/a.txt", "b.txt");
        await _vfs.MoveObjectAsync("/mem/b.txt", "/mem/d/b.txt");
        // A folder can't be moved into itself.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vfs.MoveObjectAsync("/mem/d", "/mem/d/inner"));
        await _vfs.CopyObjectAsync("/mem/d", "/mem/e");
        await _vfs.CopyObjectAsync("/mem/e/b.txt", "/mem/c.txt");
        Assert.Equal(["b.txt"], await _vfs.NamesAsync("/mem/e"));
        Assert.Equal("two", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/mem/c.txt")));

        await _vfs.DeleteObjectAsync("/mem/d");
        // A missing path on this driver surfaces as KeyNotFoundException, not NotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _vfs.GetObjectAsync("/mem/d/b.txt"));
        // Checksums and chunked uploads are not supported by the in-memory driver.
        await Assert.ThrowsAsync<NotSupportedException>(() => _vfs.UploadFileAsync("/mem/f", Helpers.Text("f"), "sum"));
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            _vfs.UploadFileChunkAsync("/mem/f", Helpers.Text("f"), new ChunkedUploadInfo(null, 0, 1, null!, null!)));
    }

    [Fact]
    public async Task CopyAndMove_CarryFilesAndFoldersAcrossDrivers()
    {
        await _vfs.UploadFileAsync("/local/a.txt", Helpers.Text("a"), null!);
        await _vfs.UploadFileAsync("/local/dir/b.txt", Helpers.Text("b"), null!);
        await _vfs.UploadFileAsync("/local/dir/sub/c.txt", Helpers.Text("c"), null!);

        await _vfs.CopyObjectAsync("/local/a.txt", "/mem/a.txt");
        Assert.Equal("a", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/mem/a.txt")));
        // A folder copy across drivers carries its subfolders, down to "sub/c.txt".
        await _vfs.CopyObjectAsync("/local/dir", "/mem/dir");
        Assert.Equal("c", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/mem/dir/sub/c.txt")));
        // A copy leaves the source in place.
        Assert.Contains("b.txt", await _vfs.NamesAsync("/local/dir"));

        await _vfs.MoveObjectAsync("/mem/a.txt", "/local/back.txt");
        Assert.Equal("a", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/local/back.txt")));
        // A move removes the source once the target is written.
        Assert.DoesNotContain("a.txt", await _vfs.NamesAsync("/mem"));

        await _vfs.MoveObjectAsync("/local/dir", "/mem/moved");
        Assert.Equal("b", await Helpers.ReadAsync(await _vfs.DownloadFileAsync("/mem/moved/b.txt")));
        Assert.DoesNotContain("dir", await _vfs.NamesAsync("/local"));

        // A folder of more than a page of children moves whole.
        for (var i = 0; i < 101; i++)
            await _vfs.UploadFileAsync($"/local/many/{i}.txt", Helpers.Text("m"), null!);
        // With 101 children the move can't rely on a single page of 100 entries.
        await _vfs.MoveObjectAsync("/local/many", "/mem/moved/many");
        // Lists with a limit of 200 so all 101 entries can be counted.
        Assert.Equal(101, (await _vfs.ListDirectoryAsync("/mem/moved/many", 0, 200)).TotalItems);

        // A whole mount moves child by child.
        await _vfs.MoveObjectAsync("/mem", "/local/all");
        Assert.Equal(["dir", "moved"], (await _vfs.NamesAsync("/local/all")).Order());
        Assert.Empty(await _vfs.NamesAsync("/mem"));
    }
}
