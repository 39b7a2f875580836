using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Per-trace options for <see cref="IGraphicCartesianPlot.Heatmap"/>.
/// </summary>
/// <param name="LowColor">Colorscale bottom color.</param>
/// <param name="MidColor">Colorscale midpoint color.</param>
/// <param name="HighColor">Colorscale top color.</param>
/// <param name="UseDivergingScale">When true, uses a diverging color scale.</param>
/// <param name="ShowCellValues">When true, paints the numeric value inside each cell. Default false.</param>
/// <param name="CellValueFormat">Numeric format string for cell-value labels. Default "F2".</param>
/// <param name="CellBorderThickness">Pixel thickness of per-cell borders.</param>
public sealed record HeatmapOptions(
    RgbColor? LowColor = null,
    RgbColor? MidColor = null,
    RgbColor? HighColor = null,
    bool UseDivergingScale = false,
    bool ShowCellValues = false,
    string CellValueFormat = "F2",
    double CellBorderThickness = 1.0);
