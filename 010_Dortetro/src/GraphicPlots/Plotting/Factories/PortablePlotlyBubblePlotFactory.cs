/*
 * Turns a data source's bubble series into a Plotly scatter-with-markers spec, one trace per
 * series that has at least one point with finite X and Y. Assemble is the shared core: it resolves
 * colours, computes padded axis ranges and titles, builds the layout and traces, and bundles them
 * in AssembledSpec. Build and BuildPlotlySpec then derive a row mapping from the same series,
 * write it into the spec's customdata and enable brush selection. Build also wraps the result with
 * axis, series and mapping metadata.
 */
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Public PlotlySpec factory for Bubble plots. Data contract (preserved
/// from <c>PlotlyBubblePlotFactory</c>): each <see cref="
/// BubblePointSeries"/> contributes one Plotly scatter-with-markers
/// trace; per-point bubble size is normalised into
/// [<see cref="BubbleOptions.MinBubbleSize"/>, <see
/// cref="BubbleOptions.MaxBubbleSize"/>]. <c>customdata</c> per series
/// is the projected <c>SourceRowIndex</c> array consumed by the
/// returned <see cref="PlotSpecRowMapping"/>. Axis maxima are padded
/// 5% beyond the observed maximum; the Y axis starts at zero or below.
/// Brush selection is enabled post-construction.</summary>
public sealed class PortablePlotlyBubblePlotFactory : IPlotSpecFactory
{
    /// <inheritdoc />
    public PlotTypes PlotType => PlotTypes.BubblePlot;

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">
    /// <paramref name="context"/> is <c>null</c>.</exception>
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The row mapping is built from the same series list Assemble used, so its per-trace
        // arrays line up with the traces in the spec.
        var assembled = Assemble(context);
        var mapping = BuildRowMapping(assembled.DataSeries);
        PlotlySpecCustomDataExtensions.InjectFromRowMapping(assembled.Spec, mapping);
        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);

        // Axes report the padded range from ComputeAxisRange, so they match the ranges written
        // into the Plotly layout.
        return new PlotSpec(
            PlotType: PlotTypes.BubblePlot,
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
            RowMapping: mapping,
            ColorScheme: context.ColorScheme,
            Metadata: null);
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">
    /// <paramref name="context"/> is <c>null</c>.</exception>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);
        // Does the same steps as Build, but drops the mapping after injecting it and returns only
        // the Plotly spec.
        PlotlySpecCustomDataExtensions.InjectFromRowMapping(assembled.Spec, BuildRowMapping(assembled.DataSeries));
        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);
        return assembled.Spec;
    }

    /// <summary>
    /// Colours, axis range and titles are all resolved before any trace is built, because the
    /// layout needs the range and titles and each trace needs its colour.
    /// </summary>
    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetBubbleNumericalSeries();
        var seriesColors = context.ColorScheme.SeriesColors;

        var resolvedColors = new RgbColor[dataSeries.Count];
        for (int s = 0; s < dataSeries.Count; s++)
        {
            // The palette is cycled by series index: with 3 palette colours and 5 series, the
            // series get colours 0, 1, 2, 0, 1. An empty palette gives every series one fixed
            // fallback RGB colour.
            resolvedColors[s] = seriesColors.Count > 0
                ? seriesColors[s % seriesColors.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        var range = ComputeAxisRange(dataSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        // When the context supplies no bubble options, a fixed default BubbleOptions is used for
        // size scaling and opacity.
        var opts = context.Bubble ?? new BubbleOptions(0, 1, 0.65);

        var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        for (int s = 0; s < dataSeries.Count; s++)
        {
            var trace = BuildBubbleTrace(dataSeries[s], resolvedColors[s], opts);
            // A null trace means the series had no plottable point; it is left out of spec.Data,
            // and BuildRowMapping skips the same series so trace indexes stay aligned.
            if (trace is not null)
                spec.Data.Add(trace);
        }

        // Runs once every trace is in the spec, using the context's X axis format.
        DateAxisHelper.ApplyIfNeeded(spec, context.XAxisFormat);

        return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    /// <summary>
    /// Bounds come only from points with finite X and Y, the same filter the traces use. The Y
    /// minimum is pulled down to zero when all Y values are positive. Each maximum is padded by 5%
    /// of the span. Example: X from 2 to 10 and Y from 3 to 8 give X 2 to 10.4 and Y 0 to 8.4.
    /// </summary>
    private static AxisRange ComputeAxisRange(IReadOnlyList<BubblePointSeries> dataSeries)
    {
        var nonEmpty = dataSeries.Where(s => s.Points is { Count: > 0 }).ToList();
        // No series with points, or no finite points at all, falls back to a unit range of 0 to 1
        // on both axes.
        if (nonEmpty.Count == 0)
            return new AxisRange(0, 1, 0, 1);

        var flat = nonEmpty.SelectMany(s => s.Points)
            .Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToList();
        if (flat.Count == 0)
            return new AxisRange(0, 1, 0, 1);
        double xMax = flat.Max(p => p.X);
        double xMin = flat.Min(p => p.X);
        double yMax = flat.Max(p => p.Y);
        double yMin = flat.Min(p => p.Y);
        if (double.IsNaN(xMax)) xMax = 1;
        if (double.IsNaN(xMin)) xMin = 0;
        if (double.IsNaN(yMax)) yMax = 1;
        if (double.IsNaN(yMin)) yMin = 0;

        if (yMin > 0) yMin = 0;

        double xRange = xMax - xMin;
        double yRange = yMax - yMin;
        // A zero span would give no padding, so the span becomes the absolute maximum, or 1 if
        // that is zero. Example: all X equal to 5 gives X 5 to 5.25, and all X equal to 0 gives X
        // 0 to 0.05.
        if (xRange == 0) xRange = Math.Abs(xMax) > 0 ? Math.Abs(xMax) : 1;
        if (yRange == 0) yRange = Math.Abs(yMax) > 0 ? Math.Abs(yMax) : 1;

        return new AxisRange(
            XMin: xMin,
            XMax: xMax + (xRange * 0.05),
            YMin: yMin,
            YMax: yMax + (yRange * 0.05));
    }

    /// <summary>
    /// Explicit axis titles from the data source win. Otherwise the first numeric column names X
    /// and the second names Y. A missing name becomes an empty string, which BuildLayout treats as
    /// no title.
    /// </summary>
    private static (string X, string Y, string Title) ResolveTitles(PlotSpecContext context)
    {
        var (xColumn, yColumn, stringTitle) = context.DataSource.GetAxisTitles();

        var numericNames = context.DataSource.GetNamesFromNumericColumns();
        string xTitle = !string.IsNullOrEmpty(xColumn)
            ? xColumn
            : (numericNames.Count > 0 ? numericNames[0] : "");
        string yTitle = !string.IsNullOrEmpty(yColumn)
            ? yColumn
            : (numericNames.Count > 1 ? numericNames[1] : "");
        // The generated title needs at least three numeric columns. Example: columns A, B and C
        // give "B vs A (size: C)".
        string plotTitle = !string.IsNullOrEmpty(stringTitle)
            ? stringTitle
            : (numericNames.Count >= 3 ? $"{numericNames[1]} vs {numericNames[0]} (size: {numericNames[2]})" : "");

        return (xTitle, yTitle, plotTitle);
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle)
    {
        var scheme = context.ColorScheme;
        // The legend title is derived from the colour column references and is omitted when empty.
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = new List<double> { range.XMin, range.XMax },
            },
            YAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = new List<double> { range.YMin, range.YMax },
            },
        };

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

    private static PlotlyTrace? BuildBubbleTrace(
        BubblePointSeries series,
        RgbColor color,
        BubbleOptions opts)
    {
        // Returns null for a null or empty point list, and again below if no point has finite X
        // and Y.
        if (series.Points is not { Count: > 0 })
            return null;

        var xs = new List<double>(series.Points.Count);
        var ys = new List<double>(series.Points.Count);
        var sizes = new List<double>(series.Points.Count);
        var hover = new List<string>(series.Points.Count);

        // Sizes are a linear map of each point's Size into the option bounds: Size 0 gives
        // MinBubbleSize and Size 1 gives MaxBubbleSize. Example: Size 0.5 with bounds 10 to 40
        // gives 25.
        double bubbleRange = opts.MaxBubbleSize - opts.MinBubbleSize;
        foreach (var p in series.Points)
        {
            // Points with NaN or infinite X or Y are skipped. BuildRowMapping applies the matching
            // filter so the mapping and the trace have the same number of points.
            if (double.IsNaN(p.X) || double.IsInfinity(p.X) ||
                double.IsNaN(p.Y) || double.IsInfinity(p.Y))
                continue;

            xs.Add(p.X);
            ys.Add(p.Y);
            sizes.Add((p.Size * bubbleRange) + opts.MinBubbleSize);
            // Invariant formatting keeps '.' as the decimal separator whatever the current
            // culture. X and Y use 6 significant digits and Size uses 4.
            hover.Add(FormattableString.Invariant(
                $"<b>{series.Name}</b><br>X: {p.X:G6}<br>Y: {p.Y:G6}<br>Size: {p.Size:G4}"));
        }

        if (xs.Count == 0)
            return null;

        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "markers",
            Name = series.Name,
            X = xs,
            Y = ys,
            Text = hover,
            HoverTemplate = "%{text}<extra></extra>",
            Opacity = opts.Opacity,
            Marker = new PlotlyMarker
            {
                Color = PlotlyColorFormatter.ToCss(color),
                Size = sizes,
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = 0.5 },
            },
        };
    }

    /// <summary>
    /// Produces one entry per input series, including series that produced no trace, so its indexes
    /// follow dataSeries and not spec.Data.
    /// </summary>
    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BubblePointSeries> dataSeries,
        RgbColor[] colors)
    {
        var list = new List<PlotSpecSeries>(dataSeries.Count);
        for (int s = 0; s < dataSeries.Count; s++)
            list.Add(new PlotSpecSeries(dataSeries[s].Name, colors[s]));
        return list;
    }

    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BubblePointSeries> dataSeries)
    {
        // Gets one per-trace list for each series that yields a trace, in series order, matching
        // the trace order in spec.Data.
        var all = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (var s in dataSeries)
        {
            // One entry is added per point kept in the trace, in point order; series without a trace
            // add none. A negative SourceRowIndex becomes an
            // empty array, meaning the point has no source row.
            var perTrace = new List<IReadOnlyList<int>>(s.Points?.Count ?? 0);
            if (s.Points is not null)
                foreach (var p in s.Points.Where(q => double.IsFinite(q.X) && double.IsFinite(q.Y)))
                    perTrace.Add(p.SourceRowIndex >= 0
                        ? new[] { p.SourceRowIndex }
                        : Array.Empty<int>());
            if (perTrace.Count > 0)
                all.Add(perTrace);
        }
        return new PlotSpecRowMapping(all);
    }

    /// <summary>
    /// Carries Assemble's intermediate results, so Build and BuildPlotlySpec reuse one assembly
    /// pass instead of recomputing colours, range and titles.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BubblePointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    /// <summary>
    /// Holds the final padded axis bounds shared by the layout ranges and the PlotSpecAxes
    /// metadata.
    /// </summary>
    private readonly record struct AxisRange(
        double XMin,
        double XMax,
        double YMin,
        double YMax);
}
