/*
 * Turns the radar series of a plot context into a Plotly spec made of closed scatterpolar
 * polygons, one for each series that has usable values. Build and BuildPlotlySpec both run
 * Assemble. Assemble fetches the series, options and title, gives each series a palette color by
 * index, builds the polar layout, optionally computes one value range across all series, and then
 * adds the traces. Build also serializes the spec and emits one metadata entry per series, so
 * entries still line up with series when a trace is skipped. With no series the spec is null and
 * Build emits an empty JSON string.
 */
using System.Text.Json;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>Portable Plotly radar / spider chart. Each row becomes a closed polygon connecting its category values.</summary>
public sealed class PortablePlotlyRadarPlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.Radar;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var a = Assemble(context);
        // Axis titles are left empty and the ranges are fixed at 0 to 1. Only the plot title comes
        // from the data source.
        return new PlotSpec(
            PlotType: PlotTypes.Radar,
            PlotlyJson: a.Spec?.ToJson() ?? "",
            Axes: new PlotSpecAxes("", "", a.PlotTitle, 0, 1, 0, 1),
            Series: BuildSeriesMetadata(a.Series, a.ResolvedColors),
            RowMapping: PlotSpecRowMapping.Empty,
            ColorScheme: context.ColorScheme);
    }

    public PlotlySpec? BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Assemble(context).Spec;
    }

    /// <summary>
    /// Lets Build and BuildPlotlySpec share one assembly path. Spec is null only when there are no
    /// series.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec? Spec,
        IReadOnlyList<RadarSeries> Series,
        RgbColor[] ResolvedColors,
        string PlotTitle);

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var series = context.DataSource.GetRadarSeries();
        var opts = context.Radar ?? new RadarOptions(false, 0.3, 2.0, true, 8.0);
        // The third axis title is used as the chart title, and a null becomes empty.
        var plotTitle = context.DataSource.GetAxisTitles().Item3 ?? "";
        // Colors are resolved before the empty check, so the returned array always has one entry
        // per series.
        var colors = ResolveColors(series, context.ColorScheme);

        if (series.Count == 0)
        {
            return new AssembledSpec(null, series, colors, plotTitle);
        }

        var layout = BuildLayout(context, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        double gMin;
        double gMax;
        // Normalization uses one range across every series, so polygons stay comparable on a
        // shared radial scale. The 0 and 1 in the other branch are never applied, because the
        // trace builder divides only when NormalizeValues is set.
        if (opts.NormalizeValues)
        {
            (gMin, gMax) = ComputeGlobalRange(series);
        }
        else
        {
            gMin = 0;
            gMax = 1;
        }

        for (var i = 0; i < series.Count; i++)
        {
            // colors[i] runs parallel to series[i]. A skipped trace still uses up its color, so
            // later series keep their palette positions.
            var trace = BuildScatterpolarTrace(series[i], colors[i], opts, gMin, gMax);
            if (trace is not null)
            {
                spec.Data.Add(trace);
            }
        }

        return new AssembledSpec(spec, series, colors, plotTitle);
    }

    // -------------------------------------------------------------------------
    // Layout — polar-specific, polygon-style chart (no rectangular axes).
    // -------------------------------------------------------------------------

    private static PlotlyLayout BuildLayout(PlotSpecContext context, string plotTitle)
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
            Polar = new PlotlyPolarLayout
            {
                RadialAxis = new PlotlyRadialAxis
                {
                    Visible = true,
                    ShowGrid = true,
                    GridColor = "#e0e0e0"
                },
                AngularAxis = new PlotlyAngularAxis
                {
                    Direction = "clockwise",
                    ShowGrid = true,
                    GridColor = "#e0e0e0"
                }
            }
        };
        // The title is set only when non-empty, which avoids a blank title element.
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

    // -------------------------------------------------------------------------
    // Trace building
    // -------------------------------------------------------------------------

    private static PlotlyTrace? BuildScatterpolarTrace(
        RadarSeries series,
        RgbColor color,
        RadarOptions opts,
        double globalMin,
        double globalMax)
    {
        // A series without values or categories produces no trace, and Assemble then leaves it out
        // of Data.
        if (series.Values is null || series.Values.Count == 0 ||
            series.Categories is null || series.Categories.Count == 0)
        {
            return null;
        }

        // Only the shorter length is used, so extra values or categories are dropped. The capacity
        // includes one slot for the closing vertex.
        int n = Math.Min(series.Values.Count, series.Categories.Count);
        var rList = new List<double>(n + 1);
        var thetaList = new List<string>(n + 1);
        double range = globalMax - globalMin;

        for (int i = 0; i < n; i++)
        {
            var rv = series.Values[i];
            // With a global min of 2 and max of 10, a value of 6 becomes (6-2)/8 = 0.5. When every
            // value is equal the range is 0 and raw values pass through, avoiding division by
            // zero.
            if (opts.NormalizeValues && range > 0) rv = (rv - globalMin) / range;
            rList.Add(rv);
            thetaList.Add(series.Categories[i] ?? "");
        }

        // Close the polygon: append the first vertex again so the loop is geometrically closed.
        var closingValue = series.Values[0];
        // The closing vertex gets the same normalization as the first point, so the last point
        // lands exactly on the first.
        if (opts.NormalizeValues && range > 0) closingValue = (closingValue - globalMin) / range;
        rList.Add(closingValue);
        thetaList.Add(series.Categories[0] ?? "");

        // A series' own hex color overrides the palette color. The fill reuses that stroke with
        // AreaOpacity as its alpha.
        var strokeCss = string.IsNullOrEmpty(series.ColorHex)
            ? PlotlyColorFormatter.ToCss(color)
            : series.ColorHex;
        var fillRgba = PlotlyColorFormatter.ToRgba(strokeCss, opts.AreaOpacity);

        // Fill "toself" shades the polygon's interior. The hover shows the category in bold, the
        // value to four decimals, and the series name in the side box.
        return new PlotlyTrace
        {
            Type = "scatterpolar",
            Mode = opts.ShowMarkers ? "lines+markers" : "lines",
            Name = series.Name,
            R = rList,
            Theta = thetaList,
            Fill = "toself",
            FillColor = fillRgba,
            Line = new PlotlyLine { Color = strokeCss, Width = opts.LineThickness },
            Marker = new PlotlyMarker { Color = strokeCss, Size = opts.MarkerSize },
            HoverTemplate = "<b>%{theta}</b><br>%{r:.4f}<extra>%{fullData.name}</extra>"
        };
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static (double Min, double Max) ComputeGlobalRange(IReadOnlyList<RadarSeries> series)
    {
        // Min and max start at the opposite extremes, and NaN and infinite values are skipped. For
        // values {3, NaN, 7} the result is (3, 7).
        var min = double.MaxValue;
        var max = double.MinValue;
        foreach (var s in series)
        {
            if (s.Values is null) continue;
            foreach (var v in s.Values)
            {
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }

        // When no finite value exists, both bounds are still at their sentinels, giving the
        // fallback range 0 to 1.
        if (min == double.MaxValue) min = 0;
        if (max == double.MinValue) max = 1;
        return (min, max);
    }

    private static RgbColor[] ResolveColors(IReadOnlyList<RadarSeries> series, ColorSchemeSpec scheme)
    {
        IReadOnlyList<RgbColor> palette = scheme.SeriesColors;
        var result = new RgbColor[series.Count];
        for (var i = 0; i < series.Count; i++)
        {
            // The palette cycles by modulo, so 5 series with 3 colors get palette indices
            // 0,1,2,0,1. An empty palette gives every series the same fixed fallback color.
            result[i] = palette.Count > 0
                ? palette[i % palette.Count]
                : RgbColor.FromRgb(0x46, 0x82, 0xB4);
        }

        return result;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<RadarSeries> series,
        RgbColor[] colors)
    {
        var list = new List<PlotSpecSeries>(series.Count);
        for (var i = 0; i < series.Count; i++)
        {
            // A null series name becomes an empty string. The color is taken from the same
            // resolved array that the traces use.
            list.Add(new PlotSpecSeries(series[i].Name ?? "", colors[i]));
        }

        return list;
    }
}
