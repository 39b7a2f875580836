namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Kinds of point-based plots.
/// </summary>
public enum PointPlotKind
{
    /// <summary>
    /// The explicit values fix each kind's number, so reordering members does not change stored or
    /// serialized values.
    /// </summary>
    Scatter = 0,
    ScatterGroups = 1,
    Splom = 2,
    BarScatterOverlay = 3,
    Beeswarm = 4,
    Bubble = 5,
}
