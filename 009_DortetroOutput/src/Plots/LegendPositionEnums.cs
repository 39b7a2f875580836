using System.Text.Json.Serialization;

namespace Dortetro.Output.Plots;

/// <summary>
/// Legend horizontal placement (left-out / left / center / right / right-out).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LegendHorizontalPosition
{
    /// <summary>
    /// Stored by name in JSON, so saved legends depend on these names.
    /// </summary>
    LeftOutside,
    Left,
    Center,
    Right,
    RightOutside,
}

/// <summary>
/// Legend vertical placement (above-out / top / middle / bottom / below-out).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LegendVerticalPosition
{
    /// <summary>
    /// Stored by name in JSON, so saved legends depend on these names.
    /// </summary>
    TopOutside,
    Top,
    Center,
    Bottom,
    BottomOutside,
}
