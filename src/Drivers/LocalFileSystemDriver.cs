/*
 * Stores and serves files under a local directory whose absolute path may contain [name]
 * placeholders, each filled from the request's PathParameters. Most operations bind that template
 * with BindPathTemplate and join the caller's relative path with ResolvePath. EnsureWithinRoot
 * then checks that the result stays inside the bound root before any disk access through the
 * injected ILocalFileSystemService. Chunked uploads collect chunks in a per-upload folder under
 * the system temp directory and, once all have arrived, stream them through UploadFileAsync as one
 * file. FileObject and DirectoryObject keep a resolved path and read from disk only when asked.
 */
using System.Text.RegularExpressions;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers.Metadata;
using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.Drivers;

public partial class LocalFileSystemDriver : IDriver
{
    /// <summary>
    /// Folder name under the system temp path that holds one subfolder per chunked upload; every
    /// driver instance shares it, whatever its root.
    /// </summary>
    private const string BaseTempDir = "uploads";
    /// <summary>
    /// Root template, e.g. "/srv/[tenant]/files"; it is not used as a path directly but bound on
    /// each call by BindPathTemplate.
    /// </summary>
    private readonly string _rootPath;

    /// <summary>
    /// Returns the unbound template, placeholders included.
    /// </summary>
    public string RootPath => _rootPath;

    /// <summary>
    /// Rooted at the bound root: ResolvePath("/") trims the slash and so combines nothing onto the
    /// bound template. A missing parameter throws from BindPathTemplate, and no root check is made
    /// here.
    /// </summary>
    public IMetadataService? GetMetadataService(PathParameters parameters)
    {
        return new LocalFileSystemMetadataService(ResolvePath("/", parameters));
    }

    /// <summary>
    /// Always null: this driver brings no access control of its own.
    /// </summary>
    public IAccessControlService? GetAccessControlService()
    {
        return null;
    }

    /// <summary>
    /// Placeholder names found in the root template, so callers know which PathParameters keys each
    /// call needs.
    /// </summary>
    public IReadOnlyCollection<string> SupportedPathParameters => _supportedPathParameters;

    private readonly string[] _supportedPathParameters;

    /// <summary>
    /// Matches a placeholder such as "[tenant]" whose name is made of word characters; group 1
    /// holds the name without brackets.
    /// </summary>
    [GeneratedRegex(@"\[(\w+)\]", RegexOptions.Compiled)]
    private static partial Regex CompiledParamRegex();

    private static readonly Regex ParamRegex = CompiledParamRegex();

    private readonly ILocalFileSystemService _localFileSystemService;

    /// <summary>
    /// The template itself must be absolute, placeholders included: "/srv/[tenant]" passes,
    /// "data/[tenant]" throws. The placeholder names are extracted once here and stay fixed for the
    /// life of the instance.
    /// </summary>
    public LocalFileSystemDriver(string rootPath, ILocalFileSystemService localFileSystemService)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("Root path cannot be null or empty");

        if (!Path.IsPathFullyQualified(rootPath))
            throw new ArgumentException("Root path must be an absolute path.");

        _rootPath = rootPath;
        _supportedPathParameters = ExtractPathParameters(RootPath);
        _localFileSystemService = localFileSystemService;


