using System.Collections.Concurrent;

namespace Dalrazo.Box.AccessControl;

/// <summary>
/// Gives one <see cref="InMemoryAccessControlService"/> per mount path, the same one on each call
/// for that path, so that what is set there is what is checked.
/// </summary>
public class InMemoryAccessControlServiceFactory(IPrincipalsService principalsService) : IAccessControlServiceFactory
{
    private readonly IPrincipalsService _principalsService = principalsService;
    private readonly ConcurrentDictionary<string, IAccessControlService> _services = new();

    public IAccessControlService Create(string mountPath) =>
        _services.GetOrAdd(VirtualPath.Normalize(mountPath), _ => new InMemoryAccessControlService(_principalsService));
}
