using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>
/// Provides an in-memory implementation of <see cref="IMetadata"/>
/// for storing and retrieving filesystem metadata.
/// </summary>
internal class InMemoryFileSystemMetadata : IMetadata
{
	private readonly string _path;
	private readonly Dictionary<string, object> _values;

	/// <summary>
	/// Initializes a new instance of the <see cref="InMemoryFileSystemMetadata"/> class.
	/// </summary>
	/// <param name="path">The absolute path of the object.</param>
	/// <param name="values">
	/// A dictionary containing the object's metadata key-value pairs.
	/// </param>
	public InMemoryFileSystemMetadata(
		string path,
        Dictionary<string, object> values)
	{
		// The dictionary is held by reference, so sets and removals here change the caller's
		// dictionary as well.
		_path = path;
        _values = values;
    }

	/// <inheritdoc/>
	public async Task<IReadOnlyDictionary<string, object>> GetAllMetadataValuesAsync(
		CancellationToken cancellationToken)
	{
		// The live dictionary is returned, not a copy; later sets through this instance show up in
		// it.
		return _values;
	}

	/// <inheritdoc/>
	public async Task<object> GetMetadataValueAsync(
		string key,
		CancellationToken cancellationToken)
	{
		// A missing key yields null rather than an exception.
		_values.TryGetValue(key, out var value);
		return value;
	}

	/// <inheritdoc/>
	public async Task<TValue> GetMetadataValueAsync<TValue>(
		string key,
		CancellationToken cancellationToken)
	{
		_values.TryGetValue(key, out var value);

		// A missing key also lands here, since null never matches the type pattern, so absence
		// throws InvalidCastException too.
		if (value is not TValue typedValue)
			throw new InvalidCastException($"Metadata value for key '{key}' is not of type {typeof(TValue).FullName}");

		return typedValue;
	}

	/// <inheritdoc/>
	public Task SetMetadataValueAsync(
		string key,
		string value,
		CancellationToken cancellationToken)
	{
		_values[key] = value;
		return Task.CompletedTask;
	}

	/// <inheritdoc/>
	public async Task RemoveMetadataAsync(
		string key,
		CancellationToken cancellationToken)
	{
		_values.Remove(key);
	}

	/// <inheritdoc/>
	public async Task ClearMetadataAsync(
		CancellationToken cancellationToken)
	{
		_values.Clear();
	}
}