        // Names are deduplicated case-insensitively, keeping the first spelling, so "/a/[Id]/[id]"
        // yields just "Id"; BindPathTemplate still replaces both occurrences, looking each up
        // under its own spelling.
        string[] ExtractPathParameters(string template)
        {
            return ParamRegex.Matches(template).Cast<Match>()
                .Select(m => m.Groups[1].Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// Leading slashes are trimmed because Path.Combine drops its first argument when the second is
    /// rooted, so "/a.txt" would otherwise resolve to the file-system root instead of the bound
    /// root. GetFullPath then folds "." and ".." segments: root "/srv/x" with "sub/../a.txt" gives
    /// "/srv/x/a.txt".
    /// </summary>
    private string ResolvePath(string relativePath, PathParameters parameters)
    {
        return Path.GetFullPath(Path.Combine(BindPathTemplate(parameters), relativePath.TrimStart('/')));
    }

    /// <summary>
    /// Accepts the bound root itself or anything below it. Trailing separators are trimmed from the
    /// root and one is added back for the prefix test, so with root "/srv/x" the path "/srv/x/a"
    /// passes while "/srv/xy/a" fails, although it begins with the same characters.
    /// </summary>
    private void EnsureWithinRoot(string fullPath, PathParameters parameters)
    {
        var boundRoot = Path.GetFullPath(BindPathTemplate(parameters))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Normalised again because callers such as RenameObjectAsync pass paths that have not been
        // through GetFullPath.
        fullPath = Path.GetFullPath(fullPath);
        // The comparison is ordinal, so a sibling whose name differs from the root only in case
        // is outside it.
        if (!fullPath.Equals(boundRoot, StringComparison.Ordinal) &&
            !fullPath.StartsWith(boundRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException($"Access outside of root path is not allowed. Path: {fullPath}");
    }

    /// <summary>
    /// Replaces each [name] in the template with its parameter value, e.g. "/srv/[tenant]" with
    /// tenant "acme" becomes "/srv/acme". A missing key throws rather than leaving the placeholder
    /// in the path.
    /// </summary>
    private string BindPathTemplate(PathParameters parameters)
    {
        return ParamRegex.Replace(RootPath, match =>
        {
            var key = match.Groups[1].Value;
            if (!parameters.TryGet(key, out var value))
                throw new InvalidOperationException($"Missing required path parameter '{key}'");
            return value;
        });
    }

    public async Task UploadFileAsync(string path, PathParameters parameters, Stream content, string? checksum,
        CancellationToken cancellationToken)
    {
        if (checksum != null)
        {
            throw new NotImplementedException("Checksum validation is not implemented.");
        }

        var fullPath = ResolvePath(path, parameters);
        EnsureWithinRoot(fullPath, parameters);

        // Missing parent folders are created first. An IOException here, such as when a file
        // stands where a folder is needed, becomes InvalidDirectoryException carrying the
        // IOException's inner exception.
        var dir = Path.GetDirectoryName(fullPath)!;
        try
        {
            _localFileSystemService.CreateDirectory(dir);
        }
        catch (IOException ex)
        {
            throw new InvalidDirectoryException("A component of the path is not a directory or network name not known.",
                ex.InnerException);
        }

        // FileMode.Create replaces any file already at the path, and FileShare.None keeps other
        // opens out until the copy ends and the stream is disposed.
        using var fs = _localFileSystemService.OpenFileStream(fullPath, FileMode.Create, FileAccess.Write,
            FileShare.None);
        await content.CopyToAsync(fs, cancellationToken);
        Console.WriteLine("Uploaded file to " + fullPath);
    }

    public async Task<ChunkedUploadResult> UploadFileChunkAsync(string path, PathParameters parameters, Stream content,
        ChunkedUploadInfo uploadInfo,
        CancellationToken cancellationToken)
    {
        // A request without an UploadId starts a new upload, and the returned id must come with
        // every later chunk so that all of them land in the same folder. path and parameters are
        // used only once the chunks are joined.
        var uploadId = uploadInfo.UploadId ?? Guid.NewGuid();
        var baseDir = Path.Combine(Path.GetTempPath(), BaseTempDir);
        var tempDir = Path.Combine(baseDir, uploadId.ToString());
        _localFileSystemService.CreateDirectory(tempDir);

        var metadataPath = Path.Combine(tempDir, ".last_updated");
        // Rewritten on each chunk with the UTC time in round-trip format, recording when the
        // upload last received data.
        await _localFileSystemService.WriteAllTextAsync(metadataPath, DateTime.UtcNow.ToString("o"),
            cancellationToken);

        // Eight-digit padding makes name order match index order: index 2 gives chunk_00000002,
        // which sorts before chunk_00000010.
        var tempPath = Path.Combine(tempDir, $"chunk_{uploadInfo.ChunkIndex:D8}");
        // The chunk is written under a name of its own and given its chunk name once whole, so
        // chunks that other requests are still writing are not counted below.
        var partPath = Path.Combine(tempDir, $"part_{Guid.NewGuid():N}");
        using (var stream = _localFileSystemService.OpenFileStream(partPath, FileMode.Create, FileAccess.Write,
                   FileShare.None))
        {
            await content.CopyToAsync(stream, cancellationToken);
        }
        // The older file is deleted first because the two-argument MoveFile in
        // LocalFileSystemService does not replace an existing target.
        if (_localFileSystemService.FileExists(tempPath))
            _localFileSystemService.DeleteFile(tempPath);
        _localFileSystemService.MoveFile(partPath, tempPath);

        // The "chunk_*" pattern leaves out the timestamp file. The upload counts as complete when
        // the number of stored chunks equals ChunkCount. Re-sending the same index overwrites its
        // file and does not add to the count. Of the requests that count every chunk, only the one
        // that creates the ".joining" file joins them.
        var chunkFiles = _localFileSystemService.GetFiles(tempDir, "chunk_*");
        var done = chunkFiles.Length == uploadInfo.ChunkCount && TryClaimJoin();
        if (done)
        {
            // Sorting by name, which the padding turns into index order, reassembles the file in
            // chunk order whatever order the chunks arrived in.
            Array.Sort(chunkFiles);

            var chunkStreams = new List<Stream>();
            try
            {
                foreach (var chunkFile in chunkFiles)
                {
                    chunkStreams.Add(_localFileSystemService.OpenFileStream(chunkFile, FileMode.Open, FileAccess.Read,
                        FileShare.Read));
                }

                // ConcatStream reads the chunk streams in list order as one stream, which
                // UploadFileAsync copies to the target; the combined stream is disposed after that
                // copy.
                using var combinedStream = new ConcatStream(chunkStreams);
                await UploadFileAsync(path, parameters, combinedStream, null, cancellationToken);
            }
            catch
            {
                // On any failure the chunk streams opened so far are disposed here, before the
                // finally deletes their files.
                foreach (var stream in chunkStreams)
                {
                    stream.Dispose();
                }

                throw;
            }
            finally
            {
                // The temp folder is removed whether the join succeeded or failed, so after a
                // failed join every chunk must be sent again.
                _localFileSystemService.DeleteDirectory(tempDir, recursive: true);
            }
        }

        // done is true only for the request that joined; the others get false, including any that
        // counted every chunk but lost the claim.
        return new ChunkedUploadResult(uploadId, done);

        // FileMode.CreateNew fails when the marker already exists, so at most one request can
        // create it.
        bool TryClaimJoin()
        {
            try
            {
                _localFileSystemService.OpenFileStream(Path.Combine(tempDir, ".joining"), FileMode.CreateNew,
                    FileAccess.Write).Dispose();
                return true;
            }
            catch (IOException)
            {
                // Another request joins the chunks, or has joined them and removed the folder.
                return false;
            }
        }
    }

    public Task<Stream> DownloadFileAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        var fullPath = ResolvePath(path, parameters);
        EnsureWithinRoot(fullPath, parameters);

        if (!_localFileSystemService.FileExists(fullPath))
            throw new NotFoundException("File not found.");

        // FileShare.None locks the file against other opens, further downloads included, until the
        // caller disposes the returned stream.
        var stream = _localFileSystemService.OpenFileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.None);
        return Task.FromResult<Stream>(stream);
    }

    public Task CreateDirectoryAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        var fullPath = ResolvePath(path, parameters);
        EnsureWithinRoot(fullPath, parameters);

        // An existing directory is a conflict, and missing parents are created along with the new
        // one. If a file already occupies the path, this check passes and CreateDirectory's
        // IOException becomes InvalidDirectoryException.
        if (_localFileSystemService.DirectoryExists(fullPath))
            throw new ConflictException("Directory already exists.");

        try
        {
            _localFileSystemService.CreateDirectory(fullPath);
        }
        catch (IOException ex)
        {
            throw new InvalidDirectoryException("A component of the path is not a directory or network name not known.",
                ex.InnerException);
        }

        return Task.CompletedTask;
    }

    public Task DeleteObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        var fullPath = ResolvePath(path, parameters);
        EnsureWithinRoot(fullPath, parameters);

        // Files are checked before directories, and a directory is removed with all its contents.
        if (_localFileSystemService.FileExists(fullPath))
            _localFileSystemService.DeleteFile(fullPath);
        else if (_localFileSystemService.DirectoryExists(fullPath))
            _localFileSystemService.DeleteDirectory(fullPath, true);
        else
            throw new NotFoundException("Object not found.");

        return Task.CompletedTask;
    }

