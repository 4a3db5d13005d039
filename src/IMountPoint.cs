using System.Collections.Generic;
using Dalrazo.Box.Drivers;

namespace Dalrazo.Box;

/// <summary>
/// Represents a mount point in the virtual file system.
/// A mount point is a location where a driver is mounted, and it can have parameters that are used to configure the driver.
/// </summary>
public interface IMountPoint
{
    /// <summary>
    /// Gets the path where the driver is mounted in the virtual file system.
    /// </summary>
    string MountPath { get; }

    /// <summary>
    /// Gets the mount path pattern, which describes the structure of the path and the parameters it may contain.
    /// </summary>
    MountPathPattern PathPattern { get; }

    /// <summary>
    /// Gets the parameter discoverers associated with this mount point,
    /// which are used to resolve path parameters and discover option values during UI interactions.
    /// </summary>
    IReadOnlyDictionary<string, IParameterValueDiscoverer> ParameterDiscoverers { get; }

    /// <summary>
    /// Gets the driver instance responsible for handling file system operations for this mount point.
    /// </summary>
    IDriver Driver { get; }

    /// <summary>
    /// Snapshots this mount point into its serializable form.
    /// </summary>
    /// <param name="factory">Driver factory used to describe the driver back into type + config.</param>
    MountPointConfig GetConfig(IDriverFactory factory);
}
