/*
 * Finds driver factory entries to build a driver from a type name and config, and to turn a driver
 * back into its type name and config. The entries are resolved lazily and searched in order, so
 * the first matching entry wins.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrazo.Box.Drivers;

public class DriverFactory(Lazy<IEnumerable<IDriverFactoryEntry>> entries) : IDriverFactory
{
    private readonly Lazy<IEnumerable<IDriverFactoryEntry>> _entries = entries;

    /// <summary>
    /// Type names are compared with exact, case-sensitive string equality.
    /// </summary>
    public IDriver CreateDriver(string mountPath, string type, IReadOnlyDictionary<string, object?> config)
    {
        IDriverFactoryEntry entry =
            _entries.Value.FirstOrDefault(e => e.Type == type)
            ?? throw new NotSupportedException($"Driver type '{type}' is not supported.");

        return entry.Create(mountPath, config);
    }

    public (string Type, IReadOnlyDictionary<string, object?> Config) DescribeDriver(IDriver driver)
    {
        IDriverFactoryEntry entry =
            _entries.Value.FirstOrDefault(e => e.CanHandle(driver))
            ?? throw new NotSupportedException($"No factory entry can handle driver type '{driver.GetType().Name}'.");

        return (entry.Type, entry.Describe(driver));
    }
}
