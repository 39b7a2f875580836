/*
 * Writes RgbColor as a JSON string from ToHex and reads it back through RgbColor.FromHex; a JSON
 * null throws JsonException rather than yielding a color.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Output.Media;

internal sealed class RgbColorJsonConverter : JsonConverter<RgbColor>
{
    public override RgbColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => RgbColor.FromHex(reader.GetString() ?? throw new JsonException("Expected a hex color string, got null."));

    public override void Write(Utf8JsonWriter writer, RgbColor value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToHex());
}
