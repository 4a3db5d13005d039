using System.Collections.Generic;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// Utility for constructing and describing driver instances from/into a (type, config) pair.
/// Implementations own the dispatch logic (typically a switch on type).
/// </summary>
public interface IDriverFactory
{
    /// <summary>Creates a driver instance for the given mount path, type and config.</summary>
    /// <param name="mountPath">Mount path the driver is mounted at.</param>
    /// <param name="type">Driver type discriminator (e.g. "Local", "Database").</param>
    /// <param name="config">Driver-specific configuration (serializable).</param>
    IDriver CreateDriver(string mountPath, string type, IReadOnlyDictionary<string, object> config);

    /// <summary>Inverse of <see cref="CreateDriver"/>: returns the type discriminator and config dictionary for an existing driver instance.</summary>
    (string Type, IReadOnlyDictionary<string, object> Config) DescribeDriver(IDriver driver);
}
