/*
 * Builds a driver that wraps another driver. Create reads the "inner" JSON object from the config,
 * asks the shared driver factory to build the inner driver from its "driver" type name and
 * "config", then wraps it with the access-control service factory and the current-user delegate.
 * Describe works the other way: it asks the factory to describe the inner driver and nests the
 * type and config under "inner", in the shape Create reads.
 */
using Dalrazo.Box.AccessControl;
using System.Text.Json;

namespace Dalrazo.Box.Drivers.FactoryEntries;

public class AccessControlDriverFactoryEntry : IDriverFactoryEntry
{
    private readonly IDriverFactory _driverFactory;
    private readonly IAccessControlServiceFactory _accessControlServiceFactory;
    private readonly GetCurrentUserIdAsync _getCurrentUserIdAsync;

    public AccessControlDriverFactoryEntry(
        IDriverFactory driverFactory,
        IAccessControlServiceFactory accessControlServiceFactory,
        GetCurrentUserIdAsync getCurrentUserIdAsync)
    {
        _driverFactory = driverFactory;
        _accessControlServiceFactory = accessControlServiceFactory;
        _getCurrentUserIdAsync = getCurrentUserIdAsync;
    }

    public string Type => "accessControl";

    public IDriver Create(string mountPath, IReadOnlyDictionary<string, object> config)
    {
        // The value must be a JsonElement, so the config is expected to come from JSON
        // deserialization into object.
        if (!config.TryGetValue("inner", out var innerObj) || innerObj is not JsonElement innerObjElement)
            throw new InvalidOperationException("Missing required key 'inner'");

        // Deserializing the raw text again turns the nested object into a dictionary whose values
        // are JsonElements themselves.
        var innerDict = JsonSerializer.Deserialize<Dictionary<string, object>>(innerObjElement.GetRawText());
        if (innerDict is null)
            throw new InvalidOperationException("Invalid key 'inner'");

        // On a JsonElement string, ToString returns its text, such as "local", which then selects
        // the inner driver type.
        var innerDriver = innerDict["driver"]?.ToString()
            ?? throw new InvalidOperationException("Missing inner driver");

        // A missing "config" key or a non-object value falls back to an empty configuration.
        var innerConfig = innerDict.GetValueOrDefault("config") is JsonElement innerDriverConfig
            ? JsonSerializer.Deserialize<Dictionary<string, object>>(innerDriverConfig.GetRawText())
            : new Dictionary<string, object>();

        // The factory resolves the inner type name, and the inner driver gets the same mount path
        // as the wrapper.
        var driver = _driverFactory.CreateDriver(mountPath, innerDriver, innerConfig);

        return new AccessControlDriver(mountPath, driver, _accessControlServiceFactory, _getCurrentUserIdAsync);
    }

    public bool CanHandle(IDriver driver)
        => driver is AccessControlDriver;

    public IReadOnlyDictionary<string, object> Describe(IDriver driver)
    {
        if (driver is not AccessControlDriver accessControlDriver)
            throw new ArgumentException("Driver is not permission-based");

        // The factory returns a tuple of the inner driver's type name and its configuration.
        var (innerDriverType, innerConfig) = _driverFactory.DescribeDriver(accessControlDriver.InnerDriver);

        return new Dictionary<string, object>
        {
            ["inner"] = new Dictionary<string, object>
            {
                ["driver"] = innerDriverType,
                ["config"] = innerConfig
            }
        };
    }
}
