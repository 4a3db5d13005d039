using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// Description of a service for performing direct file operations on the local file system.
/// </summary>
/// <remarks>
/// The use of this service is primarily intended to support development workflows and ensure compatibility with future implementations of the LocalDriver that may not interact with a traditional local file system.
/// Using this service directly is NOT RECOMMENDED for production scenarios where virtual file system abstraction or cross-storage operations are required.
/// </remarks>
public interface ILocalFileSystemService
{
    #region System.IO.File

    /// <summary>
    /// Determines whether the specified file exists.
    /// See <see cref="System.IO.File.Exists"/>.
    /// </summary>
    /// <param name="path">The file to check.</param>
    /// <returns><see langword="true"/> if the caller has the required permissions and <paramref name="path"/> contains the name of an existing file; otherwise, <see langword="false"/>. This method also returns <see langword="false"/> if <paramref name="path"/> is <see langword="null"/>, an invalid path, or a zero-length string. If the caller does not have sufficient permissions to read the specified file, no exception is thrown and the method returns <see langword="false"/> regardless of the existence of <paramref name="path"/>.</returns>
    bool FileExists(string path);


    /// <summary>
    /// Checks whether a directory exists at the specified path.
    /// See <see cref="System.IO.Directory.Exists"/>.
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns><see langword="true"/> if <paramref name="path"/> refers to an existing directory; <see langword="false"/> if it does not exist.</returns>
    bool DirectoryExists(string path);


    /// <summary>
    /// Creates a new directory at the specified path.
    /// The directory is made recursively and the user's default ACLs are applied.
    /// See <see cref="System.IO.Directory.CreateDirectory"/>.
    /// </summary>
    /// <param name="path">The path where the directory should be created.</param>
    void CreateDirectory(string path);


