/*
 * Reads metadata for one path straight from the file system. Every read calls GetMetadataValues,
 * which queries attributes and timestamps again, so nothing is cached. A missing path becomes
 * NotFoundException. Directories and files give different dictionaries, and only files carry
 * "size". The only writable key is "isReadOnly", which toggles the ReadOnly attribute; remove and
 * clear throw.
 */
using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>
/// Provides filesystem-based implementation of <see cref="IMetadata"/> that retrieves and updates
/// file system attributes such as creation time, last write time, and file attributes.
/// </summary>
internal class LocalFileSystemMetadata : IMetadata
{
	private readonly string _path;

	/// <summary>
	/// Initializes a new instance of the <see cref="LocalFileSystemMetadata"/> class.
	/// </summary>
	/// <param name="absolutePath">The absolute path of the object.</param>
	public LocalFileSystemMetadata(string absolutePath)
	{
		_path = absolutePath;
	}

	/// <inheritdoc/>
	public async Task<IReadOnlyDictionary<string, object>> GetAllMetadataValuesAsync(
		CancellationToken cancellationToken)
	{
		return GetMetadataValues();
	}

	/// <inheritdoc/>
	public Task<object?> GetMetadataValueAsync(
		string key,
		CancellationToken cancellationToken)
	{
		// The whole dictionary is rebuilt for a single key, and an unknown key yields null.
		if (GetMetadataValues().TryGetValue(key, out var value))
			return Task.FromResult<object?>(value);

		return Task.FromResult<object?>(null);
	}

	/// <inheritdoc/>
	public async Task<TValue?> GetMetadataValueAsync<TValue>(
		string key,
		CancellationToken cancellationToken)
	{
		var value = await GetMetadataValueAsync(key, cancellationToken);

		// A stored value of another type gives default: reading "size" as int returns 0, because
		// the value is a boxed long.
		if (value is TValue typedValue)
			return typedValue;

		return default;
	}

	/// <inheritdoc/>
	public Task SetMetadataValueAsync(
		string key,
		string value,
		CancellationToken cancellationToken)
	{
		if (key == "isReadOnly")
		{
			// bool.TryParse accepts "true" or "false" in any case; any other string leaves the
			// attributes unchanged without an error.
			if (bool.TryParse(value, out var isReadOnly))
			{
				// Only the ReadOnly bit is changed, so other flags stay: Archive|ReadOnly set to
				// false becomes Archive.
				var attr = File.GetAttributes(_path);

				if (isReadOnly)
					File.SetAttributes(_path, attr | FileAttributes.ReadOnly);
				else
					File.SetAttributes(_path, attr & ~FileAttributes.ReadOnly);
			}
		}
		else
			throw new NotSupportedException($"Cannot set system metadata '{key}'");

		return Task.CompletedTask;
	}

	/// <inheritdoc/>
	public Task RemoveMetadataAsync(
		string key,
		CancellationToken cancellationToken)
	{
		throw new NotSupportedException("Removing individual system metadata is not supported.");
	}

	/// <inheritdoc/>
	public Task ClearMetadataAsync(
		CancellationToken cancellationToken)
	{
		throw new NotSupportedException("Clearing all system metadata is not supported.");
	}

	private IReadOnlyDictionary<string, object> GetMetadataValues()
    {
        var info = new FileInfo(_path);
        FileAttributes attributes;

        // Creating a FileInfo does not touch the disk, so a missing path first fails here and maps
        // to NotFoundException.
        try
        {
            attributes = File.GetAttributes(_path);
        }
        catch (DirectoryNotFoundException)
        {
            throw new NotFoundException("Directory not found.");
        }
        catch (FileNotFoundException)
        {
            throw new NotFoundException("File not found.");
        }

        // A path that exists but is not a directory takes the file branch.
        bool isDirectory = Directory.Exists(_path);

        // In the file branch, Length is read only if File.Exists is true; otherwise the size is 0.
        return isDirectory
            ? new Dictionary<string, object>
            {
                ["createdOn"] = Directory.GetCreationTimeUtc(_path),
                ["modifiedOn"] = Directory.GetLastWriteTimeUtc(_path),
                ["lastAccessedAt"] = Directory.GetLastAccessTimeUtc(_path),
                ["isReadOnly"] = (attributes & FileAttributes.ReadOnly) != 0,
                ["attributes"] = attributes
            }
            : new Dictionary<string, object>
            {
                ["createdOn"] = File.GetCreationTimeUtc(_path),
                ["modifiedOn"] = File.GetLastWriteTimeUtc(_path),
                ["lastAccessedAt"] = File.GetLastAccessTimeUtc(_path),
                ["isReadOnly"] = info.IsReadOnly,
                ["size"] = File.Exists(_path) ? info.Length : 0L,
                ["attributes"] = attributes
            };
    }
}
