/*
 * A System.Text.Json converter that reads RegressionStartValueRules from either an integer token
 * or a case-insensitive name string, and writes it back as a string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.Regression;
public sealed class StringOrIntConverter : JsonConverter<RegressionStartValueRules>
{
    /// <summary>
    /// An integer is cast without checking that it names a defined member, and a number outside the
    /// Int32 range falls through to the final exception.
    /// </summary>
    public override RegressionStartValueRules Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Accept numeric tokens
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int i))
            return (RegressionStartValueRules)i;

        // Accept string enum values
        if (reader.TokenType == JsonTokenType.String)
        {
            string s = reader.GetString();
            // Enum.TryParse also accepts numeric strings such as "2".
            if (Enum.TryParse<RegressionStartValueRules>(s, ignoreCase: true, out var v))
                return v;

            throw new JsonException($"Unknown RegressionStartValueRules name: '{s}'");
        }

        // Any other token, such as null or a boolean, is rejected.
        throw new JsonException($"Unexpected token {reader.TokenType} for RegressionStartValueRules");
    }

    /// <summary>
    /// ToString yields digits for undefined values, which Read's string path still parses.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        RegressionStartValueRules value,
        JsonSerializerOptions options)
    {
        // Write back as a string for readability
        writer.WriteStringValue(value.ToString());
    }
}
