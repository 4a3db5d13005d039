namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>
/// Provides metadata services for a local file system.
/// Returns the metadata of an object at a given path.
/// </summary>
public class LocalFileSystemMetadataService : IMetadataService
{
    private readonly string _rootPath;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalFileSystemMetadataService"/> class.
    /// </summary>
    /// <param name="rootPath">The absolute path to the root directory of the file system.</param>
    public LocalFileSystemMetadataService(string rootPath)
    {
        // Normalized once so the under-root check compares against a full path.
        _rootPath = Path.GetFullPath(rootPath);
    }

    /// <inheritdoc/>
    public async Task<IMetadata> GetObjectMetadataAsync(
        string path,
        CancellationToken cancellationToken)
    {
        return new LocalFileSystemMetadata(GetAbsolutePath(path));
    }

    private string GetAbsolutePath(string relativePath)
    {
        // Leading slashes are stripped so Path.Combine does not treat the input as rooted and
        // discard the root.
        var cleanRelativePath = relativePath
            .TrimStart('/')
            .Replace('/', Path.DirectorySeparatorChar);

        // GetFullPath resolves ".." segments before the root check; for example "a/../../x"
        // resolves to the root's parent.
        var fullPath = Path.GetFullPath(Path.Combine(_rootPath, cleanRelativePath));

        if (!IsUnderRoot(fullPath))
            throw new UnauthorizedAccessException("The path is outside of the root directory.");

        return fullPath;
    }

    private bool IsUnderRoot(string fullPath)
    {
        var relative = Path.GetRelativePath(_rootPath, fullPath);

        // A relative result of ".." or one starting "../" means the path climbs out of the root; a
        // rooted result means a different drive.
        return !Path.IsPathRooted(relative)
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
    }
}
