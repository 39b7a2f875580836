/*
 * Turns a data source's numeric series into a Plotly stacked-area chart. Assemble reads the
 * series, gives each a colour, computes the y range from per-X cumulative sums, resolves titles,
 * builds the layout and adds one trace per series that still has points. Build and BuildPlotlySpec
 * both run Assemble, then derive a row mapping from the same series and inject it into the spec.
 * Build also packs the JSON, axes, series metadata and mapping into a PlotSpec. BuildStackedTrace
 * and BuildRowMapping must skip exactly the same series and points, or the mapping's indices stop
 * matching the traces.
 */
using System.Globalization;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Builds <see cref="Enums.PlotTypes.PortablePlotlyStackedAreaPlot"/> specs. Renders each numeric
/// series with <c>type: "scatter", mode: "lines"</c>, <c>stackgroup: "one"</c>, and a
/// <c>rgba(r,g,b,fillOpacity)</c> fill colour so the polygons stack on top of each other.
/// </summary>
public sealed class PortablePlotlyStackedAreaPlotFactory : IPlotSpecFactory
{
    /// <inheritdoc />
    public PlotTypes PlotType => PlotTypes.PortablePlotlyStackedAreaPlot;

    /// <inheritdoc />
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // The row mapping skips series that BuildStackedTrace dropped, so its outer index follows
        // the index of spec.Data.
        var rowMapping = BuildRowMapping(assembled.DataSeries);

        // This runs before ToJson below, so whatever the injection adds to the spec is part of the
        // serialized JSON.
        assembled.Spec.InjectFromRowMapping(rowMapping);

