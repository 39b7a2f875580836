using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotting;
using Dortetro.GraphicPlots.Plotting.Factories;
using Dortetro.Output.Media;
using Xunit;

namespace ObtaRen.Tests.GraphicPlots;

/// <summary>One spec per plot type, built from a few hand-checked values.</summary>
public class PlotFactoryTests
{
    private static readonly ColorSchemeSpec Scheme = new("t", "Test", RgbColor.FromRgb(0, 0, 0), RgbColor.FromRgb(0, 0, 0),
        RgbColor.FromRgb(255, 255, 255), new[] { RgbColor.FromRgb(255, 0, 0), RgbColor.FromRgb(0, 0, 255) });

    // Series A: (1,2) (2,4) (3,5), rows 0-2; series B: (1,1) (2,3) (3,2), rows 3-5.
    private static readonly ScatterPointSeries[] TwoSeries =
    {
        new("A", new[] { new ScatterPoint(1, 2, 0), new ScatterPoint(2, 4, 1), new ScatterPoint(3, 5, 2) }),
        new("B", new[] { new ScatterPoint(1, 1, 3), new ScatterPoint(2, 3, 4), new ScatterPoint(3, 2, 5) }),
    };
    private static readonly BarPointSeries[] Bars = { new("A", new[] { new BarPoint(0, 3, 0), new BarPoint(1, 5, 1) }) };
    // One group with the values 1, 2, 3, 4, 10 (rows 0-4): median 3, quartiles 2 and 4, mean 4.
    private static readonly BoxNumericalSeries[] Group =
        { new("A", new[] { new BoxSubGroup(0, new double[] { 1, 2, 3, 4, 10 }, new[] { 0, 1, 2, 3, 4 }) }) };
    private static readonly SplomData Dims = new(new[] { new SplomDimension("u", new double[] { 1, 2, 3 }), new SplomDimension("v", new double[] { 3, 1, 2 }) });

    private static (PlotSpec Spec, JsonElement Root) Build(IPlotSpecFactory factory, TestPlotDataSource source,
        Func<PlotSpecContext, PlotSpecContext>? with = null)
    {
        var context = new PlotSpecContext(
            new GraphicPlotData(factory.PlotType, new[] { "a" }, MultiCategoriesAxisAssignments.MixDefault, "Plot"), source, Scheme);
        var spec = factory.Build(with is null ? context : with(context));
        return (spec, JsonDocument.Parse(spec.PlotlyJson).RootElement.Clone());
    }

    private static JsonElement Trace(JsonElement root, int i) => root.GetProperty("data")[i];
    private static double[] Nums(JsonElement e) => e.EnumerateArray().Select(v => v.GetDouble()).ToArray();
    private static string?[] Strs(JsonElement e) => e.EnumerateArray().Select(v => v.GetString()).ToArray();
    private static string? Str(JsonElement e, string name) => e.GetProperty(name).GetString();

