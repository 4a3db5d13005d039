/*
 * Maps the "local" type to a LocalFileSystemDriver rooted at the config's "root" string and backed
 * by the injected local file-system service. Describe writes that root back, so Create can rebuild
 * an equivalent driver from the result.
 */
using Dalrazo.Box.AccessControl;

namespace Dalrazo.Box.Drivers.FactoryEntries;

public class LocalFileSystemDriverFactoryEntry : IDriverFactoryEntry
{
	private readonly IAccessControlServiceFactory _accessControlServiceFactory;
	private readonly ILocalFileSystemService _localFileSystemService;

	public LocalFileSystemDriverFactoryEntry(
		IAccessControlServiceFactory accessControlServiceFactory,
		ILocalFileSystemService localFileSystemService)
	{
		_accessControlServiceFactory = accessControlServiceFactory;
		_localFileSystemService = localFileSystemService;
	}

	public string Type => "local";

	public IDriver Create(string mountPath, IReadOnlyDictionary<string, object> config)
	{
		var rootPath = ConfigUtils.GetValue<string>(config, "root");

		// The mount path is not passed on; the driver knows only its root directory.
		return new LocalFileSystemDriver(rootPath, _localFileSystemService);
	}

	public bool CanHandle(IDriver driver)
		=> driver is LocalFileSystemDriver;

	public IReadOnlyDictionary<string, object> Describe(IDriver driver)
	{
		// Any other driver type throws ArgumentException, so callers test CanHandle first.
		if (driver is not LocalFileSystemDriver local)
			throw new ArgumentException("Invalid driver type");

		return new Dictionary<string, object>
		{
			["root"] = local.RootPath
		};
	}
}
