/*
 * Implements a driver that forwards file and directory operations to a remote HTTP service,
 * building each request under _baseUrl with the path, resolved against _root, sent as an escaped
 * query parameter. Failed status codes surface as HttpRequestException from
 * EnsureSuccessStatusCode. Objects read back are wrapped in FileObject and DirectoryObject
 * proxies, which keep the same HttpClient and base URL and send their own requests when asked.
 * Metadata comes from a nested read-only service that reads the metadata field of the object JSON,
 * and access control is the service given to the constructor.
 */
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers.Metadata;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Dalrazo.Box.Drivers
{
    public class RemoteFileSystemDriver : IDriver
    {
        private readonly HttpClient _http;          // Already configured (BaseAddress, headers, timeouts)
        private readonly string _baseUrl;           // e.g. "https://127.0.0.1:7083/v1.0"
        /// <summary>
        /// Prefixed to each incoming path through VirtualPath.Combine, so callers pass
        /// root-relative paths; proxies built in GetObjectAsync keep the already combined path.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Handed out unchanged by GetAccessControlService; no method of this driver checks
        /// permissions itself.
        /// </summary>
        private readonly IAccessControlService _service;

        public string BaseUrl => _baseUrl;
        public string Root => _root;

        public RemoteFileSystemDriver(HttpClient httpClient, string baseUrl, string root, IAccessControlService service)
        {
            _http = httpClient;
            _baseUrl = baseUrl.TrimEnd('/');
            _root = root;
            _service = service;
        }

        /// <summary>
        /// Uri.EscapeDataString also escapes slashes, so "/docs/a b.txt" becomes
        /// "%2Fdocs%2Fa%20b.txt" and the whole path stays inside one query value.
        /// </summary>
        private string EscapePath(string path)
        {
            // Remote service expects the path as a query parameter – we must encode it properly.
            return Uri.EscapeDataString(path);
        }

        // ---------- IDriver methods ----------
        public async Task UploadFileAsync(string path, PathParameters parameters, Stream content,
         string checksum, CancellationToken cancellationToken = default)
        {
            path = VirtualPath.Combine(_root, path);
            var url = $"{_baseUrl}/files?path={EscapePath(path)}";
            using var multipart = new MultipartFormDataContent();
            // The multipart field is named "file" and carries the last path segment as its file
            // name; the server reads the upload from that field.
            multipart.Add(new StreamContent(content), "file", VirtualPath.FileName(path));
            var response = await _http.PostAsync(url, multipart, cancellationToken);

            response.EnsureSuccessStatusCode();
        }

        public async Task<ChunkedUploadResult> UploadFileChunkAsync(string path, PathParameters parameters, Stream content,
          ChunkedUploadInfo uploadInfo, CancellationToken cancellationToken = default)
        {
            // The upload gets its id before the first chunk is sent, so the later chunks join it.
            uploadInfo = uploadInfo with { UploadId = uploadInfo.UploadId ?? Guid.NewGuid() };
            path = VirtualPath.Combine(_root, path);
            // The chunk description is appended as ToQueryString returns it, after the escaped
            // path.
            var url = $"{_baseUrl}/files/chunks?path={EscapePath(path)}&chunkInfo="+uploadInfo.ToQueryString();
            using var multipart = new MultipartFormDataContent();
            multipart.Add(new StreamContent(content), "file", VirtualPath.FileName(path));
            var response = await _http.PostAsync(url, multipart, cancellationToken);
            response.EnsureSuccessStatusCode();

            // The service answers with the number of chunks it now holds for this upload; e.g.
            // with ChunkCount 4, an answer of 4 marks completion, while 3 returns false and the
            // caller sends more chunks.
            var receivedChunks = await response.Content.ReadFromJsonAsync<int>(cancellationToken);
            var isCompleted = receivedChunks == uploadInfo.ChunkCount;

            // UploadId was filled in above, so Value is never null here; the caller passes this id
            // back with each later chunk.
            return new ChunkedUploadResult(uploadInfo.UploadId.Value, isCompleted);
        }

        public async Task<Stream> DownloadFileAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default)
        {
            // Every path is resolved against _root before it is sent, so callers pass paths
            // relative to the driver's root.
            path = VirtualPath.Combine(_root, path);
            var url = $"{_baseUrl}/files/download?path={EscapePath(path)}";
            // Use ResponseHeadersRead so we can stream the body efficiently.
            var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // A failed response is disposed before it throws, so its connection is released.
            if (!response.IsSuccessStatusCode)
                response.Dispose();
            // EnsureSuccessStatusCode reads only the status code, so it still throws on the
            // response disposed just above.
            response.EnsureSuccessStatusCode();
            // A successful response is not disposed here. The returned stream owns the connection,
            // and the caller must dispose it to release that connection.
            return await response.Content.ReadAsStreamAsync();
        }

        public async Task CreateDirectoryAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default)
        {
            path = VirtualPath.Combine(_root, path);
            var url = $"{_baseUrl}/directories?path={EscapePath(path)}";
            // The POST has no body; the directory to create is named only by the path in the
            // query.
            var response = await _http.PostAsync(url, null);
            response.EnsureSuccessStatusCode();
        }

        public async Task DeleteObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default)
        {
            path = VirtualPath.Combine(_root, path);
            var url = $"{_baseUrl}/objects?path={EscapePath(path)}";
            // The same /objects endpoint is used for files and directories, as GetObjectAsync does
            // with GET.
            var response = await _http.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
        }

        public async Task<IObject> GetObjectAsync(string path, PathParameters parameters, CancellationToken cancellationToken = default)
        {
            path = VirtualPath.Combine(_root, path);
            var url = $"{_baseUrl}/objects?path={EscapePath(path)}";
            var response = await _http.GetAsync(url);
            response.EnsureSuccessStatusCode();
            // Here Object is the nested DTO declared below, not System.Object; a JSON null body
            // throws because the DTO is needed to choose the proxy type.
            var json = await response.Content.ReadFromJsonAsync<Object>();
            if (json == null)
                throw new InvalidOperationException("Invalid object.");

            // The proxy keeps the root-combined path, so its later listings need no further root
            // handling.
            if (json.IsDirectory)
            {
                // Return a lightweight proxy that can list children
                return new DirectoryObject(_http, _baseUrl, path);
            }
            else
            {
                var mime = json.MimeType ?? "application/octet-stream"; // should never be null for files
                return new FileObject(_http, _baseUrl, path, mime);
            }
        }

        public async Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(
            string path,
            int offset,
            int limit,
            PathParameters parameters,
            CancellationToken cancellationToken = default)
        {
            // Checked before Combine, so a null path fails here with ArgumentNullException.
            ArgumentNullException.ThrowIfNull(path);
            path = VirtualPath.Combine(_root, path);

            // offset and limit are sent as given; how they are read is up to the service.
            var raw = $"{_baseUrl}/directories?path={EscapePath(path)}&offset={offset}&limit={limit}";
            var response = await _http.GetAsync(raw);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadFromJsonAsync<Object[]>();

            // Only the presence of X-Next-Page matters, not its value. X-Total-Items is required:
            // a missing header, or one whose first value is not an integer, throws even when the
            // body holds items.
            bool hasNextPage = response.Headers.Contains("X-Next-Page");
            if (!response.Headers.TryGetValues("X-Total-Items", out var totalItemsValues) ||
                !int.TryParse(totalItemsValues.FirstOrDefault(), out var totalItems))
            {
                throw new InvalidOperationException("Invalid page count");
            }

            // The null body check comes after the header checks, so even an empty listing needs
            // the total header; the DirectoryObject listing below returns early instead.
            if (json is null) {
                json = Array.Empty<Object>();
            }

            var itemsArray = json
                .Select(obj =>
                {
                    string name = obj.Name;
                    // Children keep the Path the server sent, without combining it with _root
                    // again; files without a MimeType get application/octet-stream.
                    IObject target = !obj.IsDirectory
                        ? new FileObject(_http, _baseUrl, obj.Path, obj.MimeType ?? "application/octet-stream")
                        : new DirectoryObject(_http, _baseUrl, obj.Path);
                    return (name, target);
                })
                .ToArray();

            // The page echoes the requested offset and limit and takes its total from the header,
            // not from the number of items received.
            return new Page<(string Name, IObject Object)>(itemsArray, offset, limit, hasNextPage, totalItems);
        }

        public async Task RenameObjectAsync(string path, string newName,
            PathParameters parameters,
            CancellationToken cancellationToken = default)
        {
            path = VirtualPath.Combine(_root, path);
            var url = $"{_baseUrl}/objects/rename?path={EscapePath(path)}";
            // The anonymous object is serialized as JSON with a newName property; the source path
            // goes only in the query.
            var payload = new { newName };
            var response = await _http.PostAsJsonAsync(url, payload);
            response.EnsureSuccessStatusCode();
        }

        public async Task MoveObjectAsync(string sourcePath, PathParameters sourceParameters,
            string destPath, PathParameters destParameters, CancellationToken cancellationToken = default)
        {
            sourcePath = VirtualPath.Combine(_root, sourcePath);
            // The destination is resolved against the same root as the source, so the caller gives
            // both as root-relative paths.
            destPath = VirtualPath.Combine(_root, destPath);
            var url = $"{_baseUrl}/objects/move?path={EscapePath(sourcePath)}";
            // The destination travels in the JSON body as destPath, while the source stays in the
            // query.
            var payload = new { destPath };
            var response = await _http.PostAsJsonAsync(url, payload);
            response.EnsureSuccessStatusCode();
        }

        public async Task CopyObjectAsync(string sourcePath, PathParameters sourceParameters,
            string destPath, PathParameters destParameters, CancellationToken cancellationToken = default)
        {
            sourcePath = VirtualPath.Combine(_root, sourcePath);
            destPath = VirtualPath.Combine(_root, destPath);
            // Same request shape as a move; only the endpoint differs.
            var url = $"{_baseUrl}/objects/copy?path={EscapePath(sourcePath)}";
            var payload = new { destPath };
            var response = await _http.PostAsJsonAsync(url, payload);
            response.EnsureSuccessStatusCode();
        }

        public IMetadataService GetMetadataService(PathParameters parameters)
        {
            // Each call builds a new metadata service over the same HttpClient; parameters is not
            // passed on, in line with SupportedPathParameters being empty.
            return new RemoteFileSystemMetadataService(_http, _baseUrl, _root);
        }

        public IAccessControlService GetAccessControlService()
        {
            return _service;
        }

        /// <summary>
        /// This driver declares no path parameters.
        /// </summary>
        public IReadOnlyCollection<string> SupportedPathParameters => [];

        #region Nested IFile / IDirectory implementations (read‑only proxies)

        /// <summary>Proxy for a remote file – only streaming is supported.</summary>
        public class FileObject : IFile
        {
            private readonly HttpClient _http;
            private readonly string _baseUrl;
            private readonly string _path;
            private readonly string _mimeType;

            public bool IsDirectory => false;
            public string MimeType => _mimeType;

            public FileObject(HttpClient http, string baseUrl, string path, string mimeType)
            {
                _http = http;
                _baseUrl = baseUrl;
                _path = path;
                _mimeType = mimeType;
            }

            /// <summary>
            /// _path is used as stored, with no root prefix added here.
            /// </summary>
            public async Task<Stream> GetContentAsync(CancellationToken cancellationToken = default)
            {
                var url = $"{_baseUrl}/files/download?path={Uri.EscapeDataString(_path)}";
                // Unlike DownloadFileAsync, the default completion option is used, so HttpClient
                // reads the whole body before the stream is returned.
                var response = await _http.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync();
            }

            public async Task<long> GetSizeAsync(CancellationToken cancellationToken = default)
            {
                // Size is not available through this proxy, so every call throws.
                throw new NotSupportedException();
            }

            // File created/modified timestamps are not provided by the current API endpoints.
            public DateTime CreatedOn => DateTime.MinValue;
            public DateTime ModifiedOn => DateTime.MinValue;
        }

        /// <summary>Proxy for a remote directory – can list its children on demand.</summary>
        public class DirectoryObject : IDirectory
        {
            private readonly HttpClient _http;
            private readonly string _baseUrl;
            private readonly string _path;

            public bool IsDirectory => true;
            /// <summary>
            /// A null MimeType marks a directory, as it does in the listing DTO.
            /// </summary>
            public string MimeType => null;

            public DirectoryObject(HttpClient http, string baseUrl, string path)
            {
                _http = http;
                _baseUrl = baseUrl;
                _path = path;
            }

            public async Task<Page<(string Name, IObject Object)>> GetChildrenAsync(int offset, int limit, CancellationToken cancellationToken)
            {
                // Same listing request as the driver's ListDirectoryAsync, but against the path
                // held by this proxy.
                var raw = $"{_baseUrl}/directories?path={Uri.EscapeDataString(_path)}&offset={offset}&limit={limit}";
                var response = await _http.GetAsync(raw);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadFromJsonAsync<Object[]>();
                // A JSON null body returns an empty page with no next page and a total of 0 before
                // any header is read, so here the total header is required only when a body came
                // back.
                if (json == null) return new Page<(string Name, IObject Value)>(Array.Empty<(string Name, IObject Value)>(), offset, limit, false, 0);

                bool hasNextPage = response.Headers.Contains("X-Next-Page");

                if (!response.Headers.TryGetValues("X-Total-Items", out var totalItemsValues) ||
                 !int.TryParse(totalItemsValues.FirstOrDefault(), out var totalItems))
                {
                    throw new InvalidOperationException("Invalid page count");
                }

                var itemsArray = json
                .Select((Object o) =>
                {
                    string name = o.Name;
                    IObject target = !o.IsDirectory
                        ? new FileObject(_http, _baseUrl, o.Path, o.MimeType ?? "application/octet-stream")
                        : new DirectoryObject(_http, _baseUrl, o.Path);
                    return (name, target);
                })
                .ToArray();

                return new Page<(string Name, IObject Value)>(itemsArray, offset, limit, hasNextPage, totalItems);
            }
        }

        #endregion

        #region Internal DTOs (must match the server's JSON contracts)

        /// <summary>
        /// Inside RemoteFileSystemDriver this name hides System.Object, so every unqualified Object
        /// in the class means this DTO.
        /// </summary>
        internal class Object
        {
            [JsonPropertyName("path")]
            public string Path { get; set; } = "";

            [JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [JsonPropertyName("isDirectory")]
            public bool IsDirectory { get; set; }

            /// <summary>
            /// May be absent for directories; callers fall back to application/octet-stream for
            /// files.
            /// </summary>
            [JsonPropertyName("mimeType")]
            public string MimeType { get; set; }

            /// <summary>
            /// Only the nested metadata service reads this; the listings ignore it.
            /// </summary>
            [JsonPropertyName("metadata")]
            public IReadOnlyDictionary<string, object> Metadata { get; set; }
        }
        #endregion

        #region Remote File System Metadata Service

        private class RemoteFileSystemMetadataService : IMetadataService
        {
            private readonly HttpClient _http;
            private readonly string _baseUrl;
            private string _root;

            public RemoteFileSystemMetadataService(HttpClient http, string baseUrl, string root)
            {
                _http = http;
                _baseUrl = baseUrl;
                _root = root;
            }

            public async Task<IMetadata> GetObjectMetadataAsync(string path, CancellationToken cancellationToken)
            {
                // Metadata is fetched fresh on each call with the same GET as GetObjectAsync, so
                // it reflects the server at call time.
                path = VirtualPath.Combine(_root, path);
                var url = $"{_baseUrl}/objects?path={Uri.EscapeDataString(path)}";
                var response = await _http.GetAsync(url, cancellationToken);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadFromJsonAsync<Object>(cancellationToken);
                // The returned metadata object keeps the dictionary from this response; later
                // server changes need another call.
                return new RemoteRestFileSystemMetadata(json.Metadata);
            }

            /// <summary>
            /// Read-only view over the dictionary received from the server; every write method
            /// throws NotSupportedException.
            /// </summary>
            public class RemoteRestFileSystemMetadata : IMetadata
            {
                private readonly IReadOnlyDictionary<string, object> _values;

                public RemoteRestFileSystemMetadata(IReadOnlyDictionary<string, object> values)
                {
                    _values = values;
                }

                public Task<IReadOnlyDictionary<string, object>> GetAllMetadataValuesAsync(CancellationToken cancellationToken)
                {
                    return Task.FromResult(_values);
                }

                public Task<object> GetMetadataValueAsync(string key, CancellationToken cancellationToken)
                {
                    // A missing key gives a null result rather than an exception.
                    return Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);
                }

                public Task<TValue> GetMetadataValueAsync<TValue>(string key, CancellationToken cancellationToken)
                {
                    // When TryGetValue reports false the result is default(TValue), e.g. 0 for
                    // int, so a missing key and a stored default look the same.
                    return Task.FromResult(ConfigUtils.TryGetValue<TValue>(_values, key, out var value) ? value : default(TValue));
                }

                public Task SetMetadataValueAsync(string key, string value, CancellationToken cancellationToken)
                {
                    throw new NotSupportedException();
                }

                public Task RemoveMetadataAsync(string key, CancellationToken cancellationToken)
                {
                    throw new NotSupportedException();
                }

                public Task ClearMetadataAsync(CancellationToken cancellationToken)
                {
                    throw new NotSupportedException();
                }
            }
        }

        #endregion
    }
}
