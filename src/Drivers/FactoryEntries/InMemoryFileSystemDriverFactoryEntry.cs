/*
 * Maps the "memory" type to a driver that ignores mount path and config; each Create returns a
 * fresh instance, and Describe returns an empty config.
 */
namespace Dalrazo.Box.Drivers.FactoryEntries;

public class InMemoryFileSystemDriverFactoryEntry : IDriverFactoryEntry
{
	public string Type => "memory";

	public IDriver Create(
		string mountPath,
		IReadOnlyDictionary<string, object> config)
	{
		return new InMemoryFileSystemDriver();
	}

	public bool CanHandle(IDriver driver)
		=> driver is InMemoryFileSystemDriver;

	public IReadOnlyDictionary<string, object> Describe(IDriver driver)
	{
		return new Dictionary<string, object>();
	}
}
