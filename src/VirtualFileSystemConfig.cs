namespace Dalrazo.Box;

/// <summary>
/// Saved form of a virtual file system: one entry for each mount point.
/// </summary>
public record VirtualFileSystemConfig(MountPointConfig[] MountPoints);

/// <summary>
/// Saved form of one mount: its path pattern, the driver's type and config, and its parameter
/// discoverers keyed by parameter name.
/// </summary>
public record MountPointConfig(
    string MountPath,
    string DriverType,
    IReadOnlyDictionary<string, object> Config,
    IReadOnlyDictionary<string, ParameterDiscovererConfig>? ParameterDiscoverers);

public record ParameterDiscovererConfig(string Type, IReadOnlyDictionary<string, object>? Config);
