using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Output.Options;

/// <summary>
/// Deserialises a <c>Dictionary&lt;string, IPresentationOptions&gt;</c> where the key is the
/// options type-id and the value an instance of the registered options class.
/// </summary>
public sealed class OutputOptionsDictionaryConverter : JsonConverter<Dictionary<string, IPresentationOptions>>
{
    /// <summary>
    /// Expects the reader positioned on the dictionary's opening token. JSON null yields an empty
    /// dictionary, never null. Keys are compared ordinally, matching the registry.
    /// </summary>
    public override Dictionary<string, IPresentationOptions> Read (
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var result = new Dictionary<string, IPresentationOptions>(StringComparer.Ordinal);

        if (reader.TokenType is JsonTokenType.Null)
        {
            return result;
        }

        if (reader.TokenType is not JsonTokenType.StartObject)
        {
            throw new JsonException("Expected object for OutputDefaults dictionary.");
        }

        // Each iteration consumes one key and its whole value, leaving the reader on the value's
        // last token, so the next Read lands on the next key or on EndObject.
        while (reader.Read())
        {
            if (reader.TokenType is JsonTokenType.EndObject)
            {
                return result;
            }

            if (reader.TokenType is not JsonTokenType.PropertyName)
            {
                throw new JsonException("Expected property name in OutputDefaults dictionary.");
            }

            // A null name becomes the empty string. Register rejects empty ids, so that key is
            // always treated as unknown and skipped.
            var key = reader.GetString() ?? string.Empty;
            // Moves from the property name onto the value's first token, which both Skip and
            // Deserialize need.
            reader.Read();

            var concreteType = OutputOptionsRegistry.TypeOf(key);
            if (concreteType is null)
            {
                // Unknown key — skip the value and ignore. The dictionary won't carry it.
                reader.Skip();
                continue;
            }

            // Uses the registered concrete type rather than the interface, so every property of
            // that kind is read. A JSON null value leaves the key out of the result.
            var value = JsonSerializer.Deserialize(ref reader, concreteType, options) as IPresentationOptions;
            if (value is not null)
            {
                // Indexer assignment: if a key repeats in the input, the last value wins.
                result[key] = value;
            }
        }

        // Reached only if the input ends before the closing brace.
        throw new JsonException("Unterminated OutputDefaults dictionary.");
    }

    public override void Write (Utf8JsonWriter writer, Dictionary<string, IPresentationOptions> value, JsonSerializerOptions options)
    {
        // Preserve the runtime concrete type so its full property set round-trips. The corresponding
        // Read consults OutputOptionsRegistry.TypeOf(key) to pick the right type.
        writer.WriteStartObject();
        foreach (var (key, entry) in value)
        {
            writer.WritePropertyName(key);
            // Serialises with the runtime type so subclass properties are written. Whether the key
            // is registered is not checked here.
            JsonSerializer.Serialize(writer, entry, entry.GetType(), options);
        }

        writer.WriteEndObject();
    }
}