    /// <summary>
    /// Asynchronously creates a new file, writes the specified contents to it, then closes the file.
    /// If the target file already exists, it is overwritten.
    /// See <see cref="System.IO.File.WriteAllTextAsync(string, string, CancellationToken)"/>.
    /// </summary>
    /// <param name="path">The file to write to.</param>
    /// <param name="contents">The string to write to the file.</param>
    /// <param name="cancellationToken">The cancellation token to use.</param>
    Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken);


    /// <summary>
    /// Opens a <see cref="FileStream"/> on the specified path with the specified mode, access and sharing.
    /// See <see cref="System.IO.File.Open"/>.
    /// </summary>
    /// <param name="path">The file to open.</param>
    /// <param name="mode">A <see cref="System.IO.FileMode"/> value that specifies whether a file is created if one does not exist, and determines whether the contents of existing files are retained or overwritten.</param>
    /// <param name="access">A <see cref="System.IO.FileAccess"/> value that specifies the operations that can be performed on the file.</param>
    /// <param name="share">A <see cref="System.IO.FileShare"/> value specifying the type of access other threads have to the file.</param>
    /// <returns>A <see cref="System.IO.FileStream"/> on the specified path, having the specified mode, access and sharing.</returns>
    Stream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share = FileShare.None);


    /// <summary>
    /// Deletes the specified file.
    /// If there are open handles created by the delete operation, the file is not deleted until the last handle is closed.
    /// See <see cref="System.IO.File.Delete"/>.
    /// </summary>
    /// <param name="path">The name of the file to be deleted.</param>
    void DeleteFile(string path);


    /// <summary>
    /// Deletes an empty directory, optionally deleting its contents recursively.
    /// See <see cref="System.IO.Directory.Delete(string, bool)"/>.
    /// </summary>
    /// <param name="path">The path of the directory to be deleted.</param>
    /// <param name="recursive">True to remove directories, subdirectories, and files; otherwise, false.</param>
    void DeleteDirectory(string path, bool recursive);


    /// <summary>
    /// Moves a specified file to a specified location.
    /// See <see cref="System.IO.File.Move(string, string, bool)"/>.
    /// </summary>
    /// <param name="source">The name of the file to move. Can include a relative or absolute path.</param>
    /// <param name="dest">The new path and name for the file.</param>
    void MoveFile(string source, string dest);


    /// <summary>
    /// Moves a file or a directory to a new location.
    /// See <see cref="System.IO.Directory.Move"/>.
    /// </summary>
    /// <param name="source">The path of the file or directory to be moved. This can be a relative or absolute path.</param>
    /// <param name="dest">The path to the new location for <paramref name="source"/>. If <paramref name="source"/> specifies a file, then <paramref name="dest"/> must also specify a file name. If <paramref name="source"/> specifies a directory, then <paramref name="dest"/> specifies the new name of the directory.</param>
    void MoveDirectory(string source, string dest);


    /// <summary>
    /// Copies an existing file to a new file.<br/>
    /// Overwriting a file of the same name is allowed.
    /// See <see cref="System.IO.File.Copy(string, string, bool)"/>.
    /// </summary>
    /// <param name="source">The file to copy.</param>
    /// <param name="dest">The name of the destination file. This cannot be a directory.</param>
    /// <param name="overwrite"><see langword="true" /> if the destination file can be overwritten; otherwise, <see langword="false"/>.</param>
    void CopyFile(string source, string dest, bool overwrite);
    #endregion


    #region System.IO.Directory
    /// <summary>
    /// Returns a lazily-evaluated enumerable of the full names (including paths) of the files in the specified directory.
    /// See <see cref="System.IO.Directory.EnumerateFiles(string, string)" />.
    /// </summary>
    /// <param name="path">The path to the directory to search.</param>
    /// <param name="searchPattern">The search string to match against the names of files in the path.</param>
    /// <returns>An <see cref="IEnumerable{T}"/> of the files in the directory specified by <paramref name="path"/> and that match the specified search pattern.</returns>
    IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*");

    /// <summary>
    /// Returns a lazily-evaluated enumerable of the full names (including paths) of the subdirectories in the specified directory.
    /// See <see cref="System.IO.Directory.EnumerateDirectories(string, string)" />.
    /// </summary>
    /// <param name="path">The path to the directory to search.</param>
    /// <param name="searchPattern">The search string to match against the names of directories in the path.</param>
    /// <returns>An <see cref="IEnumerable{T}"/> of the directories in the directory specified by <paramref name="path"/> and that match the specified search pattern.</returns>
    IEnumerable<string> EnumerateDirectories(string path, string searchPattern = "*");

    /// <summary>
    /// Returns the names of the files (including their paths) that match the specified
    /// search pattern in the specified directory.
    /// See <see cref="System.IO.Directory.GetFiles(string,string)"/>.
    /// </summary>
    /// <param name="path">The path to the directory to search.</param>
    /// <param name="searchPattern">The search string to match against the names of files in the path.</param>
    /// <returns>
    /// An array of the full names (including paths) of the files in the specified directory that match the
    /// specified search pattern, or an empty array if no files are found.
    /// </returns>
    string[] GetFiles(string path, string searchPattern = "*");

    /// <summary>
    /// Returns the names of subdirectories (including their paths) that match the
    /// specified search pattern in the specified directory.
    /// See <see cref="System.IO.Directory.GetDirectories(string,string)"/>.
    /// </summary>
    /// <param name="path">The path to the directory to search.</param>
    /// <param name="searchPattern">The search string to match against the names of directories in the path.</param>
    /// <returns>
    /// An array of the full names (including paths) of the subdirectories that match the
    /// specified criteria, or an empty array if no directories are found.
    /// </returns>
    string[] GetDirectories(string path, string searchPattern = "*");
    #endregion


    #region System.IO.FileInfo|DirectoryInfo
    /// <summary>
    /// Returns a FileInfo for the path, in the manner of new FileInfo(path), so the path is
    /// resolved against the local file system rather than the virtual one. Constructing a FileInfo
    /// does not throw when the file is missing. Callers must check Exists before reading Length or
    /// timestamps, because those throw or return defaults for a missing file. Its properties are
    /// read once when first accessed and then cached, so they do not follow later changes unless
    /// Refresh is called.
    /// </summary>
    FileInfo GetFileInfo(string path);
    /// <summary>
    /// Returns a DirectoryInfo for the path, in the manner of new DirectoryInfo(path), with the
    /// same rules as GetFileInfo. Construction succeeds for a missing directory, so check Exists
    /// first. Enumerating a missing directory throws DirectoryNotFoundException. Property values
    /// are cached after first access until Refresh is called.
    /// </summary>
    DirectoryInfo GetDirectoryInfo(string path);
    #endregion
}
