/*
 * Turns a context's bar series and optional per-series box values into a Plotly bar chart with
 * jittered scatter points overlaid on the bars. Assemble is a pure function of the context: it
 * resolves colors, axis range, titles and layout, then appends traces in the order bar, overlay,
 * bar, overlay. BuildRowMapping repeats the same filtering rules to produce one row-index list per
 * trace in that same order, so the lists line up with the traces. Both public entry points inject
 * that mapping as custom data and enable brush selection before handing the spec on.
 */
using System.Globalization;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Builds a portable <see cref="PlotSpec"/> for bar + optional scatter overlay plots.
/// </summary>
public sealed class PortablePlotlyBarScatterPlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.BarScatter;

    /// <summary>
    /// Order matters: custom data and brush selection must be applied to the spec before ToJson, or
    /// the serialized JSON will not carry them.
    /// </summary>
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // The mapping is rebuilt from the same series lists Assemble used, so its trace count and
        // per-point order match spec.Data.
        var rowMapping = BuildRowMapping(assembled.BarSeries, assembled.BoxSeries, context);
        PlotlySpecCustomDataExtensions.InjectFromRowMapping(assembled.Spec, rowMapping);
        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);

        return new PlotSpec(
            PlotType: PlotTypes.BarScatter,
            PlotlyJson: assembled.Spec.ToJson(),
            Axes: new PlotSpecAxes(
                assembled.XTitle,
                assembled.YTitle,
                assembled.PlotTitle,
                assembled.Range.XMin, assembled.Range.XMax,
                assembled.Range.YMin, assembled.Range.YMax),
            Series: BuildSeriesMetadata(assembled.BarSeries, assembled.ResolvedColors),
            RowMapping: rowMapping,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Same math as Build, but returns the PlotlySpec directly.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Each call builds a fresh Random from the same seed, so this spec and the one from Build
        // get identical jitter positions.
        var assembled = Assemble(context);
        PlotlySpecCustomDataExtensions.InjectFromRowMapping(assembled.Spec, BuildRowMapping(assembled.BarSeries, assembled.BoxSeries, context));
        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);
        return assembled.Spec;
    }

    // -----------------------------------------------------------------
    // Spec assembly -- pure function of context
    // -----------------------------------------------------------------

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var barSeries = context.DataSource.GetBarNumericalSeries();
        var boxSeries = context.DataSource.GetBoxNumericalSeries();
        // Colors cycle by index: with 3 scheme colors and 5 series, series 3 and 4 reuse colors 0
        // and 1.
        var colors = context.ColorScheme.SeriesColors;

        // Resolve per-series colors -- cycle if fewer colors than series.
        var resolvedColors = new RgbColor[barSeries.Count];
        for (int i = 0; i < barSeries.Count; i++)
        {
            resolvedColors[i] = colors.Count > 0
                ? colors[i % colors.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        var range = ComputeAxisRange(barSeries, boxSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        // The same default options are built in BuildRowMapping; they must stay equal, or overlay
        // traces and their row mappings will disagree.
        var barScatter = context.BarScatter
            ?? new BarScatterOptions(true, 0.15, 8.0, 0.65, 42);

        var spec = new PlotlySpec { Layout = BuildLayout(context, range, xTitle, yTitle, plotTitle) };

        // One generator is shared across all series, so adding, removing or reordering a series
        // shifts the jitter of every later overlay.
        var rng = new Random(barScatter.JitterSeed);

        for (int i = 0; i < barSeries.Count; i++)
        {
            var color = resolvedColors[i];
            var trace = BuildBarTrace(barSeries[i], color, context.CategoricalXLabels);
            // A null trace is skipped rather than added, so spec.Data may hold fewer than two
            // traces per series.
            if (trace != null)
                spec.Data.Add(trace);

            if (barScatter.ShowScatterPoints)
            {
                var matchingBox = FindMatchingBoxSeries(boxSeries, barSeries[i].Name);
                var scatterTrace = BuildScatterOverlayTrace(
                    barSeries[i].Name, matchingBox, color, barScatter, rng, context.CategoricalXLabels);
                if (scatterTrace != null)
                    spec.Data.Add(scatterTrace);
            }
        }

        return new AssembledSpec(spec, barSeries, boxSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    private static AxisRange ComputeAxisRange(
        IReadOnlyList<BarPointSeries> barSeries,
        IReadOnlyList<BoxNumericalSeries> boxSeries)
    {
        var nonEmpty = barSeries.Where(s => s.Points != null && s.Points.Count > 0).ToList();
        if (nonEmpty.Count == 0)
        {
            // No plottable points; fall back to a unit range.
            return new AxisRange(0d, 1d, 0d, 1d);
        }

        // The top edge is the highest bar plus its upper error; a NaN error counts as no error.
        // For example, Y=10 with +2 gives 12.
        // A non-finite Y counts as 0, the height BuildBarTrace draws for it.
        var tops = nonEmpty.Max(s => s.Points.Max(p =>
            (double.IsFinite(p.Y) ? p.Y : 0d) + (double.IsNaN(p.PositiveErrorY) ? 0d : p.PositiveErrorY)));
        // With bars at 10 (+2) and -1 (-2), tops is 12 and bottoms is -3.
        var bottoms = nonEmpty.Min(s => s.Points.Min(p =>
            (double.IsFinite(p.Y) ? p.Y : 0d) - (double.IsNaN(p.NegativeErrorY) ? 0d : p.NegativeErrorY)));
        // A NaN error arm can still carry through Max and Min, so missing extremes fall back to 1
        // at the top and 0 at the bottom.
        if (double.IsNaN(tops)) tops = 1d;
        if (double.IsNaN(bottoms)) bottoms = 0d;

        // Bars anchor to zero; pin lower to 0 unless data is entirely negative.
        if (bottoms > 0d) bottoms = 0d;

        // Outliers from overlaid box series widen the window so overlay points stay visible.
        foreach (var box in boxSeries)
        {
            foreach (var sg in box.SubGroups ?? System.Array.Empty<BoxSubGroup>())
            {
                // Subgroups with no values are skipped, so they cannot move the window.
                if (sg.Values == null || sg.Values.Count == 0) continue;
                // Non-finite values are not drawn by BuildScatterOverlayTrace, so they are left out.
                var localMax = sg.Values.Where(double.IsFinite).DefaultIfEmpty(tops).Max();
                var localMin = sg.Values.Where(double.IsFinite).DefaultIfEmpty(bottoms).Min();
                if (localMax > tops) tops = localMax;
                if (localMin < bottoms) bottoms = localMin;
            }
        }

        var span = tops - bottoms;
        // A zero span, such as every bar at 0 with no error, is widened to 1 so padding still adds
        // room.
        if (span == 0d) span = 1d;
        tops += span * 0.05;
        // Padding is 5% of the span on top, but below only when the window dips under zero. For
        // tops 12 and bottoms -3, the span is 15 and the window becomes -3.75 to 12.75.
        if (bottoms < 0d) bottoms -= span * 0.05;

        // The X extremes come from bar points only; overlay jitter and box arguments are not
        // counted.
        var allPoints = nonEmpty.SelectMany(s => s.Points).ToList();
        var xMax = allPoints.Max(p => p.X);
        // NaN X values are filtered out before Min; if nothing remains, the NaN result falls back
        // to 0 below.
        var xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(xMax)) xMax = 1d;
        if (double.IsNaN(xMin)) xMin = 0d;

        return new AxisRange(xMin, xMax, bottoms, tops);
    }

    private static (string xTitle, string yTitle, string plotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (xt, yt, pt) = context.DataSource.GetAxisTitles();
        // Null titles become empty strings, which BuildLayout treats as "no title".
        return (xt ?? string.Empty, yt ?? string.Empty, pt ?? string.Empty);
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle)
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
            BarMode = "group",
            XAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
                ShowLine = true,
                ShowGrid = true
            },
            YAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = new List<double> { range.YMin, range.YMax }
            },
            Margin = new PlotlyMargin()
        };

        // Categorical labels are installed as tick positions on the X axis.
        var cat = context.CategoricalXLabels;
        // Each dictionary key becomes a tick position with its value as the label, in the
        // dictionary's enumeration order.
        if (cat != null && cat.Count > 0)
        {
            layout.XAxis!.TickVals = new List<double>();
            layout.XAxis.TickText = new List<string>();
            foreach (var kv in cat)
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
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colorScheme.HeaderColor) }
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colorScheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)"
        };

        return layout;
    }

    private static PlotlyTrace? BuildBarTrace(
        BarPointSeries series,
        RgbColor color,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        if (series.Points == null || series.Points.Count == 0) return null;

        var xs = new List<double>(series.Points.Count);
        var ys = new List<double>(series.Points.Count);
        var texts = new List<string>(series.Points.Count);
        var errorArr = new List<double>(series.Points.Count);
        var errorMinusArr = new List<double>(series.Points.Count);
        bool anyError = false;

        foreach (var p in series.Points)
        {
            // Points with a non-finite X are dropped entirely; BuildRowMapping skips them too so
            // indices stay aligned.
            if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
            // A non-finite Y is drawn as a zero-height bar rather than dropped, keeping the
            // point's slot in the trace.
            var y = double.IsNaN(p.Y) || double.IsInfinity(p.Y) ? 0d : p.Y;
            xs.Add(p.X);
            ys.Add(y);

            string categoryLabel = null;
            if (categoricalLabels != null)
                categoricalLabels.TryGetValue((int)p.X, out categoryLabel);
            if (categoryLabel == null)
                categoryLabel = "Category " + p.X.ToString(CultureInfo.InvariantCulture);

            // A point has error bars only if both arms are numbers; if either is NaN, both arms
            // are written as 0.
            var hasError = !double.IsNaN(p.PositiveErrorY) && !double.IsNaN(p.NegativeErrorY);
            var plusI = hasError ? p.PositiveErrorY : 0d;
            var minusI = hasError ? p.NegativeErrorY : 0d;
            errorArr.Add(plusI);
            errorMinusArr.Add(minusI);
            // Error bars appear only if at least one point has both arms and the series asks for
            // them.
            if (hasError) anyError = true;

            // Hover text is built per point with invariant culture and G6 formatting, so 1234567.8
            // shows as 1.23457E+06.
            texts.Add(FormattableString.Invariant($"<b>{series.Name}</b><br>{categoryLabel}: {y:G6}"));
        }

        if (xs.Count == 0) return null;

        var trace = new PlotlyTrace
        {
            Type = "bar",
            Name = series.Name,
            LegendGroup = series.Name,
            X = xs,
            Y = ys,
            Text = texts,
            TextPosition = "none",
            HoverTemplate = "%{text}<extra></extra>",
            Opacity = 0.7,
            Marker = new PlotlyMarker
            {
                Color = PlotlyColorFormatter.ToCss(color),
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = 0.5 }
            }
        };

        if (anyError && series.ShowErrorBars)
        {
            trace.ErrorY = new PlotlyErrorBar
            {
                Type = "data",
                Visible = true,
                Array = errorArr,
                ArrayMinus = errorMinusArr
            };
        }

        return trace;
    }

    private static PlotlyTrace? BuildScatterOverlayTrace(
        string seriesName,
        BoxNumericalSeries? matchingBox,
        RgbColor color,
        BarScatterOptions opts,
        Random rng,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        // No overlay is built when no box series has this bar series' name.
        if (matchingBox == null) return null;
        if (matchingBox.SubGroups == null || matchingBox.SubGroups.Count == 0) return null;

        // Jitter is applied in data space at trace-build time; the same seed yields the same positions.
        var ptsX = new List<double>();
        var ptsY = new List<double>();
        var texts = new List<string>();

        foreach (var sg in matchingBox.SubGroups)
        {
            if (sg.Values == null) continue;
            // A subgroup with a non-finite argument is skipped whole, since it has no X position.
            if (double.IsNaN(sg.Argument) || double.IsInfinity(sg.Argument)) continue;

            string categoryLabel = null;
            if (categoricalLabels != null)
                categoricalLabels.TryGetValue((int)sg.Argument, out categoryLabel);
            if (categoryLabel == null)
                categoryLabel = "Category " + sg.Argument.ToString(CultureInfo.InvariantCulture);

            foreach (var v in sg.Values)
            {
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                // Horizontal jitter bounded by opts.JitterAmount on either side.
                var jitter = (rng.NextDouble() - 0.5) * opts.JitterAmount * 2.0;
                // The point's X is the subgroup argument plus the jitter. Only X moves; Y keeps
                // the exact value.
                ptsX.Add(sg.Argument + jitter);
                ptsY.Add(v);
                texts.Add(FormattableString.Invariant($"<b>{seriesName}</b><br>{categoryLabel}: {v:G6}"));
            }
        }

        if (ptsX.Count == 0) return null;

        // Marker size and line width are resolved from the final point count, so denser overlays
        // can be sized differently from the base size in the options.
        var sizing = PointSizing.Resolve(
            pointCount: ptsX.Count,
            kind: PointPlotKind.BarScatterOverlay,
            defaultBase: opts.ScatterMarkerSize);

        var trace = new PlotlyTrace
        {
            Type = "scatter",
            Mode = "markers",
            Name = seriesName,
            LegendGroup = seriesName,
            ShowLegend = false,
            X = ptsX,
            Y = ptsY,
            Text = texts,
            HoverTemplate = "%{text}<extra></extra>",
            Opacity = opts.ScatterOpacity,
            Marker = new PlotlyMarker
            {
                Color = PlotlyColorFormatter.ToCss(color),
                Size = sizing.Base,
                Line = new PlotlyMarkerLine { Color = "#333333", Width = sizing.LineWidth }
            }
        };

        // The selection style is applied after the marker is set, using the same sizing result.
        PointSizing.ApplyDensityAwareSelectionStyle(trace, sizing);
        return trace;
    }

    private static BoxNumericalSeries? FindMatchingBoxSeries(
        IReadOnlyList<BoxNumericalSeries> boxSeries,
        string name)
    {
        foreach (var b in boxSeries)
        {
            // The comparison is ordinal and case-sensitive, and the first box series with the name
            // wins; later duplicates are never used.
            if (string.Equals(b.Name, name, StringComparison.Ordinal)) return b;
        }
        return null;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BarPointSeries> dataSeries,
        RgbColor[] colors)
    {
        var list = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
        {
            // The colors array is assumed to be at least as long as dataSeries; Assemble sizes it
            // to the bar series count.
            list.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        }
        return list;
    }

    /// <summary>
    /// Row mapping for drill-through / brush selection.
    ///
    /// For each series the bar trace entry is followed by its scatter-overlay entry
    /// (when scatter points are shown). Plotly point indices line up with the order points are
    /// appended to each trace.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(
        IReadOnlyList<BarPointSeries> barSeries,
        IReadOnlyList<BoxNumericalSeries> boxSeries,
        PlotSpecContext context)
    {
        var barScatter = context.BarScatter
            ?? new BarScatterOptions(true, 0.15, 8.0, 0.65, 42);

        // Capacity assumes up to two traces per series: one bar and one overlay.
        var traceRowIndices = new List<IReadOnlyList<IReadOnlyList<int>>>(barSeries.Count * 2);

        // Bar traces are listed only for series whose bar trace Assemble added, and bar points with
        // a NaN or infinite X are skipped here just as BuildBarTrace drops them.
        foreach (var bs in barSeries)
        {
            // Bar trace.
            var perPointRowIndices = new List<IReadOnlyList<int>>(bs.Points?.Count ?? 0);
            if (bs.Points != null)
            {
                foreach (var p in bs.Points)
                {
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
                    // A negative source row index means the point has no backing row; it gets an
                    // empty list instead, which keeps its position.
                    perPointRowIndices.Add(p.SourceRowIndex >= 0 ? new[] { p.SourceRowIndex } : System.Array.Empty<int>());
                }
            }
            // This mirrors BuildBarTrace returning null when no point survives, so no mapping
            // entry is made for a trace that was never added.
            if (perPointRowIndices.Count > 0)
                traceRowIndices.Add(perPointRowIndices);

            // Scatter-overlay trace.
            if (barScatter.ShowScatterPoints)
            {
                var matchingBox = FindMatchingBoxSeries(boxSeries, bs.Name);
                var overlayRowIndices = new List<IReadOnlyList<int>>();
                if (matchingBox?.SubGroups != null)
                {
                    foreach (var sg in matchingBox.SubGroups)
                    {
                        if (sg.Values == null) continue;
                        // This uses the same skip rules as BuildScatterOverlayTrace, so each kept
                        // value matches one appended overlay point.
                        if (double.IsNaN(sg.Argument) || double.IsInfinity(sg.Argument)) continue;
                        for (int i = 0; i < sg.Values.Count; i++)
                        {
                            if (double.IsNaN(sg.Values[i]) || double.IsInfinity(sg.Values[i])) continue;
                            // Values and SourceRowIndices are paired by position; a missing, short
                            // or negative index list yields an empty row set for that value.
                            var rows = sg.SourceRowIndices != null && i < sg.SourceRowIndices.Count && sg.SourceRowIndices[i] >= 0
                                ? new[] { sg.SourceRowIndices[i] }
                                : System.Array.Empty<int>();
                            overlayRowIndices.Add(rows);
                        }
                    }
                }
                // An empty overlay list is not added, matching BuildScatterOverlayTrace returning
                // null when no points survive.
                if (overlayRowIndices.Count > 0)
                    traceRowIndices.Add(overlayRowIndices);
            }
        }

        return new PlotSpecRowMapping(traceRowIndices);
    }

    /// <summary>
    /// Carries the assembled spec together with the inputs Build still needs, so series and colors
    /// are not fetched or resolved a second time.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BarPointSeries> BarSeries,
        IReadOnlyList<BoxNumericalSeries> BoxSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    /// <summary>
    /// Holds the padded Y window and the raw X extremes computed by ComputeAxisRange.
    /// </summary>
    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);
}
