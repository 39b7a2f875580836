/*
 * Lists nine mini plot kinds, from histograms and box plots to heatmaps.
 */
using System.Text.Json.Serialization;

namespace Dortetro.Output.Blocks;

public enum MiniPlotKind
{
    Histogram,
    BoxPlot,
    Bar,
    GroupMeans,
    EffectForest,
    ScatterFit,
    ResidualScatter,
    Heatmap,
    GroupedHistogram,
}
