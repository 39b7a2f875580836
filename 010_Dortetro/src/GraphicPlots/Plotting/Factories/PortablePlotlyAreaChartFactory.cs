using System.Globalization;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotting;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Builds an area chart as a portable <see cref="PlotlySpec"/> and feeds it into the
/// engine-agnostic <see cref="PlotSpec"/> pipeline (<see cref="IPlotSpecFactory"/>).
///
/// Mapping choices:
///   - Each Y column in <see cref="PlotSpecContext.DataSource"/> becomes a
///     <c>scatter</c> trace in <c>mode: 'lines'</c> whose <c>fill</c> comes from
///     <see cref="PlotSpecContext.Area"/> (default <c>tozeroy</c> at 0.4 opacity).
///   - <c>PlotlyTrace.FillColor</c> is set to the trace's color at
///     <see cref="AreaOptions.FillOpacity"/> via the RGBA CSS helper; the trace's
///     <c>Line.Color</c> uses the palette color at full opacity.
///   - The Y axis range always includes the zero baseline plus a 5% headroom.
///     Categorical labels, when present, become the X axis <c>TickVals</c>/<c>TickText</c>.
///
/// Pipeline contract:
///   1. The data source produces one <see cref="ScatterPointSeries"/> per Y column.
///   2. Each series' points get wrapped into a <see cref="PlotlyTrace"/>.
///   3. The per-point <c>SourceRowIndex</c> is injected into the trace's
///      <c>customdata</c> from the <see cref="PlotSpecRowMapping"/>.
///   4. The result <see cref="PlotSpec"/> carries the <see cref="PlotSpecRowMapping"/>
///      so selection round-trips through every renderer.
/// </summary>
public sealed class PortablePlotlyAreaChartFactory : IPlotSpecFactory
{
    /// <inheritdoc />
    public PlotTypes PlotType => PlotTypes.AreaChart;

    /// <inheritdoc />
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        AssembledSpec assembled = Assemble(context);
        PlotSpecRowMapping mapping = BuildRowMapping(assembled.DataSeries);

        // Row mapping must be injected before ToJson below, or the serialized trace JSON carries
        // no customdata and selections cannot map back to rows.
        assembled.Spec.InjectFromRowMapping(mapping);

        var axes = new PlotSpecAxes(
            XAxisTitle: assembled.XTitle,
            YAxisTitle: assembled.YTitle,
            PlotTitle: assembled.PlotTitle,
            XMin: assembled.Range.XMin,
            XMax: assembled.Range.XMax,
            YMin: assembled.Range.YMin,
            YMax: assembled.Range.YMax);

