using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.GraphicPlots.Plotting;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable renderer for <see cref="PlotTypes.PlotlyForest"/>: point+error forest plot
/// with a vertical reference line at x=0 and a categorical Y axis.
/// </summary>
/// <remarks>
/// Category labels for the points come pre-resolved via <see cref="PlotSpecContext.CategoricalXLabels"/>.
/// </remarks>
public sealed class PortablePlotlyForestPlotFactory : IPlotSpecFactory
{
    // Vertical reference line sits at x = 0.
    private const double ReferenceValue = 0;

    public PlotTypes PlotType => PlotTypes.PlotlyForest;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);
        // The row mapping is built from the same series list that produced the traces, so both
        // share the reference-line-first order.
        var rowMapping = BuildRowMapping(assembled.DataSeries);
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

    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);
        // Same injection as in Build, so both entry points produce an identical spec.
        assembled.Spec.InjectFromRowMapping(BuildRowMapping(assembled.DataSeries));
        return assembled.Spec;
    }

    // ---- internals -------------------------------------------------------------------

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetBarNumericalSeries();

        // Per-series colour resolution: scheme SeriesColors cycled by series index,
        // falling back to a fixed steel blue when the scheme has none.
        var schemeColors = context.ColorScheme.SeriesColors;
        var resolvedColors = new RgbColor[dataSeries.Count];
        for (int i = 0; i < dataSeries.Count; i++)
        {
            // The index wraps around the scheme, so with 3 scheme colours series 3 reuses colour
            // 0. Colours are resolved by series index even for series that produce no trace, so
            // series metadata keeps the same colour per index.
            resolvedColors[i] = schemeColors.Count > 0
                ? schemeColors[i % schemeColors.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        var range = ComputeAxisRange(dataSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);
        // Swapped assignments: the data's X (categories) goes on the plotly Y axis and its
        // values on the plotly X axis.
        var plotlyYAxisTitle = xTitle;
        var plotlyXAxisTitle = yTitle;

        var layout = BuildLayout(context, range, plotlyXAxisTitle, plotlyYAxisTitle, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        // First trace is the dashed reference line at x=0.
        spec.Data.Add(BuildReferenceLine(range));

        for (int i = 0; i < dataSeries.Count; i++)
        {
            var trace = BuildSeriesTrace(dataSeries[i], resolvedColors[i], context.CategoricalXLabels);
            // Series with no plottable points add no trace, which shifts the index of every later
            // trace.
            if (trace is not null)
            {
                spec.Data.Add(trace);
            }
        }

        return new AssembledSpec(spec, dataSeries, resolvedColors, range, plotlyXAxisTitle, plotlyYAxisTitle, plotTitle);
    }

    /// <summary>
    /// X range derived from all series' Y extents ± 8% padding; Y range derived from X values ± 0.5 padding.
    /// </summary>
    private static AxisRange ComputeAxisRange(IReadOnlyList<BarPointSeries> dataSeries)
    {
        var nonEmpty = dataSeries.Where(s => s.Points is { Count: > 0 }).ToList();
        if (nonEmpty.Count == 0)
        {
            // With no points at all, a small default window around the origin still shows the
            // reference line.
            return new AxisRange(-1, 1, -0.5, 0.5);
        }

        // The reach of each whisker counts toward the range, and a missing error half falls back
        // to the point itself. A non-finite estimate counts as 0, where BuildSeriesTrace draws it.
        // NaN survives Max/Min here and is handled just below.
        double yMax = nonEmpty.Max(s => s.Points.Max(p =>
            (double.IsFinite(p.Y) ? p.Y : 0) + (double.IsNaN(p.PositiveErrorY) ? 0 : p.PositiveErrorY)));
        double yMin = nonEmpty.Min(s => s.Points.Min(p =>
            (double.IsFinite(p.Y) ? p.Y : 0) - (double.IsNaN(p.NegativeErrorY) ? 0 : p.NegativeErrorY)));

        if (double.IsNaN(yMax))
        {
            yMax = 1;
        }

        if (double.IsNaN(yMin))
        {
            yMin = -1;
        }

        // Anchor around 0 (reference line) and add 8% padding to both ends.
        yMax = Math.Max(yMax, ReferenceValue);
        yMin = Math.Min(yMin, ReferenceValue);
        double span = yMax - yMin;
        // If all values sit at 0, the span is zero; using 1 still gives visible padding.
        if (span == 0)
        {
            span = 1;
        }

        // Worked example: values from -0.4 to 1.6 give a span of 2.0, so the range becomes -0.56
        // to 1.76.
        yMax += span * 0.08;
        yMin -= span * 0.08;

        var allPoints = nonEmpty.SelectMany(s => s.Points).ToList();
        double xMax = allPoints.Max(p => p.X);
        double xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(xMax))
        {
            xMax = 0.5;
        }

        if (double.IsNaN(xMin))
        {
            xMin = -0.5;
        }

        // Categories get half a unit either side, so the outermost markers are not clipped.
        // Categories 0 to 3 give a range of -0.5 to 3.5.
        return new AxisRange(yMin, yMax, xMin - 0.5, xMax + 0.5);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (xTitle, yTitle, plotTitle) = context.DataSource.GetAxisTitles();
        // Null titles become empty strings, and BuildLayout then omits those titles altogether.
        return (xTitle ?? "", yTitle ?? "", plotTitle ?? "");
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle)
    {
        var scheme = context.ColorScheme;
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = ToHex(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = [range.XMin, range.XMax]
            },
            YAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                ShowLine = true,
                ShowGrid = false,
                Range = [range.YMin, range.YMax]
            }
        };

        // Categorical Y axis: tick at each category value with the category label.
        var categoricalLabels = context.CategoricalXLabels;
        // An empty or missing label map leaves plotly's automatic numeric ticks in place.
        if (categoricalLabels is { Count: > 0 })
        {
            // Ticks follow the dictionary's enumeration order, with no sorting.
            layout.YAxis!.TickVals = [];
            layout.YAxis.TickText = [];
            foreach (var kvp in categoricalLabels)
            {
                layout.YAxis.TickVals.Add(kvp.Key);
                layout.YAxis.TickText.Add(kvp.Value);
            }
        }

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = ToHex(scheme.HeaderColor) }
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
            Font = new PlotlyFont { Color = ToHex(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)"
        };

        return layout;
    }

    /// <summary>Dashed vertical reference line at x=0, spanning the Y axis extent.</summary>
    private static PlotlyTrace BuildReferenceLine(AxisRange range) => new()
    {
        Type = "scatter",
        Mode = "lines",
        Name = "Reference",
        X = new[] { ReferenceValue, ReferenceValue },
        Y = new[] { range.YMin, range.YMax },
        Line = new PlotlyLine { Color = "#888888", Width = 1, Dash = "dash" },
        HoverInfo = "skip",
        ShowLegend = false,
    };

    /// <summary>
    /// One markers trace per bar series: X = value, Y = category,
    /// hover text carries the category label (+ CI range + stats hover line).
    /// </summary>
    private static PlotlyTrace? BuildSeriesTrace(
        BarPointSeries series,
        RgbColor color,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        if (series.Points is not { Count: > 0 })
        {
            return null;
        }

        var xList = new List<double>(series.Points.Count);
        var yList = new List<double>(series.Points.Count);
        var errPlus = new List<double>(series.Points.Count);
        var errMinus = new List<double>(series.Points.Count);
        var hoverTexts = new List<string>(series.Points.Count);
        bool hasError = false;

        foreach (var p in series.Points)
        {
            // A point with a non-finite X has no category position, so it is dropped from the
            // trace entirely rather than plotted at a made-up place.
            if (double.IsNaN(p.X) || double.IsInfinity(p.X))
            {
                continue;
            }

            // The data's Y becomes the plotly X value. A non-finite estimate is drawn at 0, on the
            // reference line, so the point still shows.
            double xVal = double.IsNaN(p.Y) || double.IsInfinity(p.Y) ? 0 : p.Y;
            // Whiskers are drawn only when both error halves are present. A point with just one
            // half gets zero on both sides, so a half-interval is never shown.
            bool hasErr = !double.IsNaN(p.PositiveErrorY) && !double.IsNaN(p.NegativeErrorY);
            double err = hasErr ? p.PositiveErrorY : 0;
            double err2 = hasErr ? p.NegativeErrorY : 0;
            if (hasErr)
            {
                hasError = true;
            }

            // Category label: the injected label for the category value, else "Category N".
            string? categoryLabel = null;
            if (categoricalLabels is not null)
            {
                // The (int) cast truncates X, so a value like 2.7 looks up the label for category
                // 2.
                categoricalLabels.TryGetValue((int)p.X, out categoryLabel);
            }

            // The fallback keeps the original unrounded X, so 2.7 shows as "Category 2.7".
            categoryLabel ??= "Category " + p.X.ToString(CultureInfo.InvariantCulture);

            string hoverText = FormattableString.Invariant($"<b>{series.Name}</b><br>{categoryLabel}: {xVal:G6}");
            if (hasErr)
            {
                // The interval is estimate minus NegativeErrorY to estimate plus PositiveErrorY.
                // For example, 1.2 with errors 0.3 and 0.5 shows [0.9, 1.7].
                hoverText += FormattableString.Invariant($"<br>[{xVal - err2:G6}, {xVal + err:G6}]");
            }

            if (!string.IsNullOrEmpty(p.StatsHoverLine))
            {
                hoverText += $"<br>{p.StatsHoverLine}";
            }

            xList.Add(xVal);
            yList.Add(p.X);
            errPlus.Add(err);
            errMinus.Add(err2);
            hoverTexts.Add(hoverText);
        }

        if (xList.Count == 0)
        {
            return null;
        }

        string hex = ToHex(color);
        var trace = new PlotlyTrace
        {
            Type = "scatter",
            Mode = "markers",
            Name = series.Name,
            X = xList,
            Y = yList,
            Text = hoverTexts,
            HoverTemplate = "%{text}<extra></extra>",
            Marker = new PlotlyMarker
            {
                Color = hex,
                Size = 9,
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = 1 }
            }
        };

        // One point with a complete interval turns on error bars for the whole series; points
        // without one carry 0/0 and show no whisker.
        if (hasError)
        {
            trace.ErrorX = new PlotlyErrorBar
            {
                Type = "data",
                Visible = true,
                Array = errPlus,
                ArrayMinus = errMinus,
                Thickness = 1.5
            };
        }

        return trace;
    }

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
    /// Each series trace holds its series' points in source order, one row list per point. Series
    /// that produce no trace and points with a non-finite X are skipped here, as BuildSeriesTrace
    /// drops them, so point indices line up with the trace data.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BarPointSeries> dataSeries)
    {
        // trace index 0 is the reference line (no source row); later traces follow the series that produce a trace.
        var traces = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count + 1)
        {
            Array.Empty<IReadOnlyList<int>>(),
        };

        foreach (var series in dataSeries)
        {
            if (series.Points is not { Count: > 0 } || !series.Points.Any(p => double.IsFinite(p.X)))
            {
                continue;
            }

            var pointRows = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);
            if (series.Points is not null)
            {
                foreach (var p in series.Points)
                {
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X))
                    {
                        continue;
                    }

                    // A negative SourceRowIndex means the point has no source row, so it gets an
                    // empty list rather than an entry pointing at a row.
                    pointRows.Add(p.SourceRowIndex >= 0 ? new[] { p.SourceRowIndex } : Array.Empty<int>());
                }
            }

            traces.Add(pointRows);
        }

        return new PlotSpecRowMapping(traces);
    }

    /// <summary>
    /// A fully opaque colour becomes #RRGGBB; any transparency switches to rgba with alpha scaled
    /// to 0–1. InvariantCulture keeps the decimal point a dot regardless of the UI culture.
    /// </summary>
    private static string ToHex(RgbColor c) =>
        c.A >= 255
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
            : string.Create(CultureInfo.InvariantCulture, $"rgba({c.R},{c.G},{c.B},{c.A / 255.0:F2})");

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
