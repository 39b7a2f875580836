/*
 * Font style and label alignment enums, written to JSON as member names rather than numbers by
 * JsonStringEnumConverter.
 */
using System.Text.Json.Serialization;

namespace Dortetro.Output.Plots;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FontStyleMode
{
    Normal,
    Italic,
    Oblique,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LabelAlignment
{
    Left,
    Center,
    Right,
}
