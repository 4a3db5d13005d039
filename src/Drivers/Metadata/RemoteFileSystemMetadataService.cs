using System.Net.Http.Json;

namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>
/// Provides metadata services for a remote file system accessed via HTTP.
/// </summary>
public class RemoteFileSystemMetadataService : IMetadataService
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteFileSystemMetadataService"/> class.
    /// </summary>
    /// <param name="httpClient">
    /// The <see cref="HttpClient"/> used to send requests to the storage API.
    /// </param>
    /// <param name="baseUrl">
    /// The base URL of the remote storage HTTP API.
    /// </param>
    public RemoteFileSystemMetadataService(HttpClient httpClient, string baseUrl)
    {
        _httpClient = httpClient;
        // Trailing slashes are removed so the request URL has exactly one slash before "metadata".
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <inheritdoc/>
    public async Task<IMetadata> GetObjectMetadataAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // The path is escaped so slashes, spaces and '&' stay inside the query value.
        string requestUrl = $"{_baseUrl}/metadata?path={Uri.EscapeDataString(path)}";
        // A JSON null body becomes an empty set of values; HTTP errors still throw from
        // GetFromJsonAsync.
        var response = await _httpClient.GetFromJsonAsync<Dictionary<string, object>>(requestUrl, cancellationToken)
            ?? new Dictionary<string, object>();

        return new RemoteMetadata(response);
    }

    /// <summary>
    /// Values come from System.Text.Json with object as target, so they are JsonElement instances;
    /// typed reads of, say, bool or DateTime go through ConfigUtils, which converts them.
    /// </summary>
    private class RemoteMetadata : IMetadata
    {
        private readonly Dictionary<string, object> _values;

        public RemoteMetadata(Dictionary<string, object> values)
        {
            _values = values;
        }

        public Task<IReadOnlyDictionary<string, object>> GetAllMetadataValuesAsync(
            CancellationToken cancellationToken)
        {
            return Task.FromResult<IReadOnlyDictionary<string, object>>(_values);
        }

        public Task<object?> GetMetadataValueAsync(
            string key,
            CancellationToken cancellationToken)
        {
            _values.TryGetValue(key, out var value);

            return Task.FromResult(value);
        }

        public Task<TValue?> GetMetadataValueAsync<TValue>(
            string key,
            CancellationToken cancellationToken)
        {
            if (ConfigUtils.TryGetValue<TValue>(_values, key, out var typedValue))
                return Task.FromResult<TValue?>(typedValue);

            return Task.FromResult<TValue?>(default);
        }

        public Task SetMetadataValueAsync(
            string key,
            string value,
            CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Remote metadata is read-only.");
        }

        public Task RemoveMetadataAsync(
            string key,
            CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Remote metadata is read-only.");
        }

        public Task ClearMetadataAsync(
            CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Remote metadata is read-only.");
        }
    }
}
