using System.Collections.Generic;

namespace Dalrazo.Box;

/// <summary>
/// Constructs <see cref="IParameterValueDiscoverer"/> instances from a (type, config) pair.
/// Implementations own the dispatch logic (typically an if/else-if chain); abstract
/// discoverers therefore don't enumerate their subclasses.
/// </summary>
public interface IParameterDiscovererFactory
{
    /// <summary>Creates a discoverer for the given type and config.</summary>
    IParameterValueDiscoverer Create(string type, IReadOnlyDictionary<string, object> config);
}