    public Task<IObject> GetObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
    {
        var fullPath = ResolvePath(path, parameters);
        EnsureWithinRoot(fullPath, parameters);

        if (_localFileSystemService.FileExists(fullPath))
        {
            // The MIME type is derived from the path once, when the object is made; content and
            // size are read later by FileObject.
            var mimeType = Dalrazo.Box.MimeType.FromPath(fullPath).ToString();
            return Task.FromResult<IObject>(new FileObject(_localFileSystemService, fullPath, mimeType));
        }

        if (_localFileSystemService.DirectoryExists(fullPath))
        {
            return Task.FromResult<IObject>(new DirectoryObject(_localFileSystemService, fullPath));
        }

        throw new NotFoundException("Object not found.");
    }

    public Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(string path, int offset, int limit,
        PathParameters parameters, CancellationToken cancellationToken)
    {
        // limit acts as an end index here: offset 10 with limit 30 gives a page size of 20.
        var pageSize = limit - offset;
        var targetEntries = ListDirectory(path, parameters, cancellationToken)
            .Skip(offset);
        // Count walks every entry after the offset, and Take walks the listing again. With 25
        // entries past offset 10, the page holds 20, hasMore is true and the reported total is 35.
        var targetEntriesCount = targetEntries.Count();
        var hasMore = targetEntriesCount > pageSize;
        return Task.FromResult(new Page<(string Name, IObject Object)>(
            targetEntries.Take(pageSize).ToArray(), offset, limit, hasMore, offset + targetEntriesCount
        ));
    }

