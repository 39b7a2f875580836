using Dortetro.DataTable.Enums;
using Dortetro.GraphicPlots.Plotting.Regression;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>Immutable bundle of everything a single plot-type builder needs.</summary>
public sealed record PlotSpecContext(
	GraphicPlotData Plot,
	IPlotDataSource DataSource,
	ColorSchemeSpec ColorScheme,
	IReadOnlyList<string>? ColorColumnRefs = null,
	IReadOnlyList<string>? XColumnRefs = null,
	IReadOnlyList<string>? GroupColumnRefs = null,
	ScatterRegressionOptions? ScatterRegression = null,
	IReadOnlyDictionary<int, string>? CategoricalXLabels = null,
	LollipopOptions? Lollipop = null,
	BubbleOptions? Bubble = null,
	BarOptions? Bar = null,
	StackedBarOptions? StackedBar = null,
	CircularBarOptions? CircularBar = null,
	WaffleOptions? Waffle = null,
	BoxOptions? Box = null,
	ViolinOptions? Violin = null,
	BeeswarmOptions? Beeswarm = null,
	RidgelineOptions? Ridgeline = null,
	PieOptions? Pie = null,
	DoughnutOptions? Doughnut = null,
	TreemapOptions? Treemap = null,
	HistogramOptions? Histogram = null,
	DensityPlotOptions? DensityPlot = null,
	Density2DOptions? Density2D = null,
	HeatmapOptions? Heatmap = null,
	AreaOptions? Area = null,
	StackedAreaOptions? StackedArea = null,
	StreamOptions? Stream = null,
	ScatterGroupsOptions? ScatterGroups = null,
	BarScatterOptions? BarScatter = null,
	SplomOptions? Splom = null,
	ParallelOptions? Parallel = null,
	RadarOptions? Radar = null,
	DendrogramOptions? Dendrogram = null,
	NumericFormat XAxisFormat = default,
	IReadOnlyList<int>? SourceRowIndices = null);
