/*
 * Declares colour stops and the continuous scale built from them.
 */
using System.Collections.Generic;

namespace Dortetro.ColorSchemes.Domain;

/// <summary>
/// Record equality compares Position and Color by value.
/// </summary>
public record ColorStop(
    double Position,   // 0..1 along the scale
    string Color       // "#RRGGBB" or "#AARRGGBB"
);

/// <summary>
/// The constructor passes a null Description; under record equality, Stops is compared by list
/// reference, not by contents.
/// </summary>
public record ContinuousColorScale(
    string Id,
    string Name,
    ColorSchemeOrigin Origin,
    IReadOnlyList<ColorStop> Stops,
    bool IsDiverging
) : ColorSchemeDefinition(
    Id,
    Name,
    Description: null,
    Kind: ColorSchemeKind.Continuous,
    Origin
);
