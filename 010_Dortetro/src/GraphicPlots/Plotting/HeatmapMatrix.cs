using System.Collections.Generic;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// A precomputed N×M value matrix for a heatmap, with its axis labels.
/// </summary>
/// <param name="Z">
/// Outer index = y-row, inner index = x-column.
/// </param>
/// <param name="XLabels">Labels for the inner index (M entries).</param>
/// <param name="YLabels">Labels for the outer index (N entries).</param>
/// <param name="MinValue">Lower bound of the colorscale domain. Default 0.</param>
/// <param name="MaxValue">Upper bound of the colorscale domain. Default 1.</param>
/// <param name="IsCorrelationMatrix">When true, the matrix holds correlation values.</param>
/// <param name="Cells">
/// Optional per-cell annotations. Null when not applicable.
/// </param>
/// <param name="CellRowIndices">
/// Optional 3-deep index of source-row indices per cell. Null when not applicable.
/// </param>
public sealed record HeatmapMatrix(
    IReadOnlyList<IReadOnlyList<double>> Z,
    IReadOnlyList<string> XLabels,
    IReadOnlyList<string> YLabels,
    double MinValue = 0.0,
    double MaxValue = 1.0,
    bool IsCorrelationMatrix = false,
    IReadOnlyList<HeatmapCellAnnotation>? Cells = null,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<int>>>? CellRowIndices = null);
