/*
 * Maps a discoverer type string to a factory that builds an IParameterValueDiscoverer from a
 * configuration dictionary; Register fills the map and Create looks the type up and invokes the
 * factory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dalrazo.Box
{
    public class ParameterDiscovererRegistry : IParameterDiscovererFactory
    {
        private readonly Dictionary<string, Func<IReadOnlyDictionary<string, object?>, IParameterValueDiscoverer>> _factories = new();

        public void Register(string type, Func<IReadOnlyDictionary<string, object?>, IParameterValueDiscoverer> factory)
        {
            // Registering an existing type again replaces its earlier factory, and keys compare
            // case-sensitively.
            _factories[type] = factory;
        }

        public IParameterValueDiscoverer Create(string type, IReadOnlyDictionary<string, object?> config)
        {
            if (!_factories.TryGetValue(type, out var factory))
                throw new InvalidOperationException($"No factory registered for discoverer type '{type}'");
            return factory(config);
        }
    }

}
