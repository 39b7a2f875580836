/*
 * Turns the scatter series of a plot context into a Plotly 2D density-contour spec. Build and
 * BuildPlotlySpec both call Assemble, which gathers X/Y pairs while skipping NaN, computes padded
 * axis ranges, and, when points remain, creates a layout, a histogram2dcontour trace and an
 * optional marker scatter of the same points. Build wraps the result in a PlotSpec with the
 * serialized JSON and axis bounds, while BuildPlotlySpec hands back the Plotly object itself. With
 * no usable points the spec is null, so Build emits empty JSON but still reports the titles and a
 * 0..1 range.
 */
using Dortetro.Output.Media;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable 2D density / contour factory built on Plotly.
/// Emits a Plotly trace of type <c>histogram2dcontour</c> with the configured
/// contour colour scale, plus an optional raw-points scatter overlay.
/// Data comes from the scatter series (X, Y) of the active plot settings.
/// </summary>
public sealed class PortablePlotlyDensity2DFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.Density2D;

    /// <inheritdoc />
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Assembly runs afresh on each call and nothing is cached between calls. Series and row
        // mapping are left empty, so the points travel only inside the Plotly JSON.
        var assembled = Assemble(context);
        return new PlotSpec(
            PlotType: PlotTypes.Density2D,
            PlotlyJson: assembled.Spec?.ToJson() ?? "",
            Axes: new PlotSpecAxes(assembled.XTitle, assembled.YTitle, assembled.PlotTitle,
                assembled.XMin, assembled.XMax, assembled.YMin, assembled.YMax),
            Series: Array.Empty<PlotSpecSeries>(),
            RowMapping: PlotSpecRowMapping.Empty,
            ColorScheme: context.ColorScheme,
            Metadata: null);
    }

    /// <summary>Exposes the underlying Plotly spec so host-specific renderers can re-encode it.</summary>
    public PlotlySpec? BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Assemble(context).Spec;
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var series = context.DataSource.GetScatterNumericalSeries(-1);
        // Without density options in the context, the defaults of a new Density2DOptions are used.
        var opts = context.Density2D ?? new Density2DOptions();

        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        var xs = new List<double>();
        var ys = new List<double>();
        foreach (var p in series)
            if (p.Points is not null)
                foreach (var pt in p.Points)
                {
                    // A pair is dropped when either coordinate is NaN, which keeps xs and ys the
                    // same length and index-aligned; infinities are not filtered here.
                    if (double.IsNaN(pt.X) || double.IsNaN(pt.Y)) continue;
                    xs.Add(pt.X);
                    ys.Add(pt.Y);
                }

        // The range is computed before the empty check so that an empty result still carries the
        // fallback range.
        var (xMin, xMax, yMin, yMax) = ComputeRange(xs, ys);

        if (xs.Count == 0)
            return new AssembledSpec(null, xTitle, yTitle, plotTitle, xMin, xMax, yMin, yMax);

        var layout = BuildLayout(context, xTitle, yTitle, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        // Doubled braces yield Plotly's literal %{x:.4f} placeholders, and the empty extra tag
        // hides the secondary trace-name box.
        var hoverFormat = $"<b>{xTitle}</b>: %{{x:.4f}}<br><b>{yTitle}</b>: %{{y:.4f}}<extra></extra>";

        var trace = new PlotlyTrace
        {
            Type = "histogram2dcontour",
            X = xs,
            Y = ys,
            ColorScale = opts.ColorScale,
            NContours = opts.NContours,
            ShowScale = opts.ShowScale,
            HoverTemplate = hoverFormat,
        };
        spec.Data.Add(trace);

        // The overlay reuses the same xs and ys lists and falls back to black markers when no
        // point colour is set.
        if (opts.ShowScatterOverlay)
        {
            var cssPoint = PlotlyColorFormatter.ToCss(opts.ScatterPointColor ?? RgbColor.FromRgb(0, 0, 0));
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "markers",
                X = xs,
                Y = ys,
                ShowLegend = false,
                Marker = new PlotlyMarker
                {
                    Color = cssPoint,
                    Size = opts.ScatterMarkerSize,
                    Opacity = opts.ScatterMarkerOpacity,
                },
                HoverTemplate = hoverFormat,
            });
        }

        return new AssembledSpec(spec, xTitle, yTitle, plotTitle, xMin, xMax, yMin, yMax);
    }

    private static (double XMin, double XMax, double YMin, double YMax)
        ComputeRange(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        // With no points the range defaults to 0..1 on both axes.
        if (x.Count == 0) return (0, 1, 0, 1);
        var xMin = x.Min(); var xMax = x.Max();
        var yMin = y.Min(); var yMax = y.Max();
        // Each side is padded by 5% of the span; x from 2 to 12 gives a pad of 0.5 and a range of
        // 1.5 to 12.5.
        var xPad = (xMax - xMin) * 0.05;
        var yPad = (yMax - yMin) * 0.05;
        // A zero span (all values equal) would give no padding, so 0.5 is used instead; all x
        // equal to 3 gives 2.5 to 3.5.
        if (xPad == 0) xPad = 0.5;
        if (yPad == 0) yPad = 0.5;
        return (xMin - xPad, xMax + xPad, yMin - yPad, yMax + yPad);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (x, y, p) = context.DataSource.GetAxisTitles();
        // Null titles become empty strings, which BuildLayout treats as no title.
        return (x ?? "", y ?? "", p ?? "");
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        string xTitle,
        string yTitle,
        string plotTitle)
    {
        var col = context.ColorScheme;
        // The legend title comes from the colour column references and is omitted when empty.
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(col.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis { Title = !string.IsNullOrEmpty(xTitle) ? new PlotlyTitle { Text = xTitle } : null, ShowLine = true, ShowGrid = true },
            YAxis = new PlotlyAxis { Title = !string.IsNullOrEmpty(yTitle) ? new PlotlyTitle { Text = yTitle } : null, ShowLine = true, ShowGrid = true },
        };

        if (!string.IsNullOrEmpty(plotTitle))
            layout.Title = new PlotlyTitle { Text = plotTitle, Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(col.HeaderColor) } };

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(col.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = !string.IsNullOrEmpty(legendTitle) ? new PlotlyTitle { Text = legendTitle } : null,
        };

        return layout;
    }

    /// <summary>
    /// Carries one assembly result to both public entry points; a null Spec means no plottable
    /// points were found.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec? Spec,
        string XTitle,
        string YTitle,
        string PlotTitle,
        double XMin,
        double XMax,
        double YMin,
        double YMax);
}
