/*
 * Builds a Plotly lollipop chart, drawing each data series as a thin bar trace (the stem) with a
 * marker trace (the dot) over it at the same X/Y points. Assemble pulls the series from the
 * context, gives each one a color and computes axis ranges and titles. It then creates the layout
 * and appends both traces per series. A row mapping is built separately; it skips exactly the
 * series and points that the traces skip, so each mapping entry lines up with a trace in
 * spec.Data. Build wraps the result with axes and series metadata, while BuildPlotlySpec returns
 * the raw Plotly spec.
 */
using System.Globalization;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

public sealed class PortablePlotlyLollipopPlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.Lollipop;

    /// <summary>
    /// Each call re-reads the data source and rebuilds the whole spec. The row mapping is injected
    /// only after Assemble has added every trace.
    /// </summary>
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        var mapping = BuildRowMapping(assembled.DataSeries);
        assembled.Spec.InjectFromRowMapping(mapping);

        // Metadata holds one entry for every series, including empty ones, whereas the mapping and
        // traces leave empty series out.
        IReadOnlyList<PlotSpecSeries> seriesMetadata = BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors);
        var axes = new PlotSpecAxes(
            assembled.XTitle, assembled.YTitle, assembled.PlotTitle,
            assembled.Range.XMin, assembled.Range.XMax, assembled.Range.YMin, assembled.Range.YMax);

        return new PlotSpec(PlotTypes.Lollipop, assembled.Spec.ToJson(), axes, seriesMetadata, mapping, context.ColorScheme, null);
    }

    /// <summary>
    /// Runs the same assembly and mapping injection as Build, but returns the Plotly model without
    /// the axes, metadata or color scheme.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        PlotSpecRowMapping mapping = BuildRowMapping(assembled.DataSeries);
        assembled.Spec.InjectFromRowMapping(mapping);

        return assembled.Spec;
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        IReadOnlyList<ScatterPointSeries> dataSeries = context.DataSource.GetScatterNumericalSeries(-1);
        IReadOnlyList<RgbColor> paletteSeries = context.ColorScheme.SeriesColors;
        var resolvedColors = new RgbColor[dataSeries.Count];

        // Palette colors cycle by series index. With a palette of 3 colors, series 4 gets 4 % 3 =
        // 1, the second color. An empty palette gives every series one fixed fallback RGB color.
        for (int i = 0; i < dataSeries.Count; i++)
        {
            resolvedColors[i] = paletteSeries.Count > 0
                ? paletteSeries[i % paletteSeries.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        AxisRange range = ComputeAxisRange(dataSeries);
        (string xTitle, string yTitle, string plotTitle) = ResolveTitles(context);

        // These default options are used when the context supplies no lollipop settings.
        var opts = context.Lollipop ?? new LollipopOptions(0.03, 14, 1.0);
        PlotlyLayout layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        // Traces are appended in series order, two per series that still has a finite X, which is
        // the order BuildRowMapping assumes.
        for (int i = 0; i < dataSeries.Count; i++)
        {
            AddSeriesTraces(spec, dataSeries[i], resolvedColors[i], opts, context.CategoricalXLabels);
        }

        return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    private static AxisRange ComputeAxisRange(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        // Series with null or empty point lists are ignored. If none remain, a unit range of 0..1
        // on both axes is returned.
        var nonEmpty = dataSeries.Where(s => s.Points is { Count: > 0 }).ToList();
        if (nonEmpty.Count == 0)
        {
            return new AxisRange(XMin: 0, XMax: 1, YMin: 0, YMax: 1);
        }

        var allPoints = nonEmpty.SelectMany(s => s.Points).ToList();

        // Non-finite Y values count as 0, which matches how AddSeriesTraces plots them.
        double yMax = allPoints.Max(p => double.IsFinite(p.Y) ? p.Y : 0.0);
        double yMin = allPoints.Min(p => double.IsFinite(p.Y) ? p.Y : 0.0);
        if (double.IsNaN(yMax))
        {
            yMax = 1;
        }

        if (double.IsNaN(yMin))
        {
            yMin = 0;
        }

        // Lollipops are bar-like, so the value axis is anchored at 0 when the
        // data is non-negative.
        if (yMin > 0)
        {
            yMin = 0;
        }

        // Example: Y values 2..10 are anchored to 0..10, giving a range of 10, so yMax becomes
        // 10.5 and yMin stays 0. Y values -4..6 become -4.5..6.5. If every Y is 0, the range falls
        // back to 1, so the axis spans 0..0.05.
        double yRange = yMax - yMin;
        if (yRange == 0)
        {
            yRange = 1;
        }

        yMax += yRange * 0.05;
        if (yMin < 0)
        {
            yMin -= yRange * 0.05;
        }

        double xMax = allPoints.Max(p => p.X);
        // NaN X values are dropped before taking the minimum. If none remain, DefaultIfEmpty
        // yields NaN, which the check below turns into 0.
        double xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(xMax))
        {
            xMax = 1;
        }

        if (double.IsNaN(xMin))
        {
            xMin = 0;
        }

        return new AxisRange(XMin: xMin, XMax: xMax, YMin: yMin, YMax: yMax);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        (string? xTitle, string? yTitle, string? plotTitle) = context.DataSource.GetAxisTitles();

        // Missing titles become empty strings. BuildLayout treats an empty string as "no title"
        // and omits the title object.
        return (xTitle ?? string.Empty, yTitle ?? string.Empty, plotTitle ?? string.Empty);
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle)
    {
        ColorSchemeSpec scheme = context.ColorScheme;
        // The legend title is derived from the color columns and is left out when it is null or
        // empty.
        string? legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            BarMode = "overlay",
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
                ShowLine = true,
                ShowGrid = true,
            },
            YAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = [range.YMin, range.YMax],
            },
        };

        // Categorical X labels supplied by the caller replace the numeric ticks
        // on the X axis.
        if (context.CategoricalXLabels is { Count: > 0 } labels)
        {
            // Each dictionary key becomes a tick position and its value the tick label, in the
            // dictionary's enumeration order.
            layout.XAxis.TickVals = [];
            layout.XAxis.TickText = [];
            foreach (KeyValuePair<int, string> kvp in labels)
            {
                layout.XAxis.TickVals.Add(kvp.Key);
                layout.XAxis.TickText.Add(kvp.Value);
            }
        }

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) },
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
        };

        return layout;
    }

    private static void AddSeriesTraces(
        PlotlySpec spec,
        ScatterPointSeries series,
        RgbColor color,
        LollipopOptions opts,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        // An empty series adds no traces, and BuildRowMapping skips it the same way.
        if (series.Points is null || series.Points.Count == 0)
        {
            return;
        }

        var xs = new List<double>(series.Points.Count);
        var ys = new List<double>(series.Points.Count);
        var hovertext = new List<string>(series.Points.Count);

        foreach (ScatterPoint point in series.Points)
        {
            // Points with a non-finite X are dropped entirely. Points with a non-finite Y are kept
            // and plotted at 0.
            if (double.IsNaN(point.X) || double.IsInfinity(point.X))
            {
                continue;
            }

            double yValue = double.IsNaN(point.Y) || double.IsInfinity(point.Y) ? 0.0 : point.Y;

            xs.Add(point.X);
            ys.Add(yValue);

            string? categoryLabel = null;
            // The category lookup truncates X, so X = 2.7 looks up key 2. When there is no label,
            // the fallback text keeps the full value, "Category 2.7".
            categoricalLabels?.TryGetValue((int)point.X, out categoryLabel);
            categoryLabel ??= "Category " + point.X.ToString(CultureInfo.InvariantCulture);

            // Invariant formatting keeps a '.' decimal separator. G6 shows 1234567 as 1.23457E+06.
            hovertext.Add(FormattableString.Invariant(
                $"<b>{series.Name}</b><br>{categoryLabel}: {yValue:G6}"));
        }

        if (xs.Count == 0)
        {
            return;
        }

        string colorString = PlotlyColorFormatter.ToCss(color);
        string legendGroup = series.Name;

        // The bar trace forms the stem. Its width comes from StemWidth, and TextPosition "none"
        // means the text is used only for hover.
        spec.Data.Add(new PlotlyTrace
        {
            Type = "bar",
            Name = series.Name,
            X = xs,
            Y = ys,
            Text = hovertext,
            TextPosition = "none",
            HoverTemplate = "%{text}<extra></extra>",
            LegendGroup = legendGroup,
            BarWidth = opts.StemWidth,
            Marker = new PlotlyMarker { Color = colorString },
        });

        // The marker trace reuses the same X/Y lists and hover text. It is hidden from the legend,
        // but sharing the legend group means one legend entry toggles both stem and dot.
        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter",
            Mode = "markers",
            Name = series.Name,
            X = xs,
            Y = ys,
            Text = hovertext,
            HoverTemplate = "%{text}<extra></extra>",
            ShowLegend = false,
            LegendGroup = legendGroup,
            Marker = new PlotlyMarker
            {
                Color = colorString,
                Size = (double)opts.DotSize,
                Opacity = opts.DotOpacity,
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = 1.0 },
            },
        });
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<ScatterPointSeries> dataSeries,
        RgbColor[] colors)
    {
        var seriesMetadata = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
        {
            seriesMetadata.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        }

        return seriesMetadata;
    }

    /// <summary>
    /// Lollipop renders each non-empty series as TWO Plotly traces (a bar and a
    /// marker) that share X/Y. The mapping mirrors that double-trace structure so
    /// plot interaction round-trips back to the correct source row.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        // Two traces per series is the upper bound, since empty series add nothing.
        var traces = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count * 2);

        foreach (ScatterPointSeries series in dataSeries)
        {
            if (series.Points is null || series.Points.Count == 0)
            {
                continue;
            }

            var stemTrace = new List<IReadOnlyList<int>>(series.Points.Count);
            foreach (ScatterPoint point in series.Points)
            {
                if (double.IsNaN(point.X) || double.IsInfinity(point.X))
                {
                    continue;
                }

                // A point with a negative source row index still gets a slot, an empty list, so
                // positions stay aligned with the trace's points.
                stemTrace.Add(point.SourceRowIndex >= 0 ? new[] { point.SourceRowIndex } : Array.Empty<int>());
            }

            // A series whose points all had a non-finite X produced no traces, so it must add no
            // mapping entries either.
            if (stemTrace.Count == 0)
            {
                continue;
            }

            // bar + marker traces share identical X/Y, so they share an identical
            // selection map. The same list reference is safe because it's read-only.
            traces.Add(stemTrace);
            // The second entry covers the marker trace, which always follows its bar trace in
            // spec.Data.
            traces.Add(stemTrace);
        }

        return new PlotSpecRowMapping(traces);
    }

    /// <summary>
    /// Carries the intermediate results of Assemble, so that Build can reuse the series, colors,
    /// range and titles without reading the data source again.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<ScatterPointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);
}
