using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>
/// Represents a metadata associated to a <see cref="IMetadataService"/>.
/// </summary>
public interface IMetadata
{
    /// <summary>Gets all metadata values (effectively a key-value dictionary) of the object represented by this metadata.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>All metadata values of the object as key-value pairs.</returns>
    Task<IReadOnlyDictionary<string, object>> GetAllMetadataValuesAsync(CancellationToken cancellationToken = default);

    /// <summary>Retrieves the value of the metadata entry with the specified key.</summary>
    /// <param name="key">Identifier of the metadata entry.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when no metadata with the specified key exists.</exception>
    Task<object> GetMetadataValueAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the value of the metadata entry with the specified key, cast to the expected type.</summary>
    /// <typeparam name="TValue">Expected type of the value. The value is cast to this type before being returned.</typeparam>
    /// <param name="key">Identifier of the metadata entry.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when no metadata with the specified key exists.</exception>
    Task<TValue> GetMetadataValueAsync<TValue>(string key, CancellationToken cancellationToken = default);

    /// <summary>Sets the value of the metadata entry with the specified key. If the entry already exists, its value is overwritten; otherwise a new entry is created.</summary>
    /// <param name="key">Identifier of the metadata entry.</param>
    /// <param name="value">Value to store. The type of the value is preserved.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SetMetadataValueAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>Removes the metadata entry with the specified key from the metadata template, if it exists.</summary>
    /// <param name="key">Identifier of the metadata entry to remove.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task RemoveMetadataAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Removes all metadata values from the metadata template.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ClearMetadataAsync(CancellationToken cancellationToken = default);
}
