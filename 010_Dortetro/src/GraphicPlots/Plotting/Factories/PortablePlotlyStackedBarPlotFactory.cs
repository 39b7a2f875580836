/*
 * Turns a data source's bar series into a Plotly stacked-bar spec and its plot metadata. Both
 * public builders call Assemble, which reads the series, gives them palette colors, computes axis
 * ranges and titles, builds the layout and adds a bar trace for each series that still has a
 * drawable point. They then build a row mapping that uses the same skip rules as the traces and
 * inject it into the spec. Build also wraps the spec JSON, axis bounds, series colors and mapping
 * in a PlotSpec.
 */
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;
using System.Globalization;
using System.Linq;

namespace Dortetro.GraphicPlots.Plotting.Factories;

public sealed class PortablePlotlyStackedBarPlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.StackedBars;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembly = Assemble(context);
        // §9.2 row mapping (Spec §3.4.3): map each rendered draw pos to its SourceRowIndex.
        var rowMapping = BuildRowMapping(assembly.DataSeries);
        // The mapping is indexed by trace and drawn point, so it leaves out a series whose trace
        // was dropped and points skipped for a non-finite X.
        assembly.Spec.InjectFromRowMapping(rowMapping);

        // Only the Y range reaches the Plotly layout, so XMin and XMax are reported here and
        // nowhere else.
        return new PlotSpec(
            PlotType: PlotTypes.StackedBars,
            PlotlyJson: assembly.Spec.ToJson(),
            Axes: new PlotSpecAxes(
                XAxisTitle: assembly.XTitle,
                YAxisTitle: assembly.YTitle,
                PlotTitle: assembly.PlotTitle,
                XMin: assembly.Range.XMin,
                XMax: assembly.Range.XMax,
                YMin: assembly.Range.YMin,
                YMax: assembly.Range.YMax),
            Series: BuildSeriesMetadata(assembly.DataSeries, assembly.ResolvedColors),
            RowMapping: rowMapping,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Runs the same assembly and row-mapping injection as Build, but returns the Plotly model
    /// itself instead of serialized JSON with metadata.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembly = Assemble(context);
        assembly.Spec.InjectFromRowMapping(BuildRowMapping(assembly.DataSeries));
        return assembly.Spec;
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetBarNumericalSeries();
        var colorScheme = context.ColorScheme;
        var paletteColors = colorScheme.SeriesColors;

        // Colors cycle through the palette by series index: with 3 palette colors, the series at
        // index 3 reuses the first color. An empty palette gives every series one fixed fallback
        // color.
        var resolvedColors = new RgbColor[dataSeries.Count];
        for (int i = 0; i < dataSeries.Count; i++)
        {
            resolvedColors[i] = paletteColors.Count > 0
                ? paletteColors[i % paletteColors.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        var range = ComputeAxisRange(dataSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);
        // A missing StackedBar option means a plain, non-percent stack with a bar gap of 0. In
        // percent mode YMin becomes -105 only when some running total went below zero, so
        // all-positive data starts at 0.
        var stackedOpts = context.StackedBar ?? new StackedBarOptions(false, 0d);
        // §3.6 percent normalization: stacks reach ±100, with the §6.3 5% padding.
        if (stackedOpts.FullStacked)
            range = range with { YMin = range.YMin < 0.0 ? -105.0 : 0.0, YMax = 105.0 };
        var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle, stackedOpts);

        var spec = new PlotlySpec { Layout = layout };
        // A series whose trace comes back null is not added, so spec.Data can hold fewer traces
        // than dataSeries has entries.
        for (int i = 0; i < dataSeries.Count; i++)
        {
            // X = category id, Y = per-category value of this series. Y = NaN
            // signals a gap.
            var trace = BuildBarTrace(dataSeries[i], resolvedColors[i], context.CategoricalXLabels);
            if (trace != null) spec.Data.Add(trace);
        }

        return new AssembledSpec(
            Spec: spec,
            DataSeries: dataSeries,
            ResolvedColors: resolvedColors,
            Range: range,
            XTitle: xTitle,
            YTitle: yTitle,
            PlotTitle: plotTitle);
    }

    /// <summary>
    /// Y bounds come from running stack totals per category and X bounds from the raw point X
    /// values. With no non-empty series the result is 0 to 1 on both axes.
    /// </summary>
    private static AxisRange ComputeAxisRange(IReadOnlyList<BarPointSeries> dataSeries)
    {
        // §6.3 fallback chain: ({0,1}, {0,1})
        var nonEmpty = dataSeries.Where(s => s.Points != null && s.Points.Count > 0).ToList();
        if (nonEmpty.Count == 0)
        {
            return new AxisRange(XMin: 0.0, XMax: 1.0, YMin: 0.0, YMax: 1.0);
        }

        var allCategories = nonEmpty
            .SelectMany(s => s.Points.Select(p => p.X))
            .Distinct()
            .ToList();

        // Both bounds start at 0, so the Y range always includes the baseline.
        double yMax = 0.0;
        double yMin = 0.0;
        foreach (var cat in allCategories)
        {
            // Bars stack in trace order, as barmode "stack" draws them, so every running total
            // bounds the stack. NaN and infinite Y count as 0.
            var sum = 0.0;
            // A point with NaN X never equals any category, so it adds to no stack. Example: one
            // category with Y values 3, -5, 4 in series order gives running totals 3, -2, 2, so
            // yMax is 3 and yMin is -2.
            foreach (var p in nonEmpty.SelectMany(s => s.Points.Where(p => p.X == cat)))
            {
                sum += (double.IsNaN(p.Y) || double.IsInfinity(p.Y)) ? 0.0 : p.Y;
                if (sum > yMax) yMax = sum;
                if (sum < yMin) yMin = sum;
            }
        }

        // If no total is positive, for example when all values are zero or negative, the top is
        // set to 1 so the axis does not collapse at 0.
        if (yMax <= 0.0) yMax = 1.0;
        // §6.3 5% padding above the tallest stack.
        var paddedYMax = yMax + (yMax * 0.05);
        // The padding also pushes a negative minimum 5% further down, so -2 becomes -2.1, while a
        // minimum of 0 stays 0.
        var paddedYMin = yMin + (yMin * 0.05);

        var allPoints = nonEmpty.SelectMany(s => s.Points).ToList();
        var xMax = allPoints.Max(p => p.X);
        // NaN X values are filtered out before Min. If none are left, the NaN default is replaced
        // by 0 below.
        var xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
        // If the maximum comes out NaN, X falls back to the 0 to 1 range.
        if (double.IsNaN(xMax)) xMax = 1.0;
        if (double.IsNaN(xMin)) xMin = 0.0;

        return new AxisRange(XMin: xMin, XMax: xMax, YMin: paddedYMin, YMax: paddedYMax);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (xTitle, yTitle, plotTitle) = context.DataSource.GetAxisTitles();
        // Null titles become empty strings, which BuildLayout treats as no title.
        return (xTitle ?? "", yTitle ?? "", plotTitle ?? "");
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle,
        StackedBarOptions opts)
    {
        var colorScheme = context.ColorScheme;
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(colorScheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            // Multi-trace, single Y per (cat, series): stack them.
            BarMode = "stack",
            // §3.6 FullStacked → percent normalization (each cat sums to 100).
            BarNorm = opts.FullStacked ? "percent" : null,
            // §3.6 Gap maps to plotly BarGap.
            BarGap = opts.BarGap,
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis { Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle }, ShowLine = true, ShowGrid = true },
            YAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = new List<double> { range.YMin, range.YMax },
            },
        };

        // §5.3: categorical X axis enumerates each unique label as its own tick.
        var labels = context.CategoricalXLabels;
        // Tick values and texts are added in the dictionary's enumeration order, one tick per
        // label key. Without labels, no tick lists are set.
        if (labels != null && labels.Count > 0)
        {
            layout.XAxis.TickVals = new List<double>();
            layout.XAxis.TickText = new List<string>();
            foreach (var kv in labels)
            {
                layout.XAxis.TickVals.Add(kv.Key);
                layout.XAxis.TickText.Add(kv.Value);
            }
        }

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colorScheme.HeaderColor) },
            };
        }
        // The legend is always shown, but it gets a title only when the data source returns a
        // non-empty one for the color columns.
        layout.Legend = new PlotlyLegend
        {
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colorScheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
        };

        return layout;
    }

    private static PlotlyTrace? BuildBarTrace(
        BarPointSeries series,
        RgbColor color,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        // A series with no points yields no trace.
        if (series.Points == null || series.Points.Count == 0) return null;

        var xs = new List<double>(series.Points.Count);
        var ys = new List<double>(series.Points.Count);
        var hoverText = new List<string>(series.Points.Count);

        foreach (var p in series.Points)
        {
            if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue; // unrepresentable category id
            var yRaw = p.Y;
            // A non-finite Y is stored as NaN, so the category keeps its slot but draws as a gap.
            var ySafe = (double.IsNaN(yRaw) || double.IsInfinity(yRaw)) ? double.NaN : yRaw;

            xs.Add(p.X);
            ys.Add(ySafe);

            string? label = null;
            // X is cast to int for the lookup, so X 2.7 looks up key 2. A missing key or a null
            // dictionary gives a label such as "Category 2.7".
            categoricalLabels?.TryGetValue((int)p.X, out label);
            label ??= $"Category {p.X.ToString(CultureInfo.InvariantCulture)}";

            // Values print in invariant culture with up to six significant digits, so 1234567
            // shows as 1.23457E+06.
            var hv = double.IsNaN(ySafe)
                ? $"<b>{series.Name}</b><br>{label}: (no data)"
                : FormattableString.Invariant($"<b>{series.Name}</b><br>{label}: {ySafe:G6}");
            hoverText.Add(hv);
        }

        // If every point had a non-finite X, the whole trace is dropped, and BuildRowMapping drops
        // the same series.
        if (xs.Count == 0) return null;

        // TextPosition "none" keeps the hover strings off the bars. The template shows only that
        // text, and the empty extra tag hides Plotly's secondary trace-name box.
        return new PlotlyTrace
        {
            Type = "bar",
            Name = series.Name,
            X = xs,
            Y = ys,
            Text = hoverText,
            TextPosition = "none",
            HoverTemplate = "%{text}<extra></extra>",
            Marker = new PlotlyMarker
            {
                Color = PlotlyColorFormatter.ToCss(color),
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = 0.5 },
            },
        };
    }

    /// <summary>
    /// Adds one entry for each input series, including series that produced no trace, each paired
    /// with the color at the same index.
    /// </summary>
    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BarPointSeries> dataSeries,
        RgbColor[] colors)
    {
        var metadata = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
        {
            metadata.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        }
        return metadata;
    }

    /// <summary>
    /// §9.2 row mapping (Spec §3.4.3): build a per-trace, per-draw-pos
    /// SourceRowIndex list, with the same skip rules as BuildBarTrace.
    /// Entries without a source row get an empty array.
    ///
    /// Cardinality: 1 SourceRow per draw position (categorical buckets are 1 row each).
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BarPointSeries> dataSeries)
    {
        // Per-series, per-draw-pos: 1 SourceRow (from BarPoint.SourceRowIndex).
        var ySeries = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (var series in dataSeries)
        {
            var sources = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);
            if (series.Points != null)
            {
                foreach (var p in series.Points)
                {
                    // Uses the same X skip as BuildBarTrace, so each entry lines up with a drawn
                    // bar.
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
                    // A negative SourceRowIndex marks a point with no source row and maps to an
                    // empty array.
                    sources.Add(p.SourceRowIndex >= 0
                        ? new[] { p.SourceRowIndex }
                        : System.Array.Empty<int>());
                }
            }
            // Series with no kept points are left out, matching the traces that BuildBarTrace
            // drops, so mapping index and trace index agree.
            if (sources.Count > 0) ySeries.Add(sources);
        }
        return new PlotSpecRowMapping(ySeries);
    }

    /// <summary>
    /// Carries Assemble's results so that Build can reuse the series, colors, range and titles
    /// without computing them again.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BarPointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);
}