    private IEnumerable<(string Name, IObject Object)> ListDirectory(string path, PathParameters parameters,
        CancellationToken cancellationToken)
    {
        var templateRoot = BindPathTemplate(parameters);
        // A bound root that does not exist yet yields an empty listing instead of
        // NotFoundException, e.g. for a tenant that has stored nothing.
        if (!_localFileSystemService.DirectoryExists(templateRoot))
            return [];

        var fullPath = ResolvePath(path, parameters);
        EnsureWithinRoot(fullPath, parameters);

        IEnumerable<string> directories;
        IEnumerable<string> files;
        // Only the two enumerate calls sit inside the try; names, info objects and wrappers are
        // built lazily when the caller enumerates the result.
        try
        {
            directories = _localFileSystemService.EnumerateDirectories(fullPath);
            files = _localFileSystemService.EnumerateFiles(fullPath);
        }
        catch (DirectoryNotFoundException ex)
        {
            throw new NotFoundException("Directory not found.", ex);
        }

        // Directories come before files, each paired with its last path segment as its name.
        var entries = directories.Select(directoryPath =>
                (_localFileSystemService.GetDirectoryInfo(directoryPath).Name,
                    (IObject)new DirectoryObject(_localFileSystemService, directoryPath)))
            .Concat(files.Select(filePath =>
            {
                var fileName = _localFileSystemService.GetFileInfo(filePath).Name;
                var mimeType = Dalrazo.Box.MimeType.FromPath(filePath).ToString();
                return (fileName, (IObject)new FileObject(_localFileSystemService, filePath, mimeType));
            }));

        return entries;
    }

