namespace Dortetro.ColorSchemes.Domain;

/// <summary>
/// Represents a plot theme with specific color settings for various plot elements.
/// </summary>
public sealed record PlotTheme(
    string Id,
    string Name,
    ColorSchemeOrigin Origin,
    string PaneHex,
    string HeaderHex,
    string LegendHex,

    string XAxisHex,
    string YAxisHex,

    string XAxisLabelHex,
    string YAxisLabelHex,

    string XAxisHeaderHex,
    string YAxisHeaderHex,

    string XGridLineHex,
    string YGridLineHex,

    string XMinorGridLineHex,
    string YMinorGridLineHex);
