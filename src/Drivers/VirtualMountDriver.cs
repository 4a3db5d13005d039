/*
 * Presents a read-only virtual directory tree built from mount-point path patterns. A
 * DirectoryObject at some base path lists as children the next segment of each matching pattern:
 * fixed names as written, and bracketed parameter segments expanded into the values its
 * discoverers return. The driver resolves a path by walking this tree from its root one segment at
 * a time, fetching every child at each step, and pages listings in memory. Downloads require the
 * resolved object to be a file, and the upload, create, delete, rename, move and copy methods all
 * throw NotSupportedException.
 */
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers.Metadata;
using System.Text.RegularExpressions;

namespace Dalrazo.Box.Drivers
{
    internal partial class VirtualMountDriver : IDriver
    {
        private readonly IDirectory _root;

        /// <summary>
        /// Copied from the root at construction and used to build every metadata service this
        /// driver returns.
        /// </summary>
        private readonly string _basePath;

        public IMetadataService GetMetadataService(PathParameters parameters)
        {
            return new VirtualMountMetadataService(_basePath);
        }

        /// <summary>
        /// The same shared instance is returned on every call.
        /// </summary>
        public IAccessControlService GetAccessControlService() => VirtualMountAccessControlService.Instance;

        public IReadOnlyCollection<string> SupportedPathParameters => [];

        /// <summary>
        /// Takes the concrete DirectoryObject so its BasePath can be read, then keeps it as
        /// IDirectory.
        /// </summary>
        public VirtualMountDriver(DirectoryObject root)
        {
            _root = root;
            _basePath = root.BasePath;
        }

        public Task UploadFileAsync(string path, PathParameters parameters, Stream content,
         string checksum, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Cannot upload to virtual mount.");
        }

        public Task<ChunkedUploadResult> UploadFileChunkAsync(string path, PathParameters parameters, Stream content,
            ChunkedUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Cannot upload to virtual mount.");
        }
        
        public async Task<Stream> DownloadFileAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
        {
            // Resolution goes through GetObjectAsync, so the same segment walk applies; anything
            // that is not an IFile throws InvalidOperationException.
            var obj = await GetObjectAsync(path, parameters, cancellationToken);
            if (obj is not IFile file)
                throw new InvalidOperationException("File not found or path is not a file: " + path);

            return await file.GetContentAsync(cancellationToken);
        }

        public Task CreateDirectoryAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Cannot create directory in virtual mount.");
        }

