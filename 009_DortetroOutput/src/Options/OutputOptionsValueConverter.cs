using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Output.Options;

/// <summary>
/// Polymorphic single-value converter: serialises an <see cref="IPresentationOptions"/> instance
/// and its concrete runtime type so that round-trip through JSON preserves every property.
/// The wire format wraps the body in a one-entry object keyed by the options type-id so the
/// converter stays robust against action envelopes that pass through generic deserialisation.
/// </summary>
public sealed class OutputOptionsValueConverter : JsonConverter<IPresentationOptions>
{
    /// <summary>
    /// Wire format is {"&lt;typeId&gt;": &lt;body&gt;}. For example, {"PCA": {...}} reads as
    /// PCAOutputOptions. Exactly one property is expected, and a second one throws.
    /// </summary>
    public override IPresentationOptions? Read (
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType is JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType is not JsonTokenType.StartObject)
        {
            throw new JsonException("Expected object for IPresentationOptions value.");
        }

        if (!reader.Read() || reader.TokenType is not JsonTokenType.PropertyName)
        {
            throw new JsonException("Expected property name (typeId) inside IPresentationOptions value.");
        }

        // A null name becomes the empty string, which is never registered, so the body is skipped.
        var typeId = reader.GetString() ?? string.Empty;

        // Steps onto the body's first token so Skip or Deserialize starts at the value.
        if (!reader.Read())
        {
            throw new JsonException("Unterminated IPresentationOptions value.");
        }

        var concreteType = OutputOptionsRegistry.TypeOf(typeId);
        IPresentationOptions? value = null;

        if (concreteType is null)
        {
            // Unknown type → skip the body so the surrounding deserialiser carries on. The end
            // brace is consumed by the Skip call; we still need to read once more to advance
            // past EndObject of the outer wrapper.
            reader.Skip();
        }
        else
        {
            // A JSON null body yields a null result while the wrapper is still consumed.
            value = JsonSerializer.Deserialize(ref reader, concreteType, options) as IPresentationOptions;
        }

        // Moves past the body's last token. Anything other than the wrapper's closing brace, such
        // as a second typeId property, is rejected.
        if (!reader.Read() || reader.TokenType is not JsonTokenType.EndObject)
        {
            throw new JsonException("Expected end of IPresentationOptions value object.");
        }

        return value;
    }

    /// <summary>
    /// Writing is strict where reading is lenient: an unregistered runtime type throws rather than
    /// writing something that could not be read back.
    /// </summary>
    public override void Write (Utf8JsonWriter writer, IPresentationOptions value, JsonSerializerOptions options)
    {
        var typeId = OutputOptionsRegistry.IdOf(value);
        if (typeId is null)
        {
            throw new JsonException(
                $"IPresentationOptions instance of type {value.GetType().FullName} is not registered with OutputOptionsRegistry — call Register<T>(typeId, …) before serialising.");
        }

        writer.WriteStartObject();
        writer.WritePropertyName(typeId);
        // Serialises with the runtime type so all concrete properties are written inside the
        // wrapper.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
        writer.WriteEndObject();
    }
}
