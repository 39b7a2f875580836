/*
 * Interface that a plotting component reads its chart data and labels from. Column types, units,
 * axis assignment, column names, axis titles, scatter series and the legend title have no default,
 * so every implementer supplies them. The other chart-specific getters return empty data by
 * default, so an implementer overrides only the chart kinds it supports.
 */
using Dortetro.DataTable.Enums;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting
{
    public interface IPlotDataSource
    {
        MultiCategoriesAxisAssignments MultiCategoriesAxisAssignment { get; }
        IReadOnlyList<ColumnDataTypes> ColumnDataTypes { get; }
        IReadOnlyDictionary<string, string> ColumnUnits { get; }

        IReadOnlyList<string> GetNamesFromNumericColumns();
        IReadOnlyList<string> GetNamesFromCategoricalColumns();
        (string, string, string) GetAxisTitles();
        IReadOnlyList<ScatterPointSeries> GetScatterNumericalSeries(int colorColumnIndex);
        string GetLegendTitle(IReadOnlyList<string> colorColumnRefs);

        public IReadOnlyList<BubblePointSeries> GetBubbleNumericalSeries()
            => Array.Empty<BubblePointSeries>();

        public IReadOnlyList<BarPointSeries> GetBarNumericalSeries()
            => Array.Empty<BarPointSeries>();

        public IReadOnlyList<WaffleSlice> GetWaffleSlices()
            => Array.Empty<WaffleSlice>();

        public IReadOnlyList<BoxNumericalSeries> GetBoxNumericalSeries()
            => Array.Empty<BoxNumericalSeries>();

        public IReadOnlyList<PieSlice> GetPieSlices()
            => Array.Empty<PieSlice>();

        public IReadOnlyList<TreemapNode> GetTreemapNodes()
            => Array.Empty<TreemapNode>();

        /// <summary>
        /// The default builds an instance from three empty arrays rather than returning null.
        /// </summary>
        public HeatmapMatrix GetHeatmapMatrix()
            => new(Array.Empty<IReadOnlyList<double>>(), Array.Empty<string>(), Array.Empty<string>());

        public SplomData GetSplomDimensions()
            => new(Array.Empty<SplomDimension>());

        public IReadOnlyList<RadarSeries> GetRadarSeries()
            => Array.Empty<RadarSeries>();

        /// <summary>
        /// As with the heatmap, the default is an object built from empty arrays, not null.
        /// </summary>
        public DendrogramData GetDendrogramLinks()
            => new(Array.Empty<DendrogramLink>(), Array.Empty<double>(), Array.Empty<string>());
    }
}
