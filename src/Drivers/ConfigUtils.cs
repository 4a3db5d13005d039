/*
 * Reads typed values from a driver configuration map whose entries are either already of the
 * wanted type or JsonElement values still to be deserialized. The three methods differ only in how
 * they handle a missing, null or unusable value: one throws, one falls back to a default, and one
 * returns false.
 */
using System.Text.Json;

namespace Dalrazo.Box.Drivers;

public static class ConfigUtils
{
    /// <summary>
    /// Strict variant. A boxed long requested as int neither casts nor is a JsonElement, so it
    /// throws. A JsonElement holding 5 requested as int yields 5, while one holding "abc" ends in
    /// InvalidOperationException.
    /// </summary>
    public static T GetValue<T>(IReadOnlyDictionary<string, object?> config, string key)
    {
        if (!config.TryGetValue(key, out var valueObj) || valueObj is null)
            throw new InvalidOperationException($"Missing required key '{key}'");

        // Direct cast if already T
        if (valueObj is T typed)
            return typed;

        // Handle raw JsonElement
        if (valueObj is JsonElement element)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(element)
                    ?? throw new InvalidOperationException($"Key '{key}' could not be deserialized to {typeof(T).Name}");
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Invalid JSON value for key '{key}': {ex.Message}");
            }
        }

        // unsupported type
        throw new InvalidOperationException(
            $"Invalid value type for key '{key}': expected {typeof(T).Name}");
    }

    /// <summary>
    /// Lenient variant: any failure, including a deserialization exception, a JSON null or an
    /// unsupported stored type, gives defaultValue instead of an error.
    /// </summary>
    public static T GetValue<T>(IReadOnlyDictionary<string, object?> config, string key, T defaultValue)
    {
        if (!config.TryGetValue(key, out var valueObj) || valueObj is null)
            return defaultValue;

        if (valueObj is T typed)
            return typed;

        if (valueObj is JsonElement element)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(element) ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        return defaultValue;
    }

    public static bool TryGetValue<T>(IReadOnlyDictionary<string, object?> config, string key, out T? result)
    {
        result = default;

        if (!config.TryGetValue(key, out var valueObj) || valueObj is null)
            return false;

        // Direct cast if already T
        if (valueObj is T typed)
        {
            result = typed;
            return true;
        }

        // Handle JsonElement
        if (valueObj is JsonElement element)
        {
            try
            {
                result = JsonSerializer.Deserialize<T>(element);
                // A JSON null deserializes to null, which counts as failure even though no
                // exception was thrown.
                return result is not null;
            }
            catch
            {
                // ignore invalid values, just return false
                return false;
            }
        }

        // unsupported type
        return false;
    }
}
