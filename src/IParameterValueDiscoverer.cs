using System.Threading;
using System.Threading.Tasks;
using Dalrazo.Box.Drivers;

namespace Dalrazo.Box;

/// <summary>
/// Discovers values for configuration parameters defined in the mount path pattern.
/// Used by admin UI to provide autocomplete for values like bucket names and to validate such parameter values.
/// </summary>
public interface IParameterValueDiscoverer
{
    /// <summary>Discovers possible values for the given path parameter.</summary>
    /// <param name="parameterName">Name of the parameter whose value should be discovered.</param>
    /// <param name="mountPath">Mount path of the configured driver.</param>
    /// <param name="knownParameters">Parameters already resolved from the driver configuration.</param>
    /// <param name="offset">Zero-based index of the first value to discover.</param>
    /// <param name="limit">Maximum number of values to return.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A page of discovered values for the requested parameter name.</returns>
    Task<Page<string>> DiscoverValuesAsync(string parameterName, string mountPath, PathParameters knownParameters, int offset = 0, int limit = 100, CancellationToken cancellationToken = default);

    /// <summary>Checks whether the given value for the parameter is valid/acceptable.</summary>
    /// <param name="parameterName">Name of the parameter whose value is being validated.</param>
    /// <param name="mountPath">Mount path of the configured driver.</param>
    /// <param name="knownParameters">Parameters already resolved from the driver configuration.</param>
    /// <param name="value">Candidate value to check.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True for a valid value, false otherwise.</returns>
    Task<bool> IsValidValueAsync(string parameterName, string mountPath, PathParameters knownParameters, string value, CancellationToken cancellationToken = default);
}