    [Fact]
    public void AreaChart_fills_each_series_to_zero()
    {
        var (_, root) = Build(new PortablePlotlyAreaChartFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal("tozeroy", Str(Trace(root, 0), "fill"));
        Assert.Equal(new double[] { 2, 4, 5 }, Nums(Trace(root, 0).GetProperty("y")));
        Assert.Equal(new double[] { 3, 4, 5 }, Nums(Trace(root, 1).GetProperty("customdata")));
    }

    [Fact]
    public void BarPlot_draws_bars_with_rows_and_padded_y_range()
    {
        var (spec, root) = Build(new PortablePlotlyBarPlotFactory(), new TestPlotDataSource { Bars = Bars });
        Assert.Equal("bar", Str(Trace(root, 0), "type"));
        Assert.Equal(new double[] { 3, 5 }, Nums(Trace(root, 0).GetProperty("y")));
        Assert.Equal(new double[] { 0, 1 }, Nums(Trace(root, 0).GetProperty("customdata")));
        Assert.Equal(5.25, spec.Axes.YMax, 9); // 5 + 5% of the span 0..5

        // Sorted by value the bars run 5, 3, and their rows follow them.
        var (_, sorted) = Build(new PortablePlotlyBarPlotFactory(), new TestPlotDataSource { Bars = Bars }, c => c with { Bar = new BarOptions(SortByValue: true) });
        Assert.Equal(new double[] { 5, 3 }, Nums(Trace(sorted, 0).GetProperty("y")));
        Assert.Equal(new double[] { 1, 0 }, Nums(Trace(sorted, 0).GetProperty("customdata")));
    }

    [Fact]
    public void BarPlot_horizontal_puts_the_value_range_on_the_x_axis()
    {
        var (_, root) = Build(new PortablePlotlyBarPlotFactory(), new TestPlotDataSource { Bars = Bars }, c => c with { Bar = new BarOptions(HorizontalBars: true) });
        var layout = root.GetProperty("layout");
        Assert.Equal(new[] { 0, 5.25 }, Nums(layout.GetProperty("xaxis").GetProperty("range")));
        Assert.False(layout.GetProperty("yaxis").TryGetProperty("range", out _));
    }

    [Fact]
    public void BarScatter_overlays_the_raw_points_on_the_bars()
    {
        var (_, root) = Build(new PortablePlotlyBarScatterPlotFactory(), new TestPlotDataSource { Bars = Bars, Boxes = Group });
        Assert.Equal("bar", Str(Trace(root, 0), "type"));
        Assert.Equal("markers", Str(Trace(root, 1), "mode"));
        Assert.Equal(new double[] { 1, 2, 3, 4, 10 }, Nums(Trace(root, 1).GetProperty("y")));
    }

    [Fact]
    public void Beeswarm_places_one_marker_per_value()
    {
        var (_, root) = Build(new PortablePlotlyBeeswarmPlotFactory(), new TestPlotDataSource { Boxes = Group });
        Assert.Equal("markers", Str(Trace(root, 0), "mode"));
        Assert.Equal(new double[] { 1, 2, 3, 4, 10 }, Nums(Trace(root, 0).GetProperty("y")));
        Assert.Equal(new double[] { 0, 1, 2, 3, 4 }, Nums(Trace(root, 0).GetProperty("customdata")));
    }

    [Fact]
    public void BoxPlot_reports_quartiles_and_mean_in_the_hover()
    {
        var (_, root) = Build(new PortablePlotlyBoxPlotFactory(), new TestPlotDataSource { Boxes = Group });
        Assert.Equal("box", Str(Trace(root, 0), "type"));
        var hover = Str(Trace(root, 1), "hovertemplate")!;
        Assert.Contains("Median = 3", hover);
        Assert.Contains("Q1 = 2", hover);
        Assert.Contains("Q3 = 4", hover);
        Assert.Contains("Mean = 4", hover);
    }

    [Fact]
    public void BubblePlot_sizes_markers_per_point()
    {
        var src = new TestPlotDataSource { Bubbles = new[] { new BubblePointSeries("A", new[] { new BubblePoint(1, 2, 10, 0), new BubblePoint(2, 3, 20, 1) }) } };
        var (_, root) = Build(new PortablePlotlyBubblePlotFactory(), src);
        Assert.Equal(new double[] { 1, 2 }, Nums(Trace(root, 0).GetProperty("x")));
        Assert.Equal(new double[] { 10, 20 }, Nums(Trace(root, 0).GetProperty("marker").GetProperty("size")));
    }

    [Fact]
    public void CircularBar_maps_values_to_radius()
    {
        var (_, root) = Build(new PortablePlotlyCircularBarPlotFactory(), new TestPlotDataSource { Bars = Bars });
        Assert.Equal("barpolar", Str(Trace(root, 0), "type"));
        Assert.Equal(new double[] { 3, 5 }, Nums(Trace(root, 0).GetProperty("r")));
        Assert.Equal(2, Trace(root, 0).GetProperty("theta").GetArrayLength());
    }

    [Fact]
    public void Dendrogram_draws_links_and_labels_the_leaves()
    {
        var src = new TestPlotDataSource
        {
            Dendrogram = new DendrogramData(new[] { new DendrogramLink(new double[] { 5, 5, 15, 15 }, new double[] { 0, 1, 1, 0 }) },
                new double[] { 5, 15 }, new[] { "l1", "l2" }),
        };
        var (_, root) = Build(new PortablePlotlyDendrogramPlotFactory(), src);
        Assert.Equal(new double[] { 5, 5, 15, 15 }, Nums(Trace(root, 0).GetProperty("x")));
        var xaxis = root.GetProperty("layout").GetProperty("xaxis");
        Assert.Equal(new double[] { 5, 15 }, Nums(xaxis.GetProperty("tickvals")));
        Assert.Equal(new[] { "l1", "l2" }, Strs(xaxis.GetProperty("ticktext")));
    }

    [Fact]
    public void Density2D_pools_all_series_into_one_contour()
    {
        var (_, root) = Build(new PortablePlotlyDensity2DFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal("histogram2dcontour", Str(Trace(root, 0), "type"));
        Assert.Equal(new double[] { 1, 2, 3, 1, 2, 3 }, Nums(Trace(root, 0).GetProperty("x")));
        Assert.Equal(new double[] { 2, 4, 5, 1, 3, 2 }, Nums(Trace(root, 0).GetProperty("y")));
    }

    [Fact]
    public void DensityPlot_peaks_where_the_values_lie()
    {
        var (_, root) = Build(new PortablePlotlyDensityPlotFactory(), new TestPlotDataSource { Boxes = Group });
        var x = Nums(Trace(root, 0).GetProperty("x"));
        var y = Nums(Trace(root, 0).GetProperty("y"));
        var peak = x[Array.IndexOf(y, y.Max())];
        // Four of the five values lie in 1..4, so the estimated density is highest there.
        Assert.InRange(peak, 1, 4);
        Assert.True(x[0] < 1 && x[^1] > 10);
    }

    [Fact]
    public void ForestPlot_draws_estimates_and_a_zero_reference()
    {
        var (_, root) = Build(new PortablePlotlyForestPlotFactory(), new TestPlotDataSource { Bars = Bars });
        Assert.Equal(new double[] { 0, 0 }, Nums(Trace(root, 0).GetProperty("x")));
        Assert.Equal(new double[] { 3, 5 }, Nums(Trace(root, 1).GetProperty("x")));
        Assert.Equal(new double[] { 0, 1 }, Nums(Trace(root, 1).GetProperty("y")));
    }

    [Fact]
    public void Heatmap_keeps_the_matrix_and_its_range()
    {
        var src = new TestPlotDataSource
        {
            Matrix = new HeatmapMatrix(new IReadOnlyList<double>[] { new double[] { 1, 2 }, new double[] { 3, 4 } }, new[] { "c1", "c2" }, new[] { "r1", "r2" }, 1, 4),
        };
        var (_, root) = Build(new PortablePlotlyHeatmapFactory(), src);
        var t = Trace(root, 0);
        Assert.Equal(new double[] { 3, 4 }, Nums(t.GetProperty("z")[1]));
        Assert.Equal(1, t.GetProperty("zmin").GetDouble());
        Assert.Equal(4, t.GetProperty("zmax").GetDouble());
    }

    [Fact]
    public void Histogram_counts_values_per_bin()
    {
        var (_, root) = Build(new PortablePlotlyHistogramFactory(), new TestPlotDataSource { Boxes = Group });
        var t = Trace(root, 0);
        // Sturges: ceil(log2(5) + 1) = 4 bins of width (10 - 1) / 4 = 2.25 from 1.
        Assert.Equal(new[] { 2.125, 4.375, 6.625, 8.875 }, Nums(t.GetProperty("x")));
        Assert.Equal(new double[] { 3, 1, 0, 1 }, Nums(t.GetProperty("y")));
        Assert.Equal(new double[] { 0, 1, 2 }, Nums(t.GetProperty("customdata")[0]));
        Assert.Equal(new double[] { 4 }, Nums(t.GetProperty("customdata")[3]));
    }

    [Fact]
    public void LineChart_draws_one_coloured_line_per_series()
    {
        var (_, root) = Build(new PortablePlotlyLineChartFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal("lines+markers", Str(Trace(root, 0), "mode"));
        Assert.Equal(new double[] { 1, 3, 2 }, Nums(Trace(root, 1).GetProperty("y")));
        Assert.Equal("#0000FF", Str(Trace(root, 1).GetProperty("line"), "color"));
    }

    [Fact]
    public void LineChart_keeps_negative_values_in_range_when_a_value_is_missing()
    {
        var src = new TestPlotDataSource { Scatter = new[] { new ScatterPointSeries("A", new[] { new ScatterPoint(1, -2, 0), new ScatterPoint(2, double.NaN, 1), new ScatterPoint(3, 3, 2) }) } };
        var (spec, _) = Build(new PortablePlotlyLineChartFactory(), src);
        Assert.Equal(-2.25, spec.Axes.YMin, 9); // -2 less 5% of the span -2..3
    }

    [Fact]
    public void Lollipop_pairs_a_stem_with_a_head()
    {
        var (_, root) = Build(new PortablePlotlyLollipopPlotFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal("bar", Str(Trace(root, 0), "type"));
        Assert.Equal("markers", Str(Trace(root, 1), "mode"));
        Assert.Equal(Nums(Trace(root, 0).GetProperty("y")), Nums(Trace(root, 1).GetProperty("y")));
    }

    [Fact]
    public void ParallelPlot_gives_each_dimension_its_range()
    {
        var (_, root) = Build(new PortablePlotlyParallelPlotFactory(), new TestPlotDataSource { Splom = Dims });
        var dims = Trace(root, 0).GetProperty("dimensions");
        Assert.Equal("parcoords", Str(Trace(root, 0), "type"));
        Assert.Equal(new double[] { 1, 3 }, Nums(dims[1].GetProperty("range")));
        Assert.Equal(new double[] { 3, 1, 2 }, Nums(dims[1].GetProperty("values")));
    }

    [Fact]
    public void PieChart_keeps_slices_and_becomes_a_doughnut_with_options()
    {
        var src = new TestPlotDataSource { Slices = new[] { new PieSlice("a", 2, new[] { 0 }), new PieSlice("b", 6, new[] { 1, 2 }) } };
        var (_, pie) = Build(new PortablePlotlyPieChartFactory(), src);
        Assert.Equal(new double[] { 2, 6 }, Nums(Trace(pie, 0).GetProperty("values")));
        Assert.Equal(new double[] { 1, 2 }, Nums(Trace(pie, 0).GetProperty("customdata")[1]));
        Assert.False(Trace(pie, 0).TryGetProperty("hole", out _));

        var (spec, doughnut) = Build(new PortablePlotlyPieChartFactory(), src, c => c with { Doughnut = new DoughnutOptions(HoleFraction: 0.4) });
        Assert.Equal(PlotTypes.DoughnutChart, spec.PlotType);
        Assert.Equal(0.4, Trace(doughnut, 0).GetProperty("hole").GetDouble());
    }

    [Fact]
    public void Radar_closes_the_polygon()
    {
        var src = new TestPlotDataSource { Radar = new[] { new RadarSeries("A", new[] { "p", "q", "r" }, new double[] { 1, 2, 3 }) } };
        var (_, root) = Build(new PortablePlotlyRadarPlotFactory(), src);
        Assert.Equal(new double[] { 1, 2, 3, 1 }, Nums(Trace(root, 0).GetProperty("r")));
        Assert.Equal(new[] { "p", "q", "r", "p" }, Strs(Trace(root, 0).GetProperty("theta")));
    }

    [Fact]
    public void Ridgeline_ridge_starts_and_ends_on_its_baseline()
    {
        var (_, root) = Build(new PortablePlotlyRidgelinePlotFactory(), new TestPlotDataSource { Boxes = Group });
        var y = Nums(Trace(root, 0).GetProperty("y"));
        Assert.Equal(0, y[0]);
        Assert.Equal(0, y[^1]);
        Assert.True(y.Max() > 0);
    }

    [Fact]
    public void ScatterGroups_keeps_rows_per_group()
    {
        var (_, root) = Build(new PortablePlotlyScatterGroupsFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal("B", Str(Trace(root, 1), "name"));
        Assert.Equal(new double[] { 3, 4, 5 }, Nums(Trace(root, 1).GetProperty("customdata")));
    }

    [Fact]
    public void ScatterPlotMatrix_annotates_the_correlation()
    {
        var (_, root) = Build(new PortablePlotlyScatterPlotMatrixFactory(), new TestPlotDataSource { Splom = Dims });
        Assert.Equal("splom", Str(Trace(root, 0), "type"));
        // u = 1,2,3 and v = 3,1,2: covariance -1 over variances 2 and 2 gives r = -0.5.
        Assert.Equal("r=-0.50", Str(root.GetProperty("layout").GetProperty("annotations")[0], "text"));
    }

    [Fact]
    public void ScatterPoints_plots_x_against_y()
    {
        var (_, root) = Build(new PortablePlotlyScatterPointsFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal(new double[] { 1, 2, 3 }, Nums(Trace(root, 0).GetProperty("x")));
        Assert.Equal(new double[] { 2, 4, 5 }, Nums(Trace(root, 0).GetProperty("y")));
        Assert.Equal("#FF0000", Str(Trace(root, 0).GetProperty("marker"), "color"));
    }

    [Fact]
    public void ScatterPoints_keeps_rows_in_step_when_a_point_has_no_y()
    {
        var src = new TestPlotDataSource { Scatter = new[] { new ScatterPointSeries("A", new[] { new ScatterPoint(1, 2, 0), new ScatterPoint(2, double.NaN, 1), new ScatterPoint(3, 5, 2) }) } };
        var (_, root) = Build(new PortablePlotlyScatterPointsFactory(), src);
        Assert.Equal(new double[] { 1, 3 }, Nums(Trace(root, 0).GetProperty("x")));
        Assert.Equal(new double[] { 0, 2 }, Nums(Trace(root, 0).GetProperty("customdata")));
    }

    [Fact]
    public void StackedArea_sizes_the_axis_to_the_stacked_sum()
    {
        var (spec, root) = Build(new PortablePlotlyStackedAreaPlotFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal("one", Str(Trace(root, 1), "stackgroup"));
        Assert.Equal(7.35, spec.Axes.YMax, 9); // largest stack 5 + 2 = 7, plus 5%
    }

    [Fact]
    public void StackedBars_stack_in_the_layout()
    {
        var (_, root) = Build(new PortablePlotlyStackedBarPlotFactory(), new TestPlotDataSource { Bars = Bars });
        Assert.Equal("stack", Str(root.GetProperty("layout"), "barmode"));
        Assert.Equal(new double[] { 3, 5 }, Nums(Trace(root, 0).GetProperty("y")));
    }

    [Fact]
    public void StackedBars_in_percent_mode_span_the_hundred()
    {
        var (spec, _) = Build(new PortablePlotlyStackedBarPlotFactory(), new TestPlotDataSource { Bars = Bars }, c => c with { StackedBar = new StackedBarOptions(FullStacked: true) });
        Assert.Equal(105, spec.Axes.YMax, 9); // 100 plus 5%
    }

    [Fact]
    public void StreamPlot_normalises_to_percent()
    {
        var (spec, root) = Build(new PortablePlotlyStreamPlotFactory(), new TestPlotDataSource { Scatter = TwoSeries });
        Assert.Equal("percent", Str(Trace(root, 0), "groupnorm"));
        Assert.Equal(100, spec.Axes.YMax);
    }

    [Fact]
    public void Treemap_keeps_the_hierarchy()
    {
        var src = new TestPlotDataSource { Nodes = new[] { new TreemapNode("root", 10), new TreemapNode("k1", 4, "root"), new TreemapNode("k2", 6, "root") } };
        var (_, root) = Build(new PortablePlotlyTreemapPlotFactory(), src);
        var t = Trace(root, 0);
        Assert.Equal(new[] { "", "root", "root" }, Strs(t.GetProperty("parents")));
        Assert.Equal(new double[] { 10, 4, 6 }, Nums(t.GetProperty("values")));
        Assert.Equal("total", Str(t, "branchvalues"));
    }

    [Fact]
    public void Violin_draws_the_group_values()
    {
        var (_, root) = Build(new PortablePlotlyViolinPlotFactory(), new TestPlotDataSource { Boxes = Group });
        Assert.Equal("violin", Str(Trace(root, 0), "type"));
        Assert.Equal(new double[] { 1, 2, 3, 4, 10 }, Nums(Trace(root, 0).GetProperty("y")));
    }

    [Fact]
    public void Waffle_gives_each_slice_its_share_of_the_hundred_cells()
    {
        var src = new TestPlotDataSource { Waffle = new[] { new WaffleSlice("a", 25), new WaffleSlice("b", 75) } };
        var (_, root) = Build(new PortablePlotlyWaffleChartFactory(), src);
        var cells = Trace(root, 0).GetProperty("z").EnumerateArray().SelectMany(Nums).ToArray();
        Assert.Equal(100, cells.Length);
        Assert.Equal(25, cells.Count(c => c == 0));
        Assert.Equal("a: 25.0%", Str(root.GetProperty("layout").GetProperty("annotations")[0], "text"));
    }
}
