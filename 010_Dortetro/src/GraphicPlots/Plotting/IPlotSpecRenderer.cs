using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Axis titles, plot title and axis ranges for a chart.
/// </summary>
public sealed record PlotSpecAxes(
	string XAxisTitle, string YAxisTitle, string PlotTitle,
	double XMin, double XMax, double YMin, double YMax);

/// <summary>
/// Represents one data series in a comparison or line chart.
/// </summary>
public sealed record PlotSpecSeries(
	string Name,
	RgbColor Color);

/// <summary>
/// Complete row mapping for all traces in a figure.
/// TraceToRows[traceIndex][seriesIndex] = matching row indices
/// </summary>
public sealed record PlotSpecRowMapping(IReadOnlyList<IReadOnlyList<IReadOnlyList<int>>> TraceToRows)
 {
	/// <summary> Gets a shared mapping that holds no traces. </summary>
	public static PlotSpecRowMapping Empty { get; } = new(new List<IReadOnlyList<IReadOnlyList<int>>>());
 }

/// <summary>
/// Radar/spider chart series - categorical comparison across multiple series.
/// </summary>
public sealed record RadarSeries(string Name, IReadOnlyList<string> Categories,
	IReadOnlyList<double> Values, string ColorHex = "");

/// <summary>
/// Marker settings for a scatter plot of groups.
/// </summary>
public sealed record ScatterGroupsOptions(double MarkerSize = 8.0, double MarkerOpacity = 1.0);

/// <summary>
/// Bar + Scatter overlay plot settings.
/// </summary>
public sealed record BarScatterOptions(
	bool ShowScatterPoints = true,
	double JitterAmount = 0.15,
	double ScatterMarkerSize = 8.0,
	double ScatterOpacity = 0.65,
	int JitterSeed = 42
);