        // The axes carry the padded Y range, matching the layout's Y axis.
        return new PlotSpec(
            PlotTypes.AreaChart,
            assembled.Spec.ToJson(),
            axes,
            BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors),
            mapping,
            context.ColorScheme,
            null);
    }

    /// <summary>
    /// Returns the typed <see cref="PlotlySpec"/> directly without round-tripping
    /// through <see cref="PlotSpec.TraceJson"/>.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        AssembledSpec assembled = Assemble(context);
        // This injects the same row mapping as Build, so both entry points give identical
        // customdata.
        assembled.Spec.InjectFromRowMapping(BuildRowMapping(assembled.DataSeries));

        return assembled.Spec;
    }

    /// <summary>
    /// Builds the typed <see cref="PlotlySpec"/> plus the source data + computed range
    /// the metadata layers need. Pure function; no rendering, no I/O.
    /// </summary>
    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        IReadOnlyList<ScatterPointSeries> dataSeries = context.DataSource.GetScatterNumericalSeries(-1);

        // Resolve one palette entry per series, cycling through the color scheme's
        // SeriesColors collection.
        var resolvedColors = new RgbColor[dataSeries.Count];
        IReadOnlyList<RgbColor> palette = context.ColorScheme.SeriesColors;
        for (int i = 0; i < dataSeries.Count; i++)
        {
            // Colors repeat once the series outnumber the palette. Example: with 3 palette colors,
            // series 4 reuses the first. An empty palette gives every series the same fixed
            // fallback color.
            resolvedColors[i] = palette.Count > 0
                ? palette[i % palette.Count]
                : RgbColor.FromRgb(0x46, 0x82, 0xB4);
        }

        AxisRange range = ComputeAxisRange(dataSeries);
        (string xTitle, string yTitle, string plotTitle) = ResolveTitles(context);

        // When no options are given, the fill defaults to 0.4 opacity, filled to zero.
        AreaOptions areaOpts = context.Area ?? new AreaOptions(0.4, "tozeroy");

        PlotlyLayout layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        for (int i = 0; i < dataSeries.Count; i++)
        {
            PlotlyTrace? trace = BuildAreaTrace(
                dataSeries[i], resolvedColors[i], areaOpts, context.CategoricalXLabels);
            // Series with no usable points produce no trace. From here on, trace order can differ
            // from series order.
            if (trace is null)
            {
                continue;
            }
            spec.Data.Add(trace);
        }

        // This runs after all traces are added, so it sees the finished data list.
        DateAxisHelper.ApplyIfNeeded(spec, context.XAxisFormat);

        return new AssembledSpec(
            Spec: spec,
            DataSeries: dataSeries,
            ResolvedColors: resolvedColors,
            Range: range,
            XTitle: xTitle,
            YTitle: yTitle,
            PlotTitle: plotTitle);
    }

    private static AxisRange ComputeAxisRange(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        var nonEmpty = dataSeries
            .Where(s => s.Points is { Count: > 0 })
            .ToList();

        if (nonEmpty.Count == 0)
        {
            // With no points in any series, both axes default to 0..1.
            return new AxisRange(XMin: 0d, XMax: 1d, YMin: 0d, YMax: 1d);
        }

        var allPoints = nonEmpty.SelectMany(s => s.Points).ToList();

        double yMax = allPoints.Max(p => double.IsFinite(p.Y) ? p.Y : 0d);
        double yMin = allPoints.Min(p => double.IsFinite(p.Y) ? p.Y : 0d);

        // If Max or Min yields NaN, the range falls back to 0..1 bounds rather than passing NaN to
        // the axis.
        if (double.IsNaN(yMax))
        {
            yMax = 1d;
        }

        if (double.IsNaN(yMin))
        {
            yMin = 0d;
        }

        // The area fills toward zero, so zero is always inside the Y range. Example: Y values
        // 2..10 give yMin 0.
        if (yMin > 0d)
        {
            yMin = 0d; // Area chart baseline at zero when all values are positive.
        }

        double yRange = yMax - yMin;
        // When every Y is equal, the span would be 0. It falls back to 1, so all-zero data gets
        // 0..0.05 rather than a collapsed axis.
        if (yRange == 0d)
        {
            yRange = 1d;
        }

        // Headroom is 5% of the span. Example: Y in -4..6 gives span 10, so the range is
        // -4.5..6.5. For 2..10 it is 0..10.5, and the bottom stays flush at zero because padding
        // below applies only when yMin is negative.
        yMax += yRange * 0.05;
        if (yMin < 0d)
        {
            yMin -= yRange * 0.05;
        }

        // The X range is not padded. It spans exactly the smallest and largest X.
        double xMax = allPoints.Max(p => p.X);
        double xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(xMax))
        {
            xMax = 1d;
        }

        if (double.IsNaN(xMin))
        {
            xMin = 0d;
        }

        return new AxisRange(XMin: xMin, XMax: xMax, YMin: yMin, YMax: yMax);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        (string xAxisTitle, string yAxisTitle, string plotTitle) = context.DataSource.GetAxisTitles();
        IReadOnlyList<string> numericNames = context.DataSource.GetNamesFromNumericColumns();
        IReadOnlyList<string> categoricalNames = context.DataSource.GetNamesFromCategoricalColumns();

        // Without an explicit Y title, all numeric column names are joined. Example: "Sales,
        // Cost".
        string yTitle = !string.IsNullOrEmpty(yAxisTitle)
            ? yAxisTitle
            : numericNames.Count > 0 ? string.Join(", ", numericNames) : "";

        string xTitle = !string.IsNullOrEmpty(xAxisTitle)
            ? xAxisTitle
            : categoricalNames.Count > 0 ? categoricalNames[0] : "";

        string resolvedPlotTitle;
        if (!string.IsNullOrEmpty(plotTitle))
        {
            resolvedPlotTitle = plotTitle;
        }
        else if (!string.IsNullOrEmpty(yTitle) && !string.IsNullOrEmpty(xTitle))
        {
            // Example: "Sales, Cost vs Region".
            resolvedPlotTitle = yTitle + " vs " + xTitle;
        }
        else if (!string.IsNullOrEmpty(yTitle))
        {
            resolvedPlotTitle = yTitle;
        }
        else
        {
            resolvedPlotTitle = "";
        }

        return (xTitle, yTitle, resolvedPlotTitle);
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle)
    {
        ColorSchemeSpec theme = context.ColorScheme;
        string legendTitleText = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(theme.PaneColor),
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

        layout.YAxis = new PlotlyAxis
        {
            Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
            ShowLine = true,
            ShowGrid = true,
            Range = new List<double> { range.YMin, range.YMax },
        };

        IReadOnlyDictionary<int, string>? categoricalLabels = context.CategoricalXLabels;
        if (categoricalLabels is not null && categoricalLabels.Count > 0)
        {
            // Tick positions and texts are filled in dictionary enumeration order, so the two
            // lists stay paired index by index.
            layout.XAxis!.TickVals = new List<double>();
            layout.XAxis!.TickText = new List<string>();
            foreach (KeyValuePair<int, string> kvp in categoricalLabels)
            {
                layout.XAxis!.TickVals!.Add(kvp.Key);
                layout.XAxis!.TickText!.Add(kvp.Value);
            }
        }

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(theme.HeaderColor) },
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(theme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = string.IsNullOrEmpty(legendTitleText)
                ? null
                : new PlotlyTitle { Text = legendTitleText },
        };

        return layout;
    }

    private static PlotlyTrace? BuildAreaTrace(
        ScatterPointSeries series,
        RgbColor color,
        AreaOptions opts,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        if (series.Points is null || series.Points.Count == 0)
        {
            return null;
        }

        var xValues = new List<double>(series.Points.Count);
        var yValues = new List<double>(series.Points.Count);
        var hoverTexts = new List<string>(series.Points.Count);

        foreach (ScatterPoint point in series.Points)
        {
            // Points with a non-finite X are dropped because they have no horizontal position.
            if (double.IsNaN(point.X) || double.IsInfinity(point.X))
            {
                continue;
            }
            // A non-finite Y is drawn as 0 so the filled line stays continuous instead of
            // breaking.
            double y = double.IsNaN(point.Y) || double.IsInfinity(point.Y) ? 0d : point.Y;

            xValues.Add(point.X);
            yValues.Add(y);

            string? categoryLabel = null;
            // The label lookup truncates X toward zero, so 2.7 shows the label for key 2. X values
            // without a label show as "Category 2.7".
            categoricalLabels?.TryGetValue((int)point.X, out categoryLabel);
            categoryLabel ??= "Category " + point.X.ToString(CultureInfo.InvariantCulture);

            hoverTexts.Add(FormattableString.Invariant(
                $"<b>{series.Name}</b><br>{categoryLabel}: {y:G6}"));
        }

        if (xValues.Count == 0)
        {
            return null;
        }

        string hex = PlotlyColorFormatter.ToCss(color);
        // The fill uses the palette color at FillOpacity, while the line below keeps it opaque.
        string rgba = PlotlyColorFormatter.ToRgba(color, opts.FillOpacity);

        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            Name = series.Name,
            X = xValues,
            Y = yValues,
            Fill = opts.FillMode,
            FillColor = rgba,
            Text = hoverTexts,
            HoverTemplate = "%{text}<extra></extra>",
            Line = new PlotlyLine { Color = hex, Width = 2d },
        };
    }

    /// <summary>
    /// Builds per-series metadata (names + colors) so a renderer can apply the
    /// resolved palette without re-walking the trace data.
    /// </summary>
    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<ScatterPointSeries> dataSeries,
        RgbColor[] colors)
    {
        var result = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
        {
            // This includes series that produced no trace, so each entry's color matches its index
            // in dataSeries.
            result.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        }
        return result;
    }

    /// <summary>
    /// Projects <see cref="ScatterPoint.SourceRowIndex"/> into the canonical
    /// <see cref="PlotSpecRowMapping"/> shape. Negative SourceRowIndex sentinels
    /// project to an empty mapping for that point, so they don't participate in selection.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        var result = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (ScatterPointSeries series in dataSeries)
        {
            var perPoint = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);
            if (series.Points is not null)
            {
                foreach (ScatterPoint p in series.Points)
                {
                    // A negative SourceRowIndex maps to an empty list, so that point is left out
                    // of selection. Points that BuildAreaTrace drops are skipped here too.
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X))
                    {
                        continue;
                    }
                    perPoint.Add(p.SourceRowIndex >= 0
                        ? new[] { p.SourceRowIndex }
                        : Array.Empty<int>());
                }
            }
            if (perPoint.Count == 0)
            {
                continue;
            }
            result.Add(perPoint);
        }
        return new PlotSpecRowMapping(result);
    }

    /// <summary>
    /// Bundle of intermediate artifacts produced by <see cref="Assemble"/> so
    /// <see cref="Build"/> and <see cref="BuildPlotlySpec"/> share the same path.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<ScatterPointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    /// <summary>Local shape for the assembled axis ranges.</summary>
    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);
}
