using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// Reads and writes <see cref="PathParameters"/> as a JSON object of string values.
/// </summary>
public class PathParametersJsonConverter : JsonConverter<PathParameters>
{
    public override PathParameters Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(JsonSerializer.Deserialize<Dictionary<string, string>>(ref reader, options)
            ?? throw new JsonException("Path parameters must be a JSON object."));

    public override void Write(Utf8JsonWriter writer, PathParameters value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.ToDictionary(), options);
}
