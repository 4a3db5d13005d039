/*
 * Holds a read-only set of string key/value pairs that travel with a path, serialized through its
 * own JSON converter. Every constructor copies its input into a private dictionary, and no member
 * changes that dictionary afterwards, so the shared Empty instance stays empty.
 */
using System.Collections;
using System.Text.Json.Serialization;

namespace Dalrazo.Box.Drivers;

[JsonConverter(typeof(PathParametersJsonConverter))]
public class PathParameters : IReadOnlyDictionary<string, string>
{
    public static readonly PathParameters Empty = new();
    private readonly Dictionary<string, string> _parameters;

    public PathParameters()
    {
        _parameters = new();
    }
    public PathParameters(params KeyValuePair<string, string>[] parameters)
    {
        // Duplicate keys in the input make ToDictionary throw an ArgumentException.
        _parameters = parameters.ToDictionary();
    }

    public PathParameters(params (string, string)[] parameters)
    {
        _parameters = parameters.ToDictionary(kv => kv.Item1, kv => kv.Item2);
    }
    public PathParameters(IDictionary<string, string> parameters)
    {
        _parameters = new(parameters);
    }

    /// <summary>
    /// A missing key throws KeyNotFoundException; use TryGet or TryGetValue to check for a key
    /// first.
    /// </summary>
    public string this[string key] => _parameters[key];

    public IEnumerable<string> Keys => _parameters.Keys;
    public IEnumerable<string> Values => _parameters.Values;
    public int Count => _parameters.Count;

    public bool ContainsKey(string key) => _parameters.ContainsKey(key);
    public bool TryGetValue(string key, out string value) => _parameters.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _parameters.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _parameters.GetEnumerator();

    /// <summary>
    /// For example, a=1 and b=2 give "a=1, b=2", and an empty set gives an empty string.
    /// </summary>
    public override string ToString() =>
        string.Join(", ", _parameters.Select(kv => $"{kv.Key}={kv.Value}"));

    public static PathParameters From(params (string Key, string Value)[] items) =>
        new(items.ToDictionary(kv => kv.Key, kv => kv.Value));

    public bool TryGet(string key, out string value) => _parameters.TryGetValue(key, out value);
}
