using System;
using System.Collections.Generic;
using Dortetro.DataTable.Enums;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotting;

namespace ObtaRen.Tests.GraphicPlots;

/// <summary>A table's data as the plot factories read it, filled per test.</summary>
internal sealed class TestPlotDataSource : IPlotDataSource
{
    /// <summary>
    /// Every collection defaults to empty, so a test fills only what its factory reads.
    /// </summary>
    public IReadOnlyList<ScatterPointSeries> Scatter { get; init; } = Array.Empty<ScatterPointSeries>();
    public IReadOnlyList<BarPointSeries> Bars { get; init; } = Array.Empty<BarPointSeries>();
    public IReadOnlyList<BoxNumericalSeries> Boxes { get; init; } = Array.Empty<BoxNumericalSeries>();
    public IReadOnlyList<BubblePointSeries> Bubbles { get; init; } = Array.Empty<BubblePointSeries>();
    public IReadOnlyList<PieSlice> Slices { get; init; } = Array.Empty<PieSlice>();
    public IReadOnlyList<WaffleSlice> Waffle { get; init; } = Array.Empty<WaffleSlice>();
    public IReadOnlyList<TreemapNode> Nodes { get; init; } = Array.Empty<TreemapNode>();
    public IReadOnlyList<RadarSeries> Radar { get; init; } = Array.Empty<RadarSeries>();
    public HeatmapMatrix? Matrix { get; init; }
    public SplomData? Splom { get; init; }
    public DendrogramData? Dendrogram { get; init; }

    public MultiCategoriesAxisAssignments MultiCategoriesAxisAssignment => MultiCategoriesAxisAssignments.MixDefault;
    public IReadOnlyList<ColumnDataTypes> ColumnDataTypes => Array.Empty<ColumnDataTypes>();
    public IReadOnlyDictionary<string, string> ColumnUnits { get; } = new Dictionary<string, string>();
    /// <summary>
    /// The column names, axis titles and units are fixed and do not follow the data set on the
    /// instance.
    /// </summary>
    public IReadOnlyList<string> GetNamesFromNumericColumns() => new[] { "Y", "X" };
    public IReadOnlyList<string> GetNamesFromCategoricalColumns() => new[] { "Gruppe" };
    public (string, string, string) GetAxisTitles() => ("X", "Y", "Titel");
    /// <summary>
    /// The colour column index is ignored, and the same series come back for any index.
    /// </summary>
    public IReadOnlyList<ScatterPointSeries> GetScatterNumericalSeries(int colorColumnIndex) => Scatter;
    public string GetLegendTitle(IReadOnlyList<string> colorColumnRefs) => "";
    public IReadOnlyList<BubblePointSeries> GetBubbleNumericalSeries() => Bubbles;
    public IReadOnlyList<BarPointSeries> GetBarNumericalSeries() => Bars;
    public IReadOnlyList<WaffleSlice> GetWaffleSlices() => Waffle;
    public IReadOnlyList<BoxNumericalSeries> GetBoxNumericalSeries() => Boxes;
    public IReadOnlyList<PieSlice> GetPieSlices() => Slices;
    public IReadOnlyList<TreemapNode> GetTreemapNodes() => Nodes;
    /// <summary>
    /// An unset matrix, splom or dendrogram comes back empty, never null. The matrix is built
    /// without the min and max the heatmap test passes.
    /// </summary>
    public HeatmapMatrix GetHeatmapMatrix() => Matrix ?? new(Array.Empty<IReadOnlyList<double>>(), Array.Empty<string>(), Array.Empty<string>());
    public SplomData GetSplomDimensions() => Splom ?? new(Array.Empty<SplomDimension>());
    public IReadOnlyList<RadarSeries> GetRadarSeries() => Radar;
    public DendrogramData GetDendrogramLinks() => Dendrogram ?? new(Array.Empty<DendrogramLink>(), Array.Empty<double>(), Array.Empty<string>());
}
