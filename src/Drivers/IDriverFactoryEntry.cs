using System.Collections.Generic;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// Creates and describes driver instances.
/// This is used to let the dependency injection framework know what containers are supported
/// and that they are supposed to be registered as singletons.
/// </summary>
public interface IDriverFactoryEntry
{
    /// <summary>
    /// Driver type, used as the lookup key in <see cref="IDriverFactory"/>.
    /// </summary>
    string Type { get; }

    /// <summary>Constructs an instance of the driver provided by this entry, based on the given configuration.</summary>
    /// <param name="mountPath">Mount path that uses this driver.</param>
    /// <param name="config">Driver-specific configuration.</param>
    /// <returns>Instance of the driver provided by this entry.</returns>
    IDriver Create(string mountPath, IReadOnlyDictionary<string, object> config);

    /// <summary>Checks whether a driver instance should be described using the current driver factory entry.</summary>
    /// <param name="driver">Driver instance in question.</param>
    /// <returns>True if the current driver factory entry can produce an instance similar to the driver, false otherwise.</returns>
    bool CanHandle(IDriver driver);

    /// <summary>Creates a configuration dictionary that allows to reproduce the drivers.</summary>
    /// <param name="driver">Driver instance to create a configuration for.</param>
    /// <returns>Deserialized configuration dictionary.</returns>
    IReadOnlyDictionary<string, object> Describe(IDriver driver);
}
