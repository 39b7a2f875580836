/*
 * Converts OutputValue cells to and from JSON objects keyed by kind, with the scalar under "v" and
 * the p-value extras alongside it. Read gathers the properties into locals in any order and picks
 * a factory by kind only once the object closes. Write emits the same keys, and it leaves out
 * those whose absence Read already turns into the default.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Output.Values;

/// <summary>
/// Wire schema for OutputValue cells:
/// { "kind": "Double", "v": 0.05 }
/// { "kind": "String", "v": "BIASED" }
/// { "kind": "Missing" }                              // v omitted entirely
/// </summary>
public sealed class OutputValueJsonConverter : JsonConverter<OutputValue>
{
    public override OutputValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null cell reads as Missing rather than failing.
        if (reader.TokenType == JsonTokenType.Null)
            return OutputValue.Missing;
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException($"Expected StartObject for OutputValue, got {reader.TokenType}.");

        // OutputValue carries up to four optional fields beyond kind: "v" (the
        // scalar), "alpha" (PValue acceptance level), "hint" (PValue failure
        // hint) and "polarity". All four are read into locals first.
        OutputValueKind kind = OutputValueKind.Missing;
        double v = 0;
        long longV = 0;
        string str = null;
        bool boolV = false;
        double alpha = 0;
        string hint = null;
        var polarity = PValuePolarity.SignificantIsGood;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) break;
            // Each value is consumed right after its name, or by Skip for unknown keys, so at the
            // top of the loop the token is either a name or the closing brace.
            if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException("Expected property name.");

            string name = reader.GetString();
            reader.Read();

            switch (name)
            {
                case "kind":
                    // An unrecognised kind name turns the whole cell into Missing, whatever "v"
                    // holds.
                    if (!Enum.TryParse<OutputValueKind>(reader.GetString(), ignoreCase: true, out kind))
                        kind = OutputValueKind.Missing;
                    break;
                case "v":
                    // Integer tokens fill both longV and v, so {"kind":"Double","v":3} yields 3.0,
                    // and a Long cell keeps the exact integer even where the double copy rounds
                    // beyond 2^53.
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var l))
                    {
                        longV = l;
                        v = l;
                    }
                    else if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var d))
                    {
                        v = d;
                    }
                    else if (reader.TokenType == JsonTokenType.String)
                    {
                        // str is kept for String cells; the parse below matters only for the
                        // Double and PValue kinds.
                        str = reader.GetString();
                        // Non-finite doubles (NaN, Infinity) are written as strings.
                        if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var sd))
                            v = sd;
                    }
                    else if (reader.TokenType == JsonTokenType.True)
                    {
                        boolV = true;
                    }
                    else if (reader.TokenType == JsonTokenType.False)
                    {
                        boolV = false;
                    }
                    break;
                case "alpha":
                    // A missing or zero alpha is later replaced by 0.05 when the PValue is
                    // rebuilt.
                    if (reader.TokenType == JsonTokenType.Number)
                        alpha = reader.GetDouble();
                    break;
                case "hint":
                    if (reader.TokenType == JsonTokenType.String)
                        hint = reader.GetString();
                    break;
                case "polarity":
                    // An unparsable polarity name falls back to SignificantIsGood; a non-string
                    // token leaves the default untouched.
                    if (reader.TokenType == JsonTokenType.String
                        && !Enum.TryParse(reader.GetString(), ignoreCase: true, out polarity))
                        polarity = PValuePolarity.SignificantIsGood;
                    break;
                default:
                    // Skip consumes the whole value, including nested objects or arrays, so
                    // unknown keys don't derail the loop.
                    reader.Skip();
                    break;
            }
        }

        return kind switch
        {
            OutputValueKind.Double => OutputValue.FromDouble(v),
            OutputValueKind.Long => OutputValue.FromLong(longV),
            OutputValueKind.String => OutputValue.FromString(str),
            OutputValueKind.Bool => OutputValue.FromBool(boolV),
            // Map the "SignificantIsBad" polarity back onto the explicit
            // assumption factory; everything else goes through the standard
            // path.
            OutputValueKind.PValue => RebuildPValue(v, alpha == 0 ? 0.05 : alpha, hint, polarity),
            _ => OutputValue.Missing,
        };
    }

    private static OutputValue RebuildPValue(double raw, double alpha, string hint, PValuePolarity polarity)
        => polarity == PValuePolarity.SignificantIsBad
            ? OutputValue.FromAssumptionPValue(raw, alpha, hint)
            : OutputValue.FromPValueWithWarning(raw, alpha, hint);

    public override void Write(Utf8JsonWriter writer, OutputValue value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Kind is written by its enum name, which Read parses back case-insensitively.
        writer.WriteString("kind", value.Kind.ToString());
        switch (value.Kind)
        {
            case OutputValueKind.Double:
                WriteDoubleV(writer, value.Double);
                break;
            case OutputValueKind.Long:
                writer.WriteNumber("v", value.Long);
                break;
            case OutputValueKind.String:
                // A null string is written as empty, so it reads back as an empty string, not
                // null.
                writer.WriteString("v", value.String ?? string.Empty);
                break;
            case OutputValueKind.Bool:
                writer.WriteBoolean("v", value.Bool);
                break;
            case OutputValueKind.PValue:
                WriteDoubleV(writer, value.Double);
                writer.WriteNumber("alpha", value.PValueAlpha);
                // Polarity and hint are written only when they differ from what Read assumes when
                // they are absent.
                if (value.Polarity != PValuePolarity.SignificantIsGood)
                    writer.WriteString("polarity", value.Polarity.ToString());
                if (!string.IsNullOrEmpty(value.Hint))
                    writer.WriteString("hint", value.Hint);
                break;
            case OutputValueKind.Missing: 
                break; // no v key
        }
        writer.WriteEndObject();
    }

    private static void WriteDoubleV(Utf8JsonWriter writer, double d)
    {
        // Non-finite values go out as text such as "NaN" or "Infinity", since JSON numbers cannot
        // represent them; the string branch in Read parses them back.
        if (double.IsFinite(d))
            writer.WriteNumber("v", d);
        else
            writer.WriteString("v", d.ToString(CultureInfo.InvariantCulture));
    }
}
