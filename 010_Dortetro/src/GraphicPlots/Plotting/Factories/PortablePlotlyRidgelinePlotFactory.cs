/*
 * Builds a Plotly ridgeline chart in which each series becomes a filled density curve stacked at
 * its own integer position on the y axis. Assemble does the work. It pools each series' subgroup
 * values, picks a colour per series and computes a padded x range. It then builds a layout whose y
 * ticks name the series at 0, 1, 2… and adds one closed KDE polygon per series that has enough
 * values. Build wraps the result as JSON with axis and series metadata, while BuildPlotlySpec
 * returns only the Plotly object. Each of the two runs Assemble separately.
 */
using Dortetro.Output.Media;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable spec factory for <see cref="PlotTypes.RidgelinePlot"/>.
/// </summary>
public sealed class PortablePlotlyRidgelinePlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.RidgelinePlot;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);

        return new PlotSpec(
            PlotType: PlotTypes.RidgelinePlot,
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
            ColorScheme: context.ColorScheme,
            Metadata: null);
    }

    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Assemble(context).Spec;
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        // Ridgeline plot: each series' pooled values are drawn as a filled KDE
        // silhouette whose baseline sits at the series index.

        var dataSeries = context.DataSource.GetBoxNumericalSeries();
        var paletteColors = context.ColorScheme.SeriesColors;

        // Colours cycle through the palette by index. With three palette colours, series 3 reuses
        // colour 0, and an empty palette gives every series the same fixed fallback colour.
        var resolved = new RgbColor[dataSeries.Count];
        for (var i = 0; i < dataSeries.Count; i++)
            resolved[i] = paletteColors.Count > 0 ? paletteColors[i % paletteColors.Count] : RgbColor.FromRgb(0x46, 0x82, 0xB4);

        var yTitle = ResolveTitles(context);
        // When the context supplies no ridgeline options, a default options record is used
        // instead.
        var opts = context.Ridgeline ?? new RidgelineOptions(1.5, 0.6, 1.5, 200);

        // Pool sample arrays per series across all subgroups.
        var pooled = PoolSamples(dataSeries);

        // Compute global X range from all pooled values.
        var (xMin, xMax) = ComputeXRange(pooled);
        // Each baseline sits at an integer, so these bounds leave half a unit around it. With
        // three series the range is -0.5 to 2.5. The range is reported in the axes metadata but is
        // not set on the layout's y axis, where scaled ridges may rise above it.
        var yMin = -0.5;
        var yMax = dataSeries.Count - 0.5;

        var range = new AxisRange(xMin, xMax, yMin, yMax);
        var layout = BuildLayout(context, range, yTitle.X, yTitle.Y, yTitle.Title, dataSeries);

        var plotlySpec = new PlotlySpec { Layout = layout };

        // Point count and ridge scale fall back to fixed values when the options hold zero or
        // negative numbers.
        var n = opts.KdePointCount > 0 ? opts.KdePointCount : 200;
        var scale = opts.RidgeScale > 0 ? opts.RidgeScale : 1.5;

        for (var si = 0; si < dataSeries.Count; si++)
        {
            var trace = BuildRidgeTrace(dataSeries[si], pooled[si], si, resolved[si], opts, n, scale);
            // Series with too few values produce no trace, so trace positions in Data can differ
            // from series indices. The series metadata still lists every series.
            if (trace != null)
                plotlySpec.Data.Add(trace);
        }

        return new AssembledSpec(plotlySpec, dataSeries, resolved, range, yTitle.X, yTitle.Y, yTitle.Title);
    }

    /// <summary>
    /// Gives one flat list per series in series order, so pooled[i] matches dataSeries[i]. Null
    /// subgroup lists and null value arrays are skipped, and such a series yields an empty list.
    /// </summary>
    private static IReadOnlyList<List<double>> PoolSamples(IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        var result = new List<List<double>>(dataSeries.Count);
        foreach (var series in dataSeries)
        {
            var pool = new List<double>();
            if (series.SubGroups != null)
                foreach (var sg in series.SubGroups)
                    if (sg.Values != null)
                        pool.AddRange(sg.Values);
            result.Add(pool);
        }
        return result;
    }

    /// <summary>
    /// Pads the data span by 5% on each side. Values 2 to 12 give padding 0.5 and a range of 1.5 to
    /// 12.5. A single repeated value 5 gives 4 to 6, and no data at all gives 0 to 1.
    /// </summary>
    private static (double XMin, double XMax) ComputeXRange(IReadOnlyList<List<double>> pooled)
    {
        var all = pooled.SelectMany(p => p).ToList();
        if (all.Count == 0)
            return (0, 1);
        var minVal = all.Min();
        var maxVal = all.Max();
        if (minVal == maxVal)
            return (minVal - 1, maxVal + 1);
        var padding = (maxVal - minVal) * 0.05;
        return (minVal - padding, maxVal + padding);
    }

    private static (string X, string Y, string Title) ResolveTitles(PlotSpecContext context)
    {
        var (xTitle, yTitle, title) = context.DataSource.GetAxisTitles();
        // Null titles become empty strings, which BuildLayout treats as "no title".
        return (xTitle ?? "", yTitle ?? "", title ?? "");
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle,
        IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        var cs = context.ColorScheme;
        // The legend title depends on the colour column references, and an empty result leaves the
        // legend untitled.
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var tickVals = new List<double>(dataSeries.Count);
        var tickText = new List<string>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
        {
            tickVals.Add(i);
            // Tick i labels the baseline of series i, and unnamed series are shown as "Category
            // i".
            tickText.Add(dataSeries[i].Name ?? $"Category {i}");
        }

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(cs.PaneColor),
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
                TickVals = tickVals,
                TickText = tickText
            }
        };

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(cs.HeaderColor) }
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(cs.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle }
        };

        return layout;
    }

    private static PlotlyTrace? BuildRidgeTrace(
        BoxNumericalSeries series,
        IReadOnlyList<double> pooled,
        int seriesIndex,
        RgbColor color,
        RidgelineOptions opts,
        int nPoints,
        double ridgeScale)
    {
        // A density estimate needs at least two values, so such series produce no ridge.
        if (pooled == null || pooled.Count < 2)
            return null;

        var kde = PortableGaussianKde.Estimate(pooled, nPoints);
        if (kde.Count == 0)
            return null;

        // Build a closed polygon: start and end on the baseline at the first and
        // last KDE points so the filled silhouette closes.
        var xs = new List<double>(kde.Count + 2);
        var ys = new List<double>(kde.Count + 2);

        xs.Add(Math.Round(kde[0].Value, 6)); ys.Add(seriesIndex);

        foreach (var (x, d) in kde)
        {
            xs.Add(Math.Round(x, 6));
            // Density is scaled and lifted onto the baseline. A density of 0.4 with scale 1.5 for
            // series 2 lands at y = 2.6.
            ys.Add(Math.Round(d * ridgeScale + seriesIndex, 6));
        }

        xs.Add(Math.Round(kde[^1].Value, 6)); ys.Add(seriesIndex);

        var cssColor = PlotlyColorFormatter.ToCss(color);
        // Opacity is clamped to 0–1, converted to 0–255 and written as two hex digits appended to
        // the CSS colour. An opacity of 0.6 gives 153, which is "99".
        var fillAlpha = ((int)(Math.Clamp(opts.FillOpacity, 0, 1) * 255))
            .ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        var fillColor = cssColor + fillAlpha;
        var lineWidth = opts.LineThickness > 0 ? opts.LineThickness : 1.5;

        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            Name = series.Name,
            X = xs,
            Y = ys,
            Fill = "toself",
            FillColor = fillColor,
            Line = new PlotlyLine { Color = cssColor, Width = lineWidth },
            HoverTemplate = $"<b>{series.Name}</b><br>Value: %{{x:.4f}}<extra></extra>"
        };
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BoxNumericalSeries> dataSeries,
        RgbColor[] colors)
    {
        // Colours are paired by index with the same array Assemble used for the traces, so the
        // metadata matches the drawn colours.
        var list = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
            list.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        return list;
    }

    /// <summary>
    /// Carries everything Assemble computed so that Build can fill the axes and series metadata
    /// without recomputing it.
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