        return new PlotSpec(
            PlotType: PlotType,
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

    /// <inheritdoc />
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);
        // Same steps as Build, without the PlotSpec wrapper; the mapping is injected before the
        // spec is handed back.
        var rowMapping = BuildRowMapping(assembled.DataSeries);
        assembled.Spec.InjectFromRowMapping(rowMapping);
        return assembled.Spec;
    }

    /// <summary>Common spec-render pipeline shared by Build and BuildPlotlySpec.</summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<ScatterPointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var namedPoints = context.DataSource.GetScatterNumericalSeries(-1);
        var seriesColors = context.ColorScheme.SeriesColors;

        // One colour per source series, indexed like namedPoints rather than like spec.Data, so a
        // dropped trace does not shift the colours of the ones after it.
        var resolvedColors = new RgbColor[namedPoints.Count];
        // Scheme colours are reused in a cycle: with 3 scheme colours and 5 series, series take
        // scheme indices 0, 1, 2, 0, 1. A single fixed colour is used when the scheme has none.
        for (int i = 0; i < namedPoints.Count; i++)
            resolvedColors[i] = seriesColors.Count > 0
                ? seriesColors[i % seriesColors.Count]
                : RgbColor.FromRgb(70, 130, 180);

        var range = ComputeAxisRange(namedPoints);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        // When the context has no stacked-area options, the fill opacity defaults to 0.4.
        var stackedOpts = context.StackedArea
            ?? new StackedAreaOptions(FillOpacity: 0.4);

        var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        for (int i = 0; i < namedPoints.Count; i++)
        {
            // A null trace means the series had no finite X values; it is left out of spec.Data.
            var trace = BuildStackedTrace(namedPoints[i], resolvedColors[i], stackedOpts,
                context.CategoricalXLabels);
            if (trace is not null)
                spec.Data.Add(trace);
        }

        // This runs after all traces are added, so the helper sees the complete spec.
        DateAxisHelper.ApplyIfNeeded(spec, context.XAxisFormat);
        return new AssembledSpec(spec, namedPoints, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);

    /// <summary>
    /// Stacked-area y-axis range follows the cumulative sum across series per X, so the
    /// largest (and smallest) stacked total determines the bound. Per-point min/max would
    /// under-extend the range when the stacked total exceeds every single series value.
    /// </summary>
    private static AxisRange ComputeAxisRange(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        var nonEmpty = dataSeries.Where(s => s.Points is not null && s.Points.Count > 0).ToList();
        if (nonEmpty.Count == 0) return new AxisRange(0, 1, 0, 1);

        // The key is the exact X value, so only points whose X values are exactly equal stack;
        // each series adds its Y to the running total for that X.
        var cumulative = new Dictionary<double, double>();
        // Both bounds start at 0, so the y range always includes zero. They track every
        // intermediate running sum, not only the final totals.
        double minCum = 0, maxCum = 0;

        foreach (var series in nonEmpty)
        {
            foreach (var p in series.Points)
            {
                if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
                // A non-finite Y counts as 0, matching the value BuildStackedTrace plots for that
                // point.
                var value = (double.IsNaN(p.Y) || double.IsInfinity(p.Y)) ? 0 : p.Y;
                cumulative.TryGetValue(p.X, out var c);
                c += value;
                cumulative[p.X] = c;
                // Example: A = (1,2),(2,3) and B = (1,4),(2,-1) give totals 6 at X=1 and 2 at X=2,
                // so maxCum is 6 and minCum stays 0.
                if (c > maxCum) maxCum = c;
                if (c < minCum) minCum = c;
            }
        }

        // Reached when every point has a non-finite X; the fallback matches the one used for no
        // data.
        if (cumulative.Count == 0) return new AxisRange(0, 1, 0, 1);

        var rangeY = maxCum - minCum;
        // A flat total of zero would give no span, so 1 is used. That gives a top of 0.05 instead
        // of a zero-height axis.
        if (rangeY == 0) rangeY = 1;
        // 5% headroom is added above the top. The bottom is padded only when it is negative, so a
        // chart with no negative totals keeps its baseline at 0. In the example, the range becomes
        // 0 to 6.3.
        maxCum += rangeY * 0.05;
        if (minCum < 0) minCum -= rangeY * 0.05;

        double xMin = cumulative.Keys.Min();
        double xMax = cumulative.Keys.Max();
        return new AxisRange(xMin, xMax, minCum, maxCum);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (sourceXTitle, sourceYTitle, sourcePlotTitle) = context.DataSource.GetAxisTitles();
        var numericNames = context.DataSource.GetNamesFromNumericColumns();
        var categoricalNames = context.DataSource.GetNamesFromCategoricalColumns();

        // Without a source title, the y title joins all numeric column names, e.g. "Sales, Cost".
        string yTitle = !string.IsNullOrEmpty(sourceYTitle)
            ? sourceYTitle
            : numericNames.Count > 0 ? string.Join(", ", numericNames) : "";

        // The x title falls back to the first categorical column name only.
        string xTitle = !string.IsNullOrEmpty(sourceXTitle)
            ? sourceXTitle
            : categoricalNames.Count > 0 ? categoricalNames[0] : "";

        string plotTitle;
        // The fallbacks combine into, e.g., "Sales, Cost vs Region". With only a y title it is
        // used alone; with only an x title the plot stays untitled.
        if (!string.IsNullOrEmpty(sourcePlotTitle))
            plotTitle = sourcePlotTitle;
        else if (!string.IsNullOrEmpty(yTitle) && !string.IsNullOrEmpty(xTitle))
            plotTitle = $"{yTitle} vs {xTitle}";
        else if (!string.IsNullOrEmpty(yTitle))
            plotTitle = yTitle;
        else
            plotTitle = "";

        return (xTitle, yTitle, plotTitle);
    }

    /// <summary>
    /// Builds the layout: axis titles, grid lines, the stacked y-axis range, optional
    /// categorical x ticks, plot title and legend styled from the colour scheme.
    /// </summary>
    private static PlotlyLayout BuildLayout(
        PlotSpecContext context, AxisRange range,
        string xTitle, string yTitle, string plotTitle)
    {
        var colors = context.ColorScheme;
        // The colour scheme's pane colour becomes the plot area background.
        string foreColor = PlotlyColorFormatter.ToCss(colors.PaneColor);
        string legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = foreColor,
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin(),
        };

        layout.XAxis = new PlotlyAxis
        {
            Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
            ShowLine = true,
            ShowGrid = true,
        };

        // The y range is set explicitly from the stacked totals; the x axis is left to Plotly's
        // own range.
        layout.YAxis = new PlotlyAxis
        {
            Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
            ShowLine = true,
            ShowGrid = true,
            Range =
            [
                range.YMin,
                range.YMax,
            ],
        };

        // Discrete category ticks for integer X positions that carry a categorical label.
        var categoricalLabels = context.CategoricalXLabels;
        // Tick positions and labels are filled in the dictionary's enumeration order, so the two
        // lists stay pair-aligned.
        if (categoricalLabels is { Count: > 0 })
        {
            layout.XAxis.TickVals = [];
            layout.XAxis.TickText = [];
            foreach (var kv in categoricalLabels)
            {
                layout.XAxis.TickVals.Add(kv.Key);
                layout.XAxis.TickText.Add(kv.Value);
            }
        }

        if (!string.IsNullOrEmpty(plotTitle))
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colors.HeaderColor) },
            };

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colors.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
        };

        return layout;
    }

    /// <summary>
    /// Builds one stacked-area trace. All series share <c>stackgroup: "one"</c> so Plotly
    /// stacks the polygons.
    /// </summary>
    private static PlotlyTrace? BuildStackedTrace(
        ScatterPointSeries series, RgbColor color, StackedAreaOptions opts,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        if (series.Points is null || series.Points.Count == 0) return null;

        // The three lists grow together, one entry per kept point, so X, Y and hover text stay
        // index-aligned.
        var xs = new List<double>(series.Points.Count);
        var ys = new List<double>(series.Points.Count);
        var hover = new List<string>(series.Points.Count);

        foreach (var p in series.Points)
        {
            // Points with a non-finite X are dropped. BuildRowMapping applies the same test so its
            // entries line up with these lists.
            if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
            // A non-finite Y is plotted as 0 instead of being dropped, which keeps the point and
            // its row mapping entry.
            var y = (double.IsNaN(p.Y) || double.IsInfinity(p.Y)) ? 0 : p.Y;
            xs.Add(p.X);
            ys.Add(y);
            // Hover shows the categorical label for this X when one exists,
            // otherwise a generic "Category <x>" label.
            string? categoryLabel = null;
            // The cast truncates toward zero, so X = 2.7 looks up the label for 2.
            categoricalLabels?.TryGetValue((int)p.X, out categoryLabel);
            categoryLabel ??= "Category " + p.X.ToString(CultureInfo.InvariantCulture);
            // G6 keeps six significant digits, so 1234567.8 shows as 1.23457E+06. The series name
            // is inserted into the hover HTML as it is.
            hover.Add(FormattableString.Invariant($"<b>{series.Name}</b><br>{categoryLabel}: {y:G6}"));
        }
        // All points having a non-finite X also drops the series, just as BuildRowMapping skips an
        // empty inner list.
        if (xs.Count == 0) return null;

        var lineColor = PlotlyColorFormatter.ToCss(color);
        // The outline uses the solid colour, while the fill uses the same colour at the configured
        // opacity.
        var fillColor = PlotlyColorFormatter.ToRgba(color, opts.FillOpacity);

        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            Name = series.Name,
            X = xs,
            Y = ys,
            StackGroup = "one",
            FillColor = fillColor,
            Text = hover,
            HoverTemplate = "%{text}<extra></extra>",
            Line = new PlotlyLine { Color = lineColor, Width = 2 },
        };
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<ScatterPointSeries> dataSeries, RgbColor[] colors)
    {
        // One entry per source series, including series that got no trace, so indices follow the
        // colour array rather than spec.Data.
        var result = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
            result.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        return result;
    }

    /// <summary>
    /// One inner list per drawn trace and one entry per plotted point, skipping series and points
    /// that BuildStackedTrace drops; a negative SourceRowIndex maps to an empty list rather than
    /// being dropped, so positions stay aligned with the point order of each trace.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        var outer = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (var series in dataSeries)
        {
            var inner = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);
            if (series.Points is not null)
                foreach (var p in series.Points)
                {
                    // This must match the X filter in BuildStackedTrace, or the inner positions
                    // would drift from the trace's points.
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
                    // A point without a source row still gets an empty entry, so position k still
                    // refers to the trace's k-th point.
                    inner.Add(p.SourceRowIndex >= 0 ? [p.SourceRowIndex] : Array.Empty<int>());
                }
            // This mirrors the null returns of BuildStackedTrace, keeping the outer index aligned
            // with spec.Data.
            if (inner.Count == 0) continue;
            outer.Add(inner);
        }
        return new PlotSpecRowMapping(outer);
    }
}
