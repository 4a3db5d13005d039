/*
 * Maps the "remote" type to a driver reached over HTTP. Create reads "url" and "root" and builds a
 * remote access-control service from the shared HttpClient and the same two values. It passes the
 * service to the driver, and Describe reads url and root back from the driver.
 */
using Dalrazo.Box.AccessControl;

namespace Dalrazo.Box.Drivers.FactoryEntries;

public class RemoteFileSystemDriverFactoryEntry : IDriverFactoryEntry
{
	private readonly HttpClient _httpClient;

	public RemoteFileSystemDriverFactoryEntry(HttpClient httpClient)
	{
		_httpClient = httpClient;
	}

	public string Type => "remote";

	public IDriver Create(string mountPath, IReadOnlyDictionary<string, object> config)
	{
		var baseUrl = ConfigUtils.GetValue<string>(config, "url");
        var root = ConfigUtils.GetValue<string>(config, "root");

        // A separate access-control service is made for each driver, tied to that driver's base
        // URL and root.
        var accessControlService = new RemoteAccessControlService(_httpClient, baseUrl, root);

        return new RemoteFileSystemDriver(_httpClient, baseUrl, root, accessControlService);
	}

	public bool CanHandle(IDriver driver)
		=> driver is RemoteFileSystemDriver;

	public IReadOnlyDictionary<string, object> Describe(IDriver driver)
	{
		if (driver is not RemoteFileSystemDriver remote)
			throw new ArgumentException("Invalid driver type");

		return new Dictionary<string, object>
		{
			["url"] = remote.BaseUrl,
			["root"] = remote.Root,
        };
	}
}