    public Task RenameObjectAsync(string path, string newName, PathParameters parameters,
        CancellationToken cancellationToken)
    {
        var fullPath = ResolvePath(path, parameters);
        EnsureWithinRoot(fullPath, parameters);

        // The new name is joined to the current parent folder and checked on its own, so a name
        // holding ".." that leaves the bound root is refused before anything moves.
        var newPath = Path.Combine(Path.GetDirectoryName(fullPath)!, newName);
        EnsureWithinRoot(newPath, parameters);

        // With LocalFileSystemService, both moves throw if something already exists at the new
        // path.
        if (_localFileSystemService.FileExists(fullPath))
            _localFileSystemService.MoveFile(fullPath, newPath);
        else if (_localFileSystemService.DirectoryExists(fullPath))
            _localFileSystemService.MoveDirectory(fullPath, newPath);
        else
            throw new NotFoundException("Object not found.");

        return Task.CompletedTask;
    }

    public Task MoveObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath,
        PathParameters destParameters, CancellationToken cancellationToken)
    {
        // Source and destination are bound with their own parameters, so an object can move
        // between two bindings of the same template, such as from one tenant's folder to
        // another's.
        var fullSourcePath = ResolvePath(sourcePath, sourceParameters);
        EnsureWithinRoot(fullSourcePath, sourceParameters);

        var fullDestPath = ResolvePath(destPath, destParameters);
        EnsureWithinRoot(fullDestPath, destParameters);

        // The destination's parent folder is created before moving, since the move itself does not
        // create it.
        var destDir = Path.GetDirectoryName(fullDestPath);
        if (_localFileSystemService.FileExists(fullSourcePath))
        {
            _localFileSystemService.CreateDirectory(destDir);
            _localFileSystemService.MoveFile(fullSourcePath, fullDestPath);
        }
        else if (_localFileSystemService.DirectoryExists(fullSourcePath))
        {
            _localFileSystemService.CreateDirectory(destDir);
            _localFileSystemService.MoveDirectory(fullSourcePath, fullDestPath);
        }
        else
        {
            throw new NotFoundException("Source object not found.");
        }

        return Task.CompletedTask;
    }

    public async Task CopyObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath,
        PathParameters destParameters, CancellationToken cancellationToken)
    {
        var fullSourcePath = ResolvePath(sourcePath, sourceParameters);
        EnsureWithinRoot(fullSourcePath, sourceParameters);

        var fullDestPath = ResolvePath(destPath, destParameters);
        EnsureWithinRoot(fullDestPath, destParameters);

        if (_localFileSystemService.FileExists(fullSourcePath))
        {
            // A file copy creates the parent folder and then overwrites any file at the
            // destination.
            var destDir = Path.GetDirectoryName(fullDestPath)!;
            _localFileSystemService.CreateDirectory(destDir);
            _localFileSystemService.CopyFile(fullSourcePath, fullDestPath, overwrite: true);
        }
        else if (_localFileSystemService.DirectoryExists(fullSourcePath))
        {
            // Directories are copied recursively into the destination, merging with whatever is
            // already there.
            await CopyDirectoryAsync(fullSourcePath, fullDestPath, destParameters, cancellationToken);
        }
        else
        {
            throw new NotFoundException("Source object not found.");
        }
    }

    /// <summary>
    /// Copies files first, then recurses depth-first into each subfolder. The destination folder is
    /// created only when the source has at least one entry, so an empty source folder at any depth
    /// produces nothing at the destination.
    /// </summary>
    private async Task CopyDirectoryAsync(string sourceDir, string destDir, PathParameters parameters,
        CancellationToken cancellationToken)
    {
        var files = _localFileSystemService.GetFiles(sourceDir);
        var directories = _localFileSystemService.GetDirectories(sourceDir);
        if ((files.Length + directories.Length) > 0)
            _localFileSystemService.CreateDirectory(destDir);

        foreach (var file in files)
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            _localFileSystemService.CopyFile(file, destFile, overwrite: true);
        }

        foreach (var subDir in directories)
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
            await CopyDirectoryAsync(subDir, destSubDir, parameters, cancellationToken);
        }
    }

    /// <summary>
    /// Reports the unbound template, placeholders included.
    /// </summary>
    public IReadOnlyDictionary<string, object> GetConfig() => new Dictionary<string, object>
    {
        ["root"] = RootPath
    };

    /// <summary>
    /// Keeps a path and a MIME type and goes to disk only when called, so the object can outlive
    /// the file it names.
    /// </summary>
    private class FileObject(ILocalFileSystemService localFileSystemService, string fullPath, string mimeType)
        : IFile
    {
        private readonly ILocalFileSystemService _localFileSystemService = localFileSystemService;
        private readonly string _fullPath = fullPath;
        private readonly string _mimeType = mimeType;

        public bool IsDirectory => false;
        public string MimeType => _mimeType;

        public async Task<Stream> GetContentAsync(CancellationToken cancellationToken)
        {
            // Throws NotFoundException if the file was removed after the object was made; the
            // stream is opened with FileShare.None, as in DownloadFileAsync.
            if (!_localFileSystemService.FileExists(_fullPath))
                throw new NotFoundException("File not found.");

            return _localFileSystemService.OpenFileStream(_fullPath, FileMode.Open, FileAccess.Read,
                FileShare.None);
        }

        public Task<long> GetSizeAsync(CancellationToken cancellationToken)
        {
            // Read fresh on each call, so a file that changed since the object was made reports
            // its current length.
            return Task.FromResult(_localFileSystemService.GetFileInfo(_fullPath).Length);
        }
    }

    /// <summary>
    /// Keeps only the full path given at creation and lists that folder when asked.
    /// </summary>
    private class DirectoryObject(ILocalFileSystemService localFileSystemService, string directoryPath) : IDirectory
    {
        private readonly ILocalFileSystemService _localFileSystemService = localFileSystemService;
        private readonly string _directoryPath = directoryPath;

        public bool IsDirectory => true;
        public string? MimeType => null;

        public Task<Page<(string Name, IObject Object)>> GetChildrenAsync(int offset, int limit,
            CancellationToken cancellationToken)
        {
            // Paging follows ListDirectoryAsync: the page size is limit minus offset, directories
            // come before files, and hasMore and the total come from counting every entry past the
            // offset.
            var pageSize = limit - offset;

            var objectsAtTarget = _localFileSystemService.EnumerateDirectories(_directoryPath)
                .Select(path => (Name: _localFileSystemService.GetDirectoryInfo(path).Name,
                    Object: (IObject)new DirectoryObject(_localFileSystemService, path)))
                .Concat(_localFileSystemService.EnumerateFiles(_directoryPath).Select(path =>
                {
                    var fileName = _localFileSystemService.GetFileInfo(path).Name;
                    var mimeType = Dalrazo.Box.MimeType.FromPath(path).ToString();
                    return (Name: fileName, Object: (IObject)new FileObject(_localFileSystemService, path, mimeType));
                }))
                .Skip(offset);

            var targetEntriesCount = objectsAtTarget.Count();
            var hasMore = targetEntriesCount > pageSize;

            return Task.FromResult(new Page<(string Name, IObject Object)>(objectsAtTarget.Take(pageSize).ToArray(),
                offset, limit, hasMore, offset + targetEntriesCount));
        }
    }
}
