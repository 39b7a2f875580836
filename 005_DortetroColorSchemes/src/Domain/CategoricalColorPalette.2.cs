/*
 * Declares the categorical palette record, built on the shared scheme base.
 */
using System.Collections.Generic;

namespace Dortetro.ColorSchemes.Domain;

/// <summary>
/// The constructor passes the base a null Description and the Categorical kind.
/// </summary>
public record CategoricalColorPalette(
    string Id,
    string Name,
    ColorSchemeOrigin Origin,
    IReadOnlyList<string> Colors        // e.g., "#RRGGBB"
) : ColorSchemeDefinition(
    Id,
    Name,
    Description: null,
    Kind: ColorSchemeKind.Categorical,
    Origin
);
