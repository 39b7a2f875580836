/*
 * Declares a theme record that names thirteen plot-element colours on top of the shared scheme
 * base.
 */
namespace Dortetro.ColorSchemes.Domain;

/// <summary>
/// The constructor passes a null Description; positional members are init-only, so a change means
/// making a copy with a with-expression.
/// </summary>
public record PlotTheme(
    string Id,
    string Name,
    ColorSchemeOrigin Origin,
    string PlotBackgroundColor,
    string AxesTitlesColor,
    string AxesLabelsColor,
    string AxesLinesColor,
    string AxesTicksColor,
    string LegendTextColor,
    string LegendTitlesColor,
    string TitlesColor,
    string SubtitlesColor,
    string GridLinesMajorColor,
    string GridLinesMinorColor,
    string LegendBackgroundColor,
    string LegendKeysColor

) : ColorSchemeDefinition(
    Id,
    Name,
    Description: null,
    Kind: ColorSchemeKind.Continuous,
    Origin
);
