using System.Text.Json.Serialization;

namespace Dortetro.Output.Plots;

/// <summary>
/// Which Plotly axis an axis-scoped property targets.
/// </summary>
public enum AxisId
{
    /// <summary>
    /// Order matters to any code that stores these values as numbers, since this enum has no string
    /// converter.
    /// </summary>
    X,
    Y,
    SecondaryX,
    SecondaryY,
    /// <summary>3D scene axis.</summary>
    Z,
    /// <summary>Marker colour scale.</summary>
    Color,
    /// <summary>Marker size scale.</summary>
    Size,
}

/// <summary>
/// Where along the other axis this axis crosses.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AxisAlignmentMode
{
    /// <summary>
    /// Written as names in JSON, so renaming a member changes the saved form.
    /// </summary>
    Near,
    Far,
    Zero,
    Center,
}
