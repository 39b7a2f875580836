/*
 * Turns each numeric series of a plot context into a filled Plotly density curve, optionally with
 * rug marks at the raw samples, and wraps the result as a plot spec. Both public entry points run
 * the same Assemble pass: it pools each series' samples, estimates a density per series, derives a
 * shared axis range, builds the layout and then adds traces in series order. Build serializes the
 * spec and adds axis, series and color metadata, while BuildPlotlySpec returns the typed spec
 * alone. Per-series lists are kept index-aligned with the data series throughout, and later loops
 * depend on that alignment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Cross-platform density (KDE) plot factory. Returns a <see cref="PlotSpec"/>
/// whose <see cref="PlotSpec.SpecJson"/> carries the rendered Plotly spec.
/// </summary>
public sealed class PortablePlotlyDensityPlotFactory : IPlotSpecFactory
{
    /// <inheritdoc />
    public PlotTypes PlotType => PlotTypes.DensityPlot;

    /// <inheritdoc />
    public PlotSpec Build(PlotSpecContext context)
    {
        System.ArgumentNullException.ThrowIfNull(context);

        // One assembly pass supplies both the JSON and the metadata, so the titles, range and
        // colors always match the serialized spec.
        var assembled = Assemble(context);

        return new PlotSpec(
            PlotType: PlotTypes.DensityPlot,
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
            RowMapping: PlotSpecRowMapping.Empty,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Builds the typed <see cref="PlotlySpec"/> directly; avoids the JSON
    /// round-trip when a caller wants to hand the spec to an in-process
    /// renderer instead of persisting JSON.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        System.ArgumentNullException.ThrowIfNull(context);
        return Assemble(context).Spec;
    }

    /// <summary>
    /// Assembles the spec plus the intermediate values Build needs, so the work is not repeated for
    /// metadata.
    /// </summary>
    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetBoxNumericalSeries();
        var paletteCycle = context.ColorScheme.SeriesColors;
        var perSeriesColors = new RgbColor[dataSeries.Count];
        // Colors cycle through the palette by index; with three palette colors, the series at
        // index 3 reuses the first. An empty palette gives every series the same fixed fallback
        // color.
        for (var i = 0; i < dataSeries.Count; i++)
        {
            perSeriesColors[i] = paletteCycle.Count > 0
                ? paletteCycle[i % paletteCycle.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        // A missing options object is replaced by built-in defaults, so later code never checks
        // for null options.
        var opts = context.DensityPlot ?? new DensityPlotOptions(0.3, 2.0, 200, false, 8.0, 0.5);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        // A zero or negative point count falls back to 200 evaluation points.
        var resolution = opts.KdePointCount > 0 ? opts.KdePointCount : 200;
        var pooled = new List<List<double>>(dataSeries.Count);
        var kdes = new List<List<(double X, double Y)>>(dataSeries.Count);
        foreach (var series in dataSeries)
        {
            var samples = PoolSamples(series);
            pooled.Add(samples);
            // A density needs at least two samples. An empty placeholder keeps kdes aligned with
            // dataSeries, pooled and perSeriesColors by index.
            if (samples.Count < 2)
            {
                kdes.Add([]);
                continue;
            }
            kdes.Add(PortableGaussianKde.Estimate(samples, nPoints: resolution));
        }

        var range = ComputeAxisRange(kdes, pooled);
        var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);

        var spec = new PlotlySpec { Layout = layout };
        for (var i = 0; i < dataSeries.Count; i++)
        {
            var kde = kdes[i];
            // Series without a density get neither a line nor rug marks, so rugs appear only for
            // series with at least two samples.
            if (kde.Count == 0) continue;

            var line = BuildDensityLineTrace(dataSeries[i], kde, perSeriesColors[i], opts);
            if (line is not null) spec.Data.Add(line);

            if (opts.ShowRugMarks && pooled[i].Count > 0)
            {
                var rug = BuildRugTrace(dataSeries[i], pooled[i], perSeriesColors[i], opts);
                if (rug is not null) spec.Data.Add(rug);
            }
        }

        return new AssembledSpec(spec, dataSeries, perSeriesColors, range, xTitle, yTitle, plotTitle);
    }

    /// <summary>
    /// Range is taken over all density points. Y always starts at 0 and the top gets 5% headroom,
    /// so a peak of 0.4 gives a Y max of 0.42.
    /// </summary>
    private static AxisRange ComputeAxisRange(
        IReadOnlyList<List<(double X, double Y)>> kdes,
        IReadOnlyList<List<double>> pooled)
    {
        var minX = double.MaxValue;
        var maxX = double.MinValue;
        double maxY = 0.0;
        foreach (var kde in kdes)
        {
            foreach (var (x, y) in kde)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }
        }

        // No density produced any point, so the X range falls back to the raw samples. Y is fixed
        // at 0 to 1 in that case.
        if (minX == double.MaxValue)
        {
            foreach (var samples in pooled)
            {
                if (samples.Count == 0) continue;
                var sMin = samples.Min();
                var sMax = samples.Max();
                if (sMin < minX) minX = sMin;
                if (sMax > maxX) maxX = sMax;
            }
            // With no samples at all, a unit range is returned.
            if (minX == double.MaxValue) return new AxisRange(0, 1, 0, 1);
            // Each side is padded by 15% of the span: samples spanning 2 to 10 give a pad of 1.2
            // and a range of 0.8 to 11.2. A single distinct value gives zero span, so XMin equals
            // XMax.
            var pad0 = (maxX - minX) * 0.15;
            return new AxisRange(minX - pad0, maxX + pad0, 0, 1);
        }

        // An all-zero density would otherwise give a zero-height Y range.
        if (maxY <= 0) maxY = 1.0;
        return new AxisRange(minX, maxX, 0.0, maxY * 1.05);
    }

    /// <summary>
    /// Flattens every subgroup's values into one list and drops NaN. A null SubGroups or a null
    /// group Values contributes nothing instead of throwing.
    /// </summary>
    private static List<double> PoolSamples(BoxNumericalSeries series)
    {
        var pooled = new List<double>();
        if (series.SubGroups is null) return pooled;
        foreach (var group in series.SubGroups)
        {
            if (group.Values is null) continue;
            foreach (var v in group.Values)
                if (!double.IsNaN(v)) pooled.Add(v);
        }
        return pooled;
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        // Null titles become empty strings. Downstream code treats empty as "no title" and omits
        // the Plotly title object.
        var (xTitle, yTitle, plotTitle) = context.DataSource.GetAxisTitles();
        return (xTitle ?? "", yTitle ?? "", plotTitle ?? "");
    }

    /// <summary>
    /// Only the Y axis range is set from the computed range. The X range reaches callers through
    /// the spec axes but is not written into the layout.
    /// </summary>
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
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin(),
        };

        layout.XAxis = new PlotlyAxis
        {
            Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
            ShowLine = true,
            ShowGrid = true
        };
        layout.YAxis = new PlotlyAxis
        {
            Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
            ShowLine = true,
            ShowGrid = true,
            Range = [range.YMin, range.YMax]
        };

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) }
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle }
        };

        return layout;
    }

    /// <summary>
    /// Coordinates are rounded to six decimals, which keeps the serialized JSON compact.
    /// </summary>
    private static PlotlyTrace? BuildDensityLineTrace(
        BoxNumericalSeries series,
        IReadOnlyList<(double X, double Y)> kde,
        RgbColor color,
        DensityPlotOptions opts)
    {
        if (kde.Count == 0) return null;

        var xs = new List<double>(kde.Count);
        var ys = new List<double>(kde.Count);
        foreach (var (x, y) in kde) { xs.Add(Math.Round(x, 6)); ys.Add(Math.Round(y, 6)); }

        var cssColor = PlotlyColorFormatter.ToCss(color);
        // Fill opacity is clamped to 0..1, scaled to a byte and appended to the line's CSS color
        // as two hex digits. For example, 0.3 becomes 76, which is "4C", and 1.5 clamps to 255,
        // which is "FF".
        var fillAlphaByte = (int)(Math.Clamp(opts.FillOpacity, 0, 1) * 255);
        var fillColor = cssColor + fillAlphaByte.ToString("X2", CultureInfo.InvariantCulture);
        // A zero or negative thickness falls back to a width of 2.
        var lineWidth = opts.LineThickness > 0 ? opts.LineThickness : 2.0;

        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            Name = series.Name,
            X = xs,
            Y = ys,
            Fill = "tozeroy",
            FillColor = fillColor,
            Line = new PlotlyLine
            {
                Color = cssColor,
                Width = lineWidth
            },
            HoverTemplate = "<b>" + series.Name + "</b><br>Value: %{x:.4f}<br>Density: %{y:.4f}<extra></extra>"
        };
    }

    /// <summary>
    /// Every pooled sample becomes a marker at y = 0. The marker size and opacity fall back to 8
    /// and 0.5 when they are zero or negative.
    /// </summary>
    private static PlotlyTrace? BuildRugTrace(
        BoxNumericalSeries series,
        IReadOnlyList<double> samples,
        RgbColor color,
        DensityPlotOptions opts)
    {
        if (samples.Count == 0) return null;

        var xs = new List<double>(samples.Count);
        var ys = new List<double>(samples.Count);
        foreach (var v in samples) { xs.Add(v); ys.Add(0.0); }

        var markerSize = opts.RugMarkHeight > 0 ? opts.RugMarkHeight : 8.0;
        var markerOpacity = opts.RugMarkOpacity > 0 ? opts.RugMarkOpacity : 0.5;

        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "markers",
            Name = series.Name + " (rug)",
            X = xs,
            Y = ys,
            ShowLegend = false,
            Opacity = markerOpacity,
            Marker = new PlotlyMarker
            {
                Color = PlotlyColorFormatter.ToCss(color),
                Size = markerSize,
                Symbol = "line-ns-open"
            },
            HoverInfo = "x"
        };
    }

    /// <summary>
    /// Pairs each series with its resolved color by index. A null name becomes an empty string.
    /// </summary>
    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BoxNumericalSeries> dataSeries,
        RgbColor[] colors)
    {
        var result = new List<PlotSpecSeries>(dataSeries.Count);
        for (var i = 0; i < dataSeries.Count; i++)
            result.Add(new PlotSpecSeries(dataSeries[i].Name ?? "", colors[i]));
        return result;
    }

    /// <summary>
    /// Carries what both public methods need out of a single Assemble pass.
    /// </summary>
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