        public Task DeleteObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Cannot delete in virtual mount.");
        }

        public async Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(string path, int offset, int limit, PathParameters parameters, CancellationToken cancellationToken)
        {
            var obj = await GetObjectAsync(path, parameters, cancellationToken);
            if (obj is not IDirectory directory)
                throw new InvalidOperationException("Path is not a directory: " + path);

            // limit is read as an end index: offset 10 and limit 30 give a page of at most 20
            // items.
            int size = limit - offset;

            // Every child is fetched, with int.MaxValue as the end index, and paged here.
            var skipped = (await directory.GetChildrenAsync(0, int.MaxValue, cancellationToken)).Items.Skip(offset);
            var count = skipped.Count();

            // There is a next page when more items remain than fit, e.g. 10 children, offset 0,
            // limit 10 gives size 10, count 10 and no next page.
            var hasNextPage = count > size;
            // The total is offset plus the items left, so it equals the child count only when
            // offset is within range; an offset past the end reports the offset itself.
            return new Page<(string Name, IObject)>(
                skipped.Take(size).ToArray(),
                offset,
                limit,
                hasNextPage,
                offset + count);
        }

        public Task RenameObjectAsync(string path, string newName, PathParameters parameters, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Cannot rename in virtual mount.");
        }

        public Task MoveObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath, PathParameters destParameters, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Cannot move in virtual mount.");
        }

        public Task CopyObjectAsync(string sourcePath, PathParameters sourceParameters, string destPath, PathParameters destParameters, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Cannot copy in virtual mount.");
        }

        public async Task<IObject> GetObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken)
        {
            // Root itself
            if (path == "/" || string.IsNullOrEmpty(path))
            {
                return _root;
            }

            // Split the requested path into segments
            var segments = VirtualPath.SplitSegments(path);

            var currentDir = _root;
            foreach(var segment in segments)
            {
                // Look for a child that matches the next segment
                var (_, child) = (await currentDir.GetChildrenAsync(0, int.MaxValue, cancellationToken)).Items.FirstOrDefault(c => c.Name == segment);

                // A missing segment gives a default tuple with a null child, which fails this test
                // just as a non-directory does, so both throw "Path not found".
                if (child is not IDirectory directory)
                    throw new InvalidOperationException("Path not found: " + path);

                currentDir = directory;
            }

            // E.g. "/stuff/42" returns the child named "42" inside "stuff", if the discoverers
            // listed that value.
            return currentDir;
        }

        #region Nested classes (IDirectory and IObject proxies)

        internal partial class DirectoryObject : IDirectory
        {
            /// <summary>
            /// Virtual location of this directory; patterns are matched against it to find the next
            /// segment.
            /// </summary>
            private readonly string _basePath;
            /// <summary>
            /// Shared with each child created below, so every level matches all patterns again one
            /// segment deeper.
            /// </summary>
            private readonly IEnumerable<IMountPoint> _mountPoints;

            public bool IsDirectory => true;
            public string MimeType => null;
            public string BasePath => _basePath;
            public DirectoryObject(string basePath, IEnumerable<IMountPoint> mountPoints)
            {
                _basePath = basePath;
                _mountPoints = mountPoints;
            }

            //Check if a path segment is a parameter segment (e.g.: [userId])
            internal static bool IsParameterSegment(string segment, out string parameterName)
            {
                // "[userId]" matches and yields "userId"; "docs", "[user-id]" and "x[userId]" do
                // not, and yield an empty name.
                var match = ParameterSegmentRegex().Match(segment);
                if (match.Success)
                {
                    parameterName = match.Groups[1].Value;
                    return true;
                }
                parameterName = string.Empty;
                return false;
            }

            public async Task<Page<(string Name, IObject Object)>> GetChildrenAsync(int offset, int limit, CancellationToken cancellationToken)
            {
                var children = new List<(string Name, IObject Value)>();
                // Names are compared ordinally, as the lookups of a path are, so "Docs" and "docs"
                // are two folders; the first one seen of a name wins.
                var seen = new HashSet<string>(StringComparer.Ordinal);

                foreach (var mountPoint in _mountPoints)
                {
                    // Does the current path exist under one of the mount definitions?
                    if (mountPoint.PathPattern.TryMatchParent(_basePath, out _, out _, out var rest))
                    {
                        // rest = "/documents/report.txt" | "/stuff/[userId]/file.txt"
                        var firstSegment = VirtualPath.FirstSegment(rest); // "documents" | "stuff"
                        // An empty first segment means the pattern ends at this directory, so that
                        // mount point adds no child.
                        if (!string.IsNullOrEmpty(firstSegment))
                        {
                            // Parameter place‑holder? (e.g. "[userId]")
                            if (IsParameterSegment(firstSegment, out var paramName))
                            {
                                // Use every discoverer that handles this name
                                foreach (var (_, discoverer) in mountPoint.ParameterDiscoverers)
                                {
                                    // Each discoverer gives all of its values, and offset and
                                    // limit are applied once, to the merged list below.
                                    // PathParameters.Empty is passed, so earlier parameter values
                                    // in the path are not supplied.
                                    var discovered = (await discoverer.DiscoverValuesAsync(paramName, _basePath, PathParameters.Empty, 0, int.MaxValue, cancellationToken)).Items;
                                    foreach (var value in discovered)
                                    {
                                        // seen covers fixed names and discovered values together,
                                        // so a value equal to a fixed folder name from another
                                        // mount point adds nothing.
                                        if (seen.Add(value))
                                        {
                                            // The child shares the mount points, so listing it
                                            // matches the patterns again one segment deeper.
                                            var dirObj = new DirectoryObject(VirtualPath.Combine(_basePath, "/" + value), _mountPoints);
                                            children.Add((value, dirObj));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // “documents” – a fixed sub‑folder
                                if (seen.Add(firstSegment))
                                {
                                    var dirObj = new DirectoryObject(VirtualPath.Combine(_basePath, "/" + firstSegment), _mountPoints);
                                    children.Add((firstSegment, dirObj));
                                }
                            }
                        }
                    }
                }

                // Paging reads limit as an end index: 5 children with offset 2 and limit 4 give
                // size 2, count 3, a next page, two items and a total of 5.
                int size = limit - offset;

                var skipped = children.Skip(offset);
                var count = skipped.Count();

                var hasNextPage = count > size;
                return new Page<(string Name, IObject Value)>(
                    skipped.Take(size).ToArray(),
                    offset,
                    limit,
                    hasNextPage,
                    offset + count);
            }

            /// <summary>
            /// \w+ allows letters, digits and underscores, and the anchors require the whole
            /// segment to be one bracketed name.
            /// </summary>
            [GeneratedRegex("^\\[(\\w+)\\]$")]
            private static partial Regex ParameterSegmentRegex();
        }

        #endregion
    }
}
