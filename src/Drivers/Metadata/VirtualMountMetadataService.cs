using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>
/// Provides metadata services for virtual mount points.
/// Virtual mounts (mount points) have predefined metadata properties that mount parent directories.
/// </summary>
internal class VirtualMountMetadataService : IMetadataService
{
    private readonly string _basePath;

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualMountMetadataService"/> class.
    /// </summary>
    /// <param name="basePath">The base virtual mount point path.</param>
    public VirtualMountMetadataService(string basePath)
    {
        _basePath = basePath;
    }

    /// <inheritdoc/>
    public Task<IMetadata> GetObjectMetadataAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // Every path under the mount gets the same shared read-only metadata.
        return Task.FromResult<IMetadata>(Metadata.Default);
    }

    /// <summary>
    /// Provides predefined metadata values for a virtual mount.
    /// Virtual mounts are always read-only and cannot be modified or removed.
    /// </summary>
    private class Metadata : IMetadata
    {
        // Singleton instance
        public static readonly Metadata Default = new Metadata();

        /// <summary>
        /// Listing and single-key reads both give "isReadOnly"; other keys read as null or default.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, object> values = new Dictionary<string, object>
        {
            ["isReadOnly"] = true,
        };

        /// <summary>
        /// Writes and removals succeed silently without changing anything, so callers cannot alter
        /// mount metadata.
        /// </summary>
        public Task ClearMetadataAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task<IReadOnlyDictionary<string, object>> GetAllMetadataValuesAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(values);
        }

        public Task<object?> GetMetadataValueAsync(string key, CancellationToken cancellationToken)
        {
            return Task.FromResult(values.GetValueOrDefault(key));
        }

        public Task<TValue?> GetMetadataValueAsync<TValue>(string key, CancellationToken cancellationToken)
        {
            return Task.FromResult(values.GetValueOrDefault(key) is TValue value ? value : default);
        }

        public Task RemoveMetadataAsync(string key, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task SetMetadataValueAsync(string key, string value, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
