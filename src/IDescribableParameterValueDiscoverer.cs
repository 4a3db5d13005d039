using System.Collections.Generic;

namespace Dalrazo.Box;

/// <summary>
/// A discoverer that can describe itself for persistence.
/// </summary>
public interface IDescribableParameterValueDiscoverer : IParameterValueDiscoverer
{
    /// <summary>Returns the type discriminator and config dictionary that, when passed to
    /// <see cref="IParameterDiscovererFactory.Create"/>, reproduces this discoverer.</summary>
    (string type, IReadOnlyDictionary<string, object> config) Describe();
}
