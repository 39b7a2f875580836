using System.Globalization;
using System.Linq;
using System.Text;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;


namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Pure .NET box-and-whisker factory producing a Plotly.js spec.
/// </summary>
/// <remarks>
/// Each <see cref="BoxNumericalSeries"/> yields one Plotly box trace.  Every
/// value of the trace carries its <see cref="BoxSubGroup"/>'s category label
/// as X, so the series is split into one box per category and the series of
/// a chart are grouped side by side.  An extra hover-only trace per sub-group
/// shows that sub-group's full statistics.
/// </remarks>
public sealed class PortablePlotlyBoxPlotFactory : IPlotSpecFactory
{
	public PlotTypes PlotType => PlotTypes.Box;

	public PlotSpec Build(PlotSpecContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		var assembled = Assemble(context);
		// The row mapping is built from the same series list as the traces, so its outer index
		// lines up with the series order.
		var rowMapping = BuildRowMapping(assembled.DataSeries);

		// Wire the traces' customdata to the sub-groups' source-row arrays.
		assembled.Spec.InjectFromRowMapping(rowMapping);

		return new PlotSpec(
			PlotType: PlotTypes.Box,
			PlotlyJson: assembled.Spec.ToJson(),
			Axes: new PlotSpecAxes(
				XAxisTitle: assembled.XTitle,
				YAxisTitle: assembled.YTitle,
				PlotTitle: assembled.PlotTitle,
				XMin: assembled.Range.XMin,
				XMax: assembled.Range.XMax,
				YMin: assembled.Range.YMin,
				YMax: assembled.Range.YMax),
			Series: BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors),
			RowMapping: rowMapping,
			ColorScheme: context.ColorScheme);
	}

	/// <summary>
	/// Builds the <see cref="PlotlySpec"/> in-memory without full JSON serialisation.
	/// </summary>
	public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		var assembled = Assemble(context);
		assembled.Spec.InjectFromRowMapping(BuildRowMapping(assembled.DataSeries));
		return assembled.Spec;
	}

	// ── Pipeline pieces ────────────────────────────────────────────────────────

	private static AssembledSpec Assemble(PlotSpecContext context)
	{
		IReadOnlyList<BoxNumericalSeries> dataSeries = context.DataSource.GetBoxNumericalSeries();
		IReadOnlyList<RgbColor> schemeColors = context.ColorScheme.SeriesColors;

		var colors = new RgbColor[dataSeries.Count];
		// Scheme colours repeat cyclically when there are more series than colours. An empty
		// scheme falls back to a single fixed colour for every series.
		for (int i = 0; i < dataSeries.Count; i++)
			colors[i] = schemeColors.Count > 0
				? schemeColors[i % schemeColors.Count]
				: RgbColor.FromRgb(70, 130, 180);

		AxisRange range = ComputeAxisRange(dataSeries);
		(string xTitle, string yTitle, string plotTitle) = ResolveTitles(context);

		// When no box options are given, all points, notches and the mean/SD line are shown, with
		// no gap between boxes.
		var opts = context.Box ?? new BoxOptions(ShowAllPoints: true, Notched: true, ShowMeanLine: true, BoxGap: 0.0);
		PlotlyLayout layout = BuildLayout(context, range, xTitle, yTitle, plotTitle, opts);

		var spec = new PlotlySpec { Layout = layout };

		// One box trace per data series; its values are split into boxes by
		// their sub-group's category label.
		for (int si = 0; si < dataSeries.Count; si++)
		{
			PlotlyTrace? boxTrace = BuildBoxTrace(dataSeries[si], colors[si], opts, context.CategoricalXLabels);
			// Series without values add no trace, which shifts the index of every later trace.
			if (boxTrace != null) spec.Data.Add(boxTrace);
		}

		// Stats-only hover overlays (full sub-group statistics on hover).
		foreach (BoxNumericalSeries series in dataSeries)
			foreach (BoxSubGroup sg in series.SubGroups ?? Array.Empty<BoxSubGroup>())
			{
				PlotlyTrace? statsTrace = BuildStatsHoverTrace(series, sg, context.CategoricalXLabels);
				if (statsTrace != null) spec.Data.Add(statsTrace);
			}

		return new AssembledSpec(spec, dataSeries, colors, range, xTitle, yTitle, plotTitle);
	}

	/// <summary>
	/// Computes axis range from the box's FULL data (every value of every
	/// sub-group).  Whiskers are capped at 1.5 IQR but Plotly always draws
	/// outliers as individual points beyond the whiskers; using the
	/// sub-groups' Q1/Q3 here would clip every chart whose minimum/maximum
	/// sits past a sub-group's outlier fence.
	/// </summary>
	private static AxisRange ComputeAxisRange(IReadOnlyList<BoxNumericalSeries> dataSeries)
	{
		var allValues = dataSeries
			.SelectMany(s => s.SubGroups ?? Array.Empty<BoxSubGroup>())
			.Where(sg => sg.Values is { Count: > 0 })
			.SelectMany(sg => sg.Values)
			.ToList();

		if (allValues.Count == 0) return new AxisRange(0, 1, 0, 1);

		double max = allValues.Max();
		double min = allValues.Min();
		// The Y axis always includes zero when all the data is positive, so the boxes are measured
		// from a zero baseline.
		if (min > 0) min = 0;

		double range = max - min;
		// A zero span (all values equal at zero) would give zero padding, so a unit span is used
		// instead.
		if (range == 0) range = 1;

		// There is 5% headroom above the maximum, and 5% below only when the minimum is negative.
		// For example, values from -10 to 30 give a span of 40, so the axis runs from -12 to 32.
		max += range * 0.05;
		if (min < 0) min -= range * 0.05;

		// The X bounds count series rather than categories. They are reported in the axes metadata
		// only, since the layout sets no X range.
		return new AxisRange(XMin: 0, XMax: dataSeries.Count, YMin: min, YMax: max);
	}

	private static (string xTitle, string yTitle, string plotTitle) ResolveTitles(PlotSpecContext context)
	{
		var (xTitle, yTitle, plotTitle) = context.DataSource.GetAxisTitles();
		return (xTitle ?? string.Empty, yTitle ?? string.Empty, plotTitle ?? string.Empty);
	}

	private static PlotlyLayout BuildLayout(
		PlotSpecContext context, AxisRange range,
		string xTitle, string yTitle, string plotTitle, BoxOptions opts)
	{
		ColorSchemeSpec scheme = context.ColorScheme;
		string legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs) ?? "";

		var layout = new PlotlyLayout
		{
			Template = "plotly_white",
			PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
			PaperBgColor = "#ffffff",
			HoverMode = "closest",
			ShowLegend = true,
			BoxMode = "group",
			BoxGap = opts.BoxGap,
			Margin = new PlotlyMargin(),
			XAxis = new PlotlyAxis
			{
				Title = !string.IsNullOrEmpty(xTitle) ? new PlotlyTitle { Text = xTitle } : null,
				ShowLine = true,
				ShowGrid = true
			},
			YAxis = new PlotlyAxis
			{
				Title = !string.IsNullOrEmpty(yTitle) ? new PlotlyTitle { Text = yTitle } : null,
				ShowLine = true,
				ShowGrid = true,
				Range = [range.YMin, range.YMax]
			},
			Title = !string.IsNullOrEmpty(plotTitle)
				? new PlotlyTitle { Text = plotTitle, Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) } }
				: null,
			Legend = new PlotlyLegend
			{
				Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
				BgColor = "rgba(255,255,255,0.8)",
				Title = !string.IsNullOrEmpty(legendTitle) ? new PlotlyTitle { Text = legendTitle } : null
			}
		};

		// The traces carry category labels as X strings, so the X axis is
		// switched to a category axis when labels are supplied.
		if (context.CategoricalXLabels is { Count: > 0 })
			layout.XAxis.Type = "category";

		return layout;
	}

	/// <summary>
	/// Builds a Box trace for one data series' raw values.
	/// <para>
	/// Every value's X is its sub-group's category label (resolved from
	/// <see cref="BoxSubGroup.Argument"/>), so the trace draws one box per
	/// category.  Returns <c>null</c> when the series holds no values.
	/// </para>
	/// </summary>
	private static PlotlyTrace? BuildBoxTrace(
		BoxNumericalSeries series,
		RgbColor color,
		BoxOptions opts,
		IReadOnlyDictionary<int, string>? categoricalLabels)
	{
		if (series.SubGroups == null || series.SubGroups.Count == 0) return null;

		// One row per value, each carrying its sub-group's category label.
		var values = new List<double>();
		var xArr   = new List<string>();
		foreach (BoxSubGroup sg in series.SubGroups)
		{
			// Empty sub-groups contribute no category here, but they still keep a slot, with their
			// indices, in the row mapping.
			if (sg.Values == null || sg.Values.Count == 0) continue;

			string xLabel = ResolveCategoryLabel(sg.Argument, categoricalLabels);
			foreach (double value in sg.Values)
			{
				values.Add(value);
				xArr.Add(xLabel);
			}
		}

		if (values.Count == 0) return null;

		string cssColor   = PlotlyColorFormatter.ToCss(color);
		// The fill is the series colour at alpha 64/255, about 25%, so the outline stays stronger
		// than the fill.
		string fillColor  = PlotlyColorFormatter.ToRgba(color, 64 / 255.0);

		return new PlotlyTrace
		{
			Type         = "box",
			Name         = series.Name,
			Y            = values,
			X            = xArr,
			BoxPoints    = opts.ShowAllPoints ? "all" : "outliers",
			Jitter       = opts.ShowAllPoints ? 0.4 : 0.0,
			PointPos     = 0,
			Notched      = opts.Notched,
			BoxMean      = opts.ShowMeanLine ? "sd" : false,
			Marker       = new PlotlyMarker
			{
				Color   = cssColor,
				Size    = 4,
				Opacity = 0.5,
				Line    = new PlotlyMarkerLine { Color = "#ffffff", Width = 0.5 }
			},
			Line         = new PlotlyLine { Color = cssColor, Width = 1.5 },
			FillColor    = fillColor,
			HoverInfo    = "y+name",
		};
	}

	/// <summary>
	/// Builds a hover-only marker trace carrying a sub-group's full statistics
	/// (n, mean, median, quartiles, IQR, min/max, outlier count).  Anchored at
	/// the sub-group's category and the median height; <c>mode=markers</c> with
	/// an invisible 0.1-px marker keeps the tooltip active but the trace itself
	/// inert visually.
	/// </summary>
	private static PlotlyTrace? BuildStatsHoverTrace(
		BoxNumericalSeries series, BoxSubGroup subGroup, IReadOnlyDictionary<int, string>? categoricalLabels)
	{
		if (subGroup.Values == null || subGroup.Values.Count == 0) return null;

		string xLabel = ResolveCategoryLabel(subGroup.Argument, categoricalLabels);
		// Statistics supplied with the sub-group take precedence. The local computation is only a
		// fallback, and it uses a percentile rule that may differ from the one Plotly uses to draw
		// the box.
		BoxStatistics stats = subGroup.Statistics ?? ComputeStats(subGroup.Values);
		double iqr = stats.Quartile3 - stats.Quartile1;

		var hover = new StringBuilder();
		// The series name and label are inserted without HTML escaping, so any markup in them is
		// rendered by Plotly.
		hover.Append($"<b>{series.Name}</b> — {xLabel}<br>");
		hover.Append($"n = {subGroup.Values.Count}<br>");
		hover.Append(FormattableString.Invariant($"Mean = {stats.Mean:G6}<br>"));
		hover.Append(FormattableString.Invariant($"Median = {stats.Median:G6}<br>"));
		hover.Append(FormattableString.Invariant($"Q1 = {stats.Quartile1:G6}<br>"));
		hover.Append(FormattableString.Invariant($"Q3 = {stats.Quartile3:G6}<br>"));
		hover.Append(FormattableString.Invariant($"IQR = {iqr:G6}<br>"));
		hover.Append(FormattableString.Invariant($"Min = {stats.Min:G6}<br>"));
		hover.Append(FormattableString.Invariant($"Max = {stats.Max:G6}"));
		if (stats.Outliers != null && stats.Outliers.Count > 0)
			hover.Append("<br>Outliers = " + stats.Outliers.Count);
		// The empty extra tag suppresses Plotly's secondary trace-name box beside the tooltip.
		hover.Append("<extra></extra>");

		return new PlotlyTrace
		{
			Type      = "scatter",
			Mode      = "markers",
			X         = new List<string> { xLabel },
			Y         = new List<double> { stats.Median },
			ShowLegend = false,
			HoverTemplate = hover.ToString(),
			Marker    = new PlotlyMarker
			{
				Size    = 0.1,
				Opacity = 0.0,
			},
		};
	}

	/// <summary>
	/// Resolves a sub-group's numeric argument to its categorical X label.
	/// Falls back to <c>"Category &lt;n&gt;"</c> if the caller did not supply a
	/// map for that key.
	/// </summary>
	private static string ResolveCategoryLabel(double argument, IReadOnlyDictionary<int, string>? categoricalLabels)
	{
		// NaN or infinite arguments cannot be cast to a key, so they all share one placeholder
		// label and therefore one box.
		if (double.IsNaN(argument) || double.IsInfinity(argument))
			return "Category ?";

		// The cast truncates toward zero, so 2.9 and 2.0 both map to key 2, and -0.5 maps to 0.
		// Arguments outside the int range are not clamped by this conversion.
		int key = (int)argument;
		if (categoricalLabels != null && categoricalLabels.TryGetValue(key, out string? label))
			return label;
		return "Category " + key.ToString(CultureInfo.InvariantCulture);
	}

	private static BoxStatistics ComputeStats(IReadOnlyList<double> values)
	{
		// The input must be non-empty, because sorted[0] throws otherwise. The callers check this
		// first. Outliers are left empty here, so fallback statistics never show an outlier count.
		double[] sorted = values.OrderBy(v => v).ToArray();
		double min = sorted[0];
		double max = sorted[^1];
		double mean = sorted.Average();
		double median = Percentile(sorted, 0.5);
		double q1 = Percentile(sorted, 0.25);
		double q3 = Percentile(sorted, 0.75);
		return new BoxStatistics(min, max, q1, q3, median, mean, Array.Empty<double>());
	}

	private static double Percentile(double[] sorted, double p)
	{
		// Only ComputeStats calls this, and it already requires at least one value. This guard
		// keeps the method total for any other caller.
		if (sorted.Length == 0) return 0;
		if (sorted.Length == 1) return sorted[0];

		// This uses linear interpolation between the closest ranks. For example, with 4 sorted
		// values and p = 0.25, the index is 0.75, so the result is 0.25 × sorted[0] + 0.75 ×
		// sorted[1].
		double index = p * (sorted.Length - 1);
		int lower = (int)Math.Floor(index);
		// The upper index is clamped for p = 1, where the index falls on the last element and frac
		// is 0.
		int upper = Math.Min(lower + 1, sorted.Length - 1);
		double frac = index - lower;
		return sorted[lower] * (1 - frac) + sorted[upper] * frac;
	}

	private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
		IReadOnlyList<BoxNumericalSeries> dataSeries, RgbColor[] colors)
	{
		var list = new List<PlotSpecSeries>(dataSeries.Count);
		for (int i = 0; i < dataSeries.Count; i++)
			list.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
		return list;
	}

	private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BoxNumericalSeries> dataSeries)
	{
		var outer = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
		foreach (BoxNumericalSeries series in dataSeries)
		{
			var inner = new List<IReadOnlyList<int>>(series.SubGroups?.Count ?? 0);
			if (series.SubGroups != null)
				foreach (BoxSubGroup sg in series.SubGroups)
				{
					// Negative row indices are dropped.
					inner.Add(sg.SourceRowIndices is null
						? Array.Empty<int>()
						: sg.SourceRowIndices.Where(r => r >= 0).ToArray());
				}
			outer.Add(inner);
		}
		return new PlotSpecRowMapping(outer);
	}

	private readonly record struct AssembledSpec(
		PlotlySpec Spec,
		IReadOnlyList<BoxNumericalSeries> DataSeries,
		RgbColor[] ResolvedColors,
		AxisRange Range,
		string XTitle,
		string YTitle,
		string PlotTitle);

	private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);
}
