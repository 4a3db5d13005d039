/*
 * Passes each call straight to the matching System.IO File or Directory static method, or
 * constructs a FileStream, FileInfo or DirectoryInfo, with no checks or state of its own.
 * LocalFileSystemDriver reaches the disk only through the ILocalFileSystemService interface this
 * class implements, so another implementation can stand in for it.
 */
namespace Dalrazo.Box.Drivers;

public class LocalFileSystemService : ILocalFileSystemService
{
    public void CopyFile(string source, string dest, bool overwrite)
    {
        File.Copy(source, dest, overwrite);
    }

    public void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    public void DeleteDirectory(string path, bool recursive)
    {
        Directory.Delete(path, recursive);
    }

    public void DeleteFile(string path)
    {
        File.Delete(path);
    }

    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    /// <summary>
    /// Returns full paths lazily, so errors during the walk surface while the caller enumerates;
    /// GetDirectories and GetFiles collect everything at once.
    /// </summary>
    public IEnumerable<string> EnumerateDirectories(string path, string searchPattern = "*")
    {
        return Directory.EnumerateDirectories(path, searchPattern);
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*")
    {
        return Directory.EnumerateFiles(path, searchPattern);
    }

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public string[] GetDirectories(string path, string searchPattern = "*")
    {
        return Directory.GetDirectories(path, searchPattern);
    }

    public DirectoryInfo GetDirectoryInfo(string path)
    {
        return new DirectoryInfo(path);
    }

    public FileInfo GetFileInfo(string path)
    {
        return new FileInfo(path);
    }

    public string[] GetFiles(string path, string searchPattern = "*")
    {
        return Directory.GetFiles(path, searchPattern);
    }

    public void MoveDirectory(string source, string dest)
    {
        Directory.Move(source, dest);
    }

    /// <summary>
    /// Without an overwrite flag, File.Move throws when dest exists, so the driver deletes an older
    /// chunk before moving a new one into place.
    /// </summary>
    public void MoveFile(string source, string dest)
    {
        File.Move(source, dest);
    }

    /// <summary>
    /// share defaults to FileShare.None, so callers that omit it, such as the driver's join marker,
    /// open the file exclusively.
    /// </summary>
    public Stream OpenFileStream(string path, FileMode mode, FileAccess access,
        FileShare share = FileShare.None)
    {
        return new FileStream(path, mode, access, share);
    }

    public Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken)
    {
        return File.WriteAllTextAsync(path, contents, cancellationToken);
    }
}
