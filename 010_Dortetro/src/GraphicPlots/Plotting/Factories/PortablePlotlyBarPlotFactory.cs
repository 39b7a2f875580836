using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

public sealed class PortablePlotlyBarPlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.PlotlyBarPlot;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // The row mapping keeps one entry per drawn trace and per drawn point, in bar order, so it
        // lines up with the traces.
        var rowMapping = BuildRowMapping(assembled.DataSeries, context.Bar?.SortByValue == true);

        // The mapping is injected before serialising, so the JSON carries the row data for each
        // bar.
        assembled.Spec.InjectFromRowMapping(rowMapping);

        return new PlotSpec(
            PlotType: PlotTypes.PlotlyBarPlot,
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
        assembled.Spec.InjectFromRowMapping(BuildRowMapping(assembled.DataSeries, context.Bar?.SortByValue == true));
        return assembled.Spec;
    }

    // =====================================================================
    //  Assembly
    // =====================================================================

    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BarPointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetBarNumericalSeries();
        var colors = context.ColorScheme.SeriesColors;

        var resolvedColors = new RgbColor[dataSeries.Count];
        for (var i = 0; i < dataSeries.Count; i++)
        {
            // Colours cycle by series index, so with 3 scheme colours the fourth series reuses the
            // first; an empty scheme gives every series the same fallback colour.
            resolvedColors[i] = colors.Count > 0
                ? colors[i % colors.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        var range = ComputeAxisRange(dataSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        // With no bar options on the context, sorting, horizontal bars and value labels are off
        // and the bar gap is 0.
        var opts = context.Bar ?? new BarOptions(false, false, false, 0);

        var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle, opts);
        var spec = new PlotlySpec { Layout = layout };

        // CategoricalXLabels (when set on the context) replaces the auto-generated
        // "Category {i}" text in every trace's hover.
        var categoricalLabels = context.CategoricalXLabels;
        for (var i = 0; i < dataSeries.Count; i++)
        {
            var trace = BuildBarTrace(dataSeries[i], resolvedColors[i], opts, categoricalLabels);
            // Series with no usable points yield no trace, so trace positions in Data can fall
            // behind series indices; colours and metadata still use the series index.
            if (trace is not null)
            {
                spec.Data.Add(trace);
            }
        }

        return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    // =====================================================================
    //  Range / titles
    // =====================================================================

    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);

    private static AxisRange ComputeAxisRange(IReadOnlyList<BarPointSeries> dataSeries)
    {
        var validSeries = dataSeries
            .Where(s => s.Points is not null && s.Points.Count > 0)
            .ToList();

        // With no series holding points, a unit range on both axes keeps the layout valid for an
        // empty chart.
        if (validSeries.Count == 0)
        {
            return new AxisRange(0, 1, 0, 1);
        }

        // Y range: include error bar extents.
        var yValues = validSeries
            .SelectMany(s => s.Points)
            .Where(p => !double.IsNaN(p.Y) && !double.IsInfinity(p.Y))
            .Select(p => (
                Max: double.IsNaN(p.PositiveErrorY) ? p.Y : p.Y + p.PositiveErrorY,
                Min: double.IsNaN(p.NegativeErrorY) ? p.Y : p.Y - p.NegativeErrorY))
            .ToList();

        var yMax = yValues.Count > 0 ? yValues.Max(e => e.Max) : double.NaN;
        var yMin = yValues.Count > 0 ? yValues.Min(e => e.Min) : double.NaN;

        if (double.IsNaN(yMax))
        {
            yMax = 1.0;
        }

        if (double.IsNaN(yMin))
        {
            yMin = 0.0;
        }

        // All-positive data is clamped to start at zero so bar heights are not exaggerated; data
        // that dips below zero keeps its own minimum.
        if (yMin > 0)
        {
            yMin = 0;
        }

        var yRange = yMax - yMin;
        // With a zero span, e.g. every bar at 0, a span of 1 is used so the padding below still
        // opens the axis to 0..1.05 instead of a degenerate range.
        if (yRange == 0)
        {
            yRange = 1.0;
        }

        // Pads 5% of the span above the top, e.g. values 0..20 give a range of 20 and a top of 21.
        // The bottom is padded only when negative, so bars that start at zero stay flush with the
        // axis.
        yMax += yRange * 0.05;
        if (yMin < 0)
        {
            yMin -= yRange * 0.05;
        }

        var allPoints = validSeries.SelectMany(s => s.Points).ToList();
        var xMax = allPoints.Max(p => p.X);
        var xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
        // Max and Min over doubles yield NaN when every X is NaN, so the X bound then falls back to
        // its default rather than failing.
        if (double.IsNaN(xMax))
        {
            xMax = 1.0;
        }

        if (double.IsNaN(xMin))
        {
            xMin = 0.0;
        }

        return new AxisRange(xMin, xMax, yMin, yMax);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (x, y, title) = context.DataSource.GetAxisTitles();

        return (
            XTitle: x ?? string.Empty,
            YTitle: y ?? string.Empty,
            PlotTitle: title ?? string.Empty);
    }

    // =====================================================================
    //  Layout
    // =====================================================================

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle,
        BarOptions opts)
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
            BarGap = opts.BarGap,
            Margin = new PlotlyMargin(),
        };

        // X axis
        layout.XAxis = new PlotlyAxis
        {
            Title = !string.IsNullOrEmpty(xTitle)
                ? new PlotlyTitle { Text = xTitle }
                : null,
            ShowLine = true,
            ShowGrid = true,
        };

        // Y axis
        layout.YAxis = new PlotlyAxis
        {
            Title = !string.IsNullOrEmpty(yTitle)
                ? new PlotlyTitle { Text = yTitle }
                : null,
            ShowLine = true,
            ShowGrid = true,
        };

        // The value range goes on the value axis: X for horizontal bars, Y otherwise.
        var valueAxis = opts.HorizontalBars ? layout.XAxis : layout.YAxis;
        valueAxis.Range = new List<double> { range.YMin, range.YMax };

        // Categorical axis: map the numeric category keys back to their
        // labels via the category axis ticks.
        var categoricalLabels = context.CategoricalXLabels;
        var categoryAxis = opts.HorizontalBars ? layout.YAxis : layout.XAxis;
        // Ticks are emitted in dictionary enumeration order; TickVals and TickText are filled
        // together so their indices stay paired.
        if (categoricalLabels is { Count: > 0 } && !opts.SortByValue)
        {
            categoryAxis.TickVals = new List<double>();
            categoryAxis.TickText = new List<string>();
            foreach (var (key, label) in categoricalLabels)
            {
                categoryAxis.TickVals.Add(key);
                categoryAxis.TickText.Add(label);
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

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colorScheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
        };

        return layout;
    }

    // =====================================================================
    //  Traces
    // =====================================================================

    private static PlotlyTrace? BuildBarTrace(
        BarPointSeries series,
        RgbColor color,
        BarOptions opts,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        if (series.Points is null || series.Points.Count == 0)
        {
            return null;
        }

        // Filter and assemble
        var validPoints = new List<(double X, double Y, string Label, double ErrUp, double ErrDown, bool HasErr, string HoverSuffix)>();

        foreach (var p in series.Points)
        {
            if (double.IsNaN(p.X) || double.IsInfinity(p.X))
            {
                continue;
            }

            // NaN/Infinity Y is a "no data" cell.
            // Keep the bar slot so the axis is intact, but emit only "(no data)" — never a G6 value.
            var valueIsInvalid = double.IsNaN(p.Y) || double.IsInfinity(p.Y);
            // Invalid values become NaN rather than being dropped, so each remaining point still
            // takes a bar slot; the hover text below never formats this NaN.
            var xVal = valueIsInvalid ? double.NaN : p.Y;

            string? lbl = null;
            // The X key is truncated to int before the lookup, so 2.7 looks up label 2; when
            // nothing matches, the label falls back to the invariant-culture form of X, e.g.
            // "Category 2.7".
            categoricalLabels?.TryGetValue((int)p.X, out lbl);
            lbl ??= $"Category {p.X.ToString(CultureInfo.InvariantCulture)}";

            // Error arms are only used when the value is valid and both arms are present.
            var hasErr = !valueIsInvalid
                && !double.IsNaN(p.PositiveErrorY)
                && !double.IsNaN(p.NegativeErrorY);

            var errUp = hasErr ? p.PositiveErrorY : 0;
            var errDown = hasErr ? p.NegativeErrorY : 0;

            // Hover text: series name, category and value, followed by the point's
            // statistics line and the error bar type when present.
            var hoverSuffix = valueIsInvalid
                ? $"<b>{series.Name}</b><br>{lbl}: (no data)"
                : FormattableString.Invariant($"<b>{series.Name}</b><br>{lbl}: {xVal:G6}");
            if (!string.IsNullOrEmpty(p.StatsHoverLine))
            {
                hoverSuffix = hoverSuffix + "<br>" + p.StatsHoverLine;
            }

            if (series.ShowErrorBars && !string.IsNullOrEmpty(series.ErrorBarTypeName))
            {
                hoverSuffix = hoverSuffix + "<br>Error: " + series.ErrorBarTypeName;
            }

            validPoints.Add((p.X, xVal, lbl, errUp, errDown, hasErr, hoverSuffix));
        }

        if (validPoints.Count == 0)
        {
            return null;
        }

        if (opts.SortByValue)
        {
            // Sorting reorders the filtered points of this trace, so its bars no longer follow the
            // order of Points; BuildRowMapping sorts its entries the same way.
            validPoints = validPoints.OrderByDescending(p => p.Y).ToList();
        }

        var xValues = validPoints.Select(p => p.X).ToList();
        var yValues = validPoints.Select(p => p.Y).ToList();
        var labels = validPoints.Select(p => p.Label).ToList();
        var errorPlus = validPoints.Select(p => p.ErrUp).ToList();
        var errorMinus = validPoints.Select(p => p.ErrDown).ToList();
        var hoverSuffixes = validPoints.Select(p => p.HoverSuffix).ToList();
        // Error bars are attached when at least one point carries both arms; points without them
        // contribute zero-length arms.
        var anyHasError = validPoints.Any(p => p.HasErr);

        var fillColor = PlotlyColorFormatter.ToCss(color);
        var horizontal = opts.HorizontalBars;
        var valueLabels = opts.ShowValueLabels;

        // "Value" axis = the one with the numeric magnitude.
        // Vertical: value is on Y, categorical on X.
        // Horizontal: value is on X, categorical on Y.
        // Sorting puts the labels on the categorical axis.
        var trace = new PlotlyTrace
        {
            Type = "bar",
            Name = series.Name,
            Orientation = horizontal ? "h" : null,
            X = horizontal ? yValues : (opts.SortByValue ? labels : xValues),
            Y = horizontal ? (opts.SortByValue ? labels : xValues) : yValues,
            Marker = new PlotlyMarker
            {
                Color = fillColor,
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = 0.5 },
            },
        };

        if (valueLabels)
        {
            // Numeric value labels drawn outside the bars; the hover text moves to custom data.
            trace.Text = yValues.Select(v => double.IsFinite(v)
                ? v.ToString("G6", CultureInfo.InvariantCulture)
                : string.Empty).ToList();
            trace.TextTemplate = "%{text}";
            trace.TextPosition = "outside";
            trace.TextFont = new PlotlyFont { Size = 10 };
            // Text now holds the value labels, so the hover lines move to custom data;
            // "<extra></extra>" hides the trace-name box Plotly adds by default.
            trace.CustomData = hoverSuffixes;
            trace.HoverTemplate = "%{customdata}<extra></extra>";
        }
        else
        {
            // Hover shows value with series + category context.
            trace.Text = hoverSuffixes;
            trace.HoverTemplate = "%{text}<extra></extra>";
            trace.TextPosition = "none";
        }

        // Optional error bars on the value axis.
        if (anyHasError && series.ShowErrorBars)
        {
            var plotlyError = new PlotlyErrorBar
            {
                Type = "data",
                Visible = true,
                Array = errorPlus,
                ArrayMinus = errorMinus,
                Thickness = 2,
            };
            if (horizontal)
            {
                trace.ErrorX = plotlyError;
            }
            else
            {
                trace.ErrorY = plotlyError;
            }
        }

        // Error bar type name in legend
        if (series.ShowErrorBars && !string.IsNullOrEmpty(series.ErrorBarTypeName))
        {
            trace.Name = $"{series.Name} ({series.ErrorBarTypeName})";
        }

        return trace;
    }

    // =====================================================================
    //  Metadata / rows
    // =====================================================================

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BarPointSeries> dataSeries,
        RgbColor[] colors)
    {
        var result = new List<PlotSpecSeries>(dataSeries.Count);
        for (var i = 0; i < dataSeries.Count; i++)
        {
            result.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        }
        return result;
    }

    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BarPointSeries> dataSeries, bool sortByValue)
    {
        var perSeries = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (var series in dataSeries)
        {
            var perPoint = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);
            if (series.Points is not null)
            {
                // Sorted bars run by value, descending, with non-finite values (drawn as NaN) last,
                // as BuildBarTrace orders them.
                IEnumerable<BarPoint> points = sortByValue
                    ? series.Points.OrderByDescending(p => double.IsFinite(p.Y) ? p.Y : double.NaN)
                    : series.Points;
                foreach (var p in points)
                {
                    // Points that BuildBarTrace drops for a non-finite X are skipped here too.
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X))
                    {
                        continue;
                    }

                    // A negative source row index means the point has no source row and maps to an
                    // empty list.
                    perPoint.Add(p.SourceRowIndex >= 0
                        ? new[] { p.SourceRowIndex }
                        : Array.Empty<int>());
                }
            }
            // Series without a trace get no entry, so entries follow the trace order.
            if (perPoint.Count > 0)
            {
                perSeries.Add(perPoint);
            }
        }
        return new PlotSpecRowMapping(perSeries);
    }
}
