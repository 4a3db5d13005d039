/*
 * Keeps a whole file tree in memory and serves the driver operations on it: directories hold named
 * children in a concurrent dictionary, and files hold their bytes in an array. Each path is split
 * into segments and walked down from one root directory. Create, delete, rename and move resolve
 * the parent directory and act on the last segment, while reads walk to the object itself. Moves
 * and renames remove an entry and then add it, putting it back if the add fails. Copies build a
 * complete detached clone before attaching it, and the tree lasts only as long as the driver
 * instance.
 */
using System.Collections.Concurrent;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers.Metadata;

namespace Dalrazo.Box.Drivers;

public class InMemoryFileSystemDriver : IDriver
{
    /// <summary>
    /// Top of the tree that every path is walked from; an empty path resolves to this directory
    /// itself.
    /// </summary>
    private readonly DirectoryObject _root;

    /// <summary>
    /// This driver offers no metadata or access-control service and accepts no path parameters.
    /// </summary>
    public IMetadataService? GetMetadataService(PathParameters parameters) => null;

    public IAccessControlService? GetAccessControlService() => null; 
    public IReadOnlyCollection<string> SupportedPathParameters => [];

    public InMemoryFileSystemDriver()
    {
        _root = new DirectoryObject();
    }

    /// <summary>
    /// Splits off the last segment as the entry name and walks the rest to its directory, so
    /// "a/b/c" yields the directory at "a/b" and the name "c". The root itself has no parent and is
    /// rejected.
    /// </summary>
    private (DirectoryObject parent, string name) ResolveParentDirectory(string path)
    {
        var segments = VirtualPath.SplitSegments(path);
        if (segments.Length == 0)
            throw new ArgumentException("Path cannot be root");

        var name = segments[^1];
        var parentDir = TraverseToDirectory(segments[..^1]);
        return (parentDir, name);
    }

    /// <summary>
    /// Every segment must exist and be a directory, and so must the final object. An empty segment
    /// list returns the root.
    /// </summary>
    private DirectoryObject TraverseToDirectory(string[] segments)
    {
        IObject current = _root;
        foreach (var seg in segments)
        {
            if (current is not DirectoryObject dir)
                throw new InvalidOperationException($"'{seg}' is not a directory.");

            if (!dir.TryGet(seg, out var child))
                throw new KeyNotFoundException($"Directory '{seg}' not found.");

            current = child;
        }

        if (current is not DirectoryObject targetDir)
            throw new InvalidOperationException("Target path is not a directory.");

        return targetDir;
    }

    /// <summary>
    /// Unlike TraverseToDirectory, the final object may be a file or a directory; only the objects
    /// passed through on the way must be directories.
    /// </summary>
    private IObject GetObject(string path, PathParameters parameters)
    {
        var segments = VirtualPath.SplitSegments(path);
        IObject current = _root;

        foreach (var seg in segments)
        {
            if (current is not DirectoryObject dir)
                throw new KeyNotFoundException($"'{seg}' is not inside a directory.");

            if (!dir.TryGet(seg, out var child))
                throw new KeyNotFoundException($"Object '{seg}' not found.");

            current = child;
        }

        return current;
    }

    public async Task UploadFileAsync(string path, PathParameters parameters, Stream contentStream, string checksum, CancellationToken cancellationToken)
    {
        if (checksum != null)
            throw new NotSupportedException("Checksum verification is not supported in InMemoryFileSystemDriver.");

        // A missing or non-directory parent throws here before any content is read.
        var (parent, name) = ResolveParentDirectory(path);

        using var ms = new MemoryStream();
        await contentStream.CopyToAsync(ms);
        // Rewinds the buffer, since SetContentAsync copies from the current position and would
        // otherwise read nothing.
        ms.Position = 0;

        // A file already under that name gets the new content; otherwise a new file is added.
        if (parent.TryGet(name, out var existing) && existing is FileObject file)
            await file.SetContentAsync(ms, cancellationToken);
        else if (!parent.TryAdd(name, new FileObject(ms.ToArray(), Dalrazo.Box.MimeType.FromPath(name).ToString())))
            throw new InvalidOperationException("A directory already exists with that name.");
    }

    public async Task<ChunkedUploadResult> UploadFileChunkAsync(string path, PathParameters parameters, Stream content, ChunkedUploadInfo uploadInfo, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Chunked uploads are not supported in InMemoryFileSystemDriver.");
    }

