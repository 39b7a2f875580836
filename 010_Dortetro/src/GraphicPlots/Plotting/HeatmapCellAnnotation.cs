/*
 * Holds one heatmap cell's row, column, value and optional significance marker text.
 */
namespace Dortetro.GraphicPlots.Plotting;

public sealed record HeatmapCellAnnotation(int Row, int Column, double Value, string SignificanceStars = "");