    public async Task<Stream> DownloadFileAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        // Any directory, including the root for an empty path, is rejected here.
        if (GetObject(path, parameters) is not IFile file)
            throw new InvalidOperationException("The specified path does not point to a file.");

        var ms = new MemoryStream();
        var contentStream = await file.GetContentAsync(cancellationToken);
        await contentStream.CopyToAsync(ms);

        // Returns a read-only stream over a fresh array copied from the file, so the caller never
        // holds the stored buffer.
        return new MemoryStream(ms.ToArray(), false);
    }

    public async Task CreateDirectoryAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        var (parent, name) = ResolveParentDirectory(path);
        // Checked first for a clear message; TryAdd still fails if another caller takes the name
        // in between.
        if (parent.Contains(name))
            throw new InvalidOperationException("Directory or file already exists with that name.");

        var newDir = new DirectoryObject();
        if (!parent.TryAdd(name, newDir))
            throw new InvalidOperationException("Could not create directory.");

        await Task.CompletedTask;
    }

    public async Task DeleteObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        var (parent, name) = ResolveParentDirectory(path);
        // Removing a directory drops its whole subtree, since children exist only inside their
        // directory.
        if (!parent.TryRemove(name, out _))
            throw new KeyNotFoundException("Object not found to delete.");

        await Task.CompletedTask;
    }

    public Task<IObject> GetObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        return Task.FromResult(GetObject(path, parameters));
    }

    public async Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(string path, int offset, int limit, PathParameters parameters, CancellationToken cancellationToken)
    {
        var dir = GetObject(path, parameters) as DirectoryObject;
        if (dir == null)
            throw new InvalidOperationException("Path is not a directory.");

        // The limit is passed on unchanged, and GetChildrenAsync treats it as an end position
        // rather than a count.
        return await dir.GetChildrenAsync(offset, limit, cancellationToken);
    }

    public async Task RenameObjectAsync(string path, string newName, PathParameters parameters, CancellationToken cancellationToken)
    {
        var (parent, oldName) = ResolveParentDirectory(path);
        // The name is checked up front, so a clash reports this message instead of the generic
        // failure from Rename.
        if (parent.Contains(newName))
            throw new InvalidOperationException("An object with the new name already exists.");

        // Also fails when oldName is absent from the parent.
        if (!parent.Rename(oldName, newName))
            throw new InvalidOperationException("Rename operation failed.");

        await Task.CompletedTask;
    }

    public async Task MoveObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath, PathParameters destParameters, CancellationToken cancellationToken)
    {
        var (sourceParent, sourceName) = ResolveParentDirectory(sourcePath);
        // Both parents must exist before anything changes, so a bad destination leaves the source
        // in place.
        var (destParent, destName) = ResolveParentDirectory(destPath);

        if (!sourceParent.TryGet(sourceName, out var sourceObj))
            throw new KeyNotFoundException("Source object not found.");
        if (destParent.Contains(destName))
            throw new InvalidOperationException("Destination already contains an object with that name.");
        // A folder moved into its own subtree would hang below itself and be lost.
        if (VirtualPath.Normalize(destPath).StartsWith(VirtualPath.Normalize(sourcePath) + "/"))
            throw new InvalidOperationException("Cannot move a directory into itself.");

        // The object leaves the source before it joins the destination, so for a moment it is in
        // neither.
        if (!sourceParent.TryRemove(sourceName, out _))
            throw new InvalidOperationException("Failed to remove source object.");
        if (!destParent.TryAdd(destName, sourceObj))
        {
            // Rollback
            sourceParent.TryAdd(sourceName, sourceObj);
            throw new InvalidOperationException("Failed to add object to destination.");
        }

        await Task.CompletedTask;
    }

    public async Task CopyObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath, PathParameters destParameters, CancellationToken cancellationToken)
    {
        var sourceObj = GetObject(sourcePath, sourceParameters);
        var (destParent, destName) = ResolveParentDirectory(destPath);

        if (destParent.Contains(destName))
            throw new InvalidOperationException("Destination already contains an object with that name.");

        // The clone is finished before it is attached, so copying a directory into its own subtree
        // does not walk into the new copy.
        IObject copiedObj = await CopyObjectRecursiveAsync(sourceObj, destParameters, cancellationToken);

        if (!destParent.TryAdd(destName, copiedObj))
            throw new InvalidOperationException("Failed to add copied object.");

        await Task.CompletedTask;
    }

    /// <summary>
    /// Files get new byte arrays with the same MIME type, and directories are rebuilt child by
    /// child. Any other IObject type throws.
    /// </summary>
    private async Task<IObject> CopyObjectRecursiveAsync(IObject obj, PathParameters parameters, CancellationToken cancellationToken)
    {
        switch (obj)
        {
            case FileObject file:
            {
                var stream = await file.GetContentAsync(cancellationToken);
                var ms = new MemoryStream();

                await stream.CopyToAsync(ms, cancellationToken);
                return new FileObject(ms.ToArray(), mimeType: file.MimeType);
            }
            case DirectoryObject dir:
            {
                var newDirectory = new DirectoryObject();
                // With offset 0 and limit int.MaxValue, the page size is int.MaxValue, so all
                // children are taken in one page.
                var list = await dir.GetChildrenAsync(0, int.MaxValue, cancellationToken);
                foreach (var (name, child) in list.Items)
                {
                    // A name clash cannot happen here because the names come from one source
                    // directory, so the TryAdd result is not checked.
                    newDirectory.TryAdd(name, await CopyObjectRecursiveAsync(child, parameters, cancellationToken));
                }
                return newDirectory;
            }
            default:
                throw new NotSupportedException("Unknown object type.");
        }
    }

    private class FileObject : IFile
    {
        /// <summary>
        /// Replaced as a whole on each write and never modified in place, so a stream opened
        /// earlier keeps reading the old bytes.
        /// </summary>
        private byte[] _content;
        private readonly string? _mimeType;
        
        public bool IsDirectory => false;
        public string? MimeType => _mimeType;

        public FileObject(byte[] content, string? mimeType)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _mimeType = mimeType;
        }

        /// <summary>
        /// Reads the stream from its current position to the end and swaps in the new array only
        /// after the copy completes.
        /// </summary>
        public async Task SetContentAsync(Stream contentStream, CancellationToken cancellationToken)
        {
            using var ms = new MemoryStream();
            await contentStream.CopyToAsync(ms, cancellationToken);
            _content = ms.ToArray();
        }

        /// <summary>
        /// Wraps the stored array without copying it, as a non-writable stream.
        /// </summary>
        public Task<Stream> GetContentAsync(CancellationToken cancellationToken)
            => Task.FromResult<Stream>(new MemoryStream(_content, false));

        public Task<long> GetSizeAsync(CancellationToken cancellationToken)
            => Task.FromResult<long>(_content.Length);
    }

    private class DirectoryObject : IDirectory
    {
        /// <summary>
        /// Keys are entry names compared with the default string comparer, so names differing only
        /// in case are separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, IObject> _children = new();
        public bool IsDirectory => true;
        public string? MimeType => null;
        
        public Task<Page<(string Name, IObject Object)>> GetChildrenAsync(int offset, int limit, CancellationToken cancellationToken)
        {
            // The limit acts as an exclusive end position: offset 10 and limit 25 give a page of
            // 15 items, positions 10 to 24. If the limit is below the offset, Take gets a negative
            // count and the page is empty.
            var size = limit - offset;
            
            // Positions follow the dictionary's enumeration order, which ConcurrentDictionary does
            // not define, so a page boundary can shift when entries change.
            var remainingItems = _children.Skip(offset);
            var remainingCount = remainingItems.Count();
            // Counting the whole tail means each page walks every remaining child. With 40
            // children, offset 10 and limit 25, 30 remain, so HasMore is true and TotalItems is
            // 40.
            var hasNext = remainingCount > size;
            
            return Task.FromResult(new Page<(string, IObject)>(
                Items: remainingItems.Take(size).Select(i => (i.Key, i.Value)).ToArray(),
                Offset: offset,
                Limit: limit,
                HasMore: hasNext,
                TotalItems: offset + remainingCount
            ));
        }

        public bool TryAdd(string name, IObject obj) => _children.TryAdd(name, obj);

        public bool TryRemove(string name, out IObject obj) => _children.TryRemove(name, out obj);

        public bool Contains(string name) => _children.ContainsKey(name);

        public bool TryGet(string name, out IObject obj) => _children.TryGetValue(name, out obj);

        /// <summary>
        /// The entry is absent under both names between the remove and the add. If newName is
        /// taken, it goes back under oldName and false is returned.
        /// </summary>
        public bool Rename(string oldName, string newName)
        {
            if (!_children.TryRemove(oldName, out var obj))
                return false;
            if (!_children.TryAdd(newName, obj))
            {
                // Rollback
                _children.TryAdd(oldName, obj);
                return false;
            }
            return true;
        }
    }
} 
