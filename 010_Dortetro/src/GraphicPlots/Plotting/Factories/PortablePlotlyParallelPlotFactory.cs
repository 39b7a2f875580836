using System.Collections.Generic;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Builds a Plotly parallel-coordinates <see cref="PlotSpec"/> sourced from
/// <see cref="IPlotSpecDataSource.GetSplomDimensions"/>.
/// </summary>
public sealed class PortablePlotlyParallelPlotFactory : IPlotSpecFactory
{
    /// <summary>
    /// Reports only ParallelPlot; the returned spec is always tagged ParallelPlot whatever the
    /// context holds.
    /// </summary>
    public PlotTypes PlotType => PlotTypes.ParallelPlot;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Assemble returns a null Spec when there are no dimensions, so every use of
        // assembled.Spec below is null-guarded.
        var assembled = Assemble(context);

        // Emit per-trace row provenance so chart clicks route to the source rows.
        // parcoords has no per-category bucketing, so the mapping is the single
        // all-rows-into-one-trace identity entry — `TraceToRows[0] = [0..N)`.
        PlotSpecRowMapping rowMapping = BuildIdentityRowMapping(assembled.Data);

        // Injection is skipped for an empty mapping, which happens with no dimensions or zero
        // rows, so an empty chart carries no provenance.
        if (assembled.Spec is not null && rowMapping.TraceToRows.Count > 0)
            assembled.Spec.InjectFromRowMapping(rowMapping);

        // An empty string stands in for the JSON when there was nothing to plot.
        string specJson = assembled.Spec?.ToJson() ?? "";

        // Parcoords draws its own axis per dimension, so the shared axis box carries only the
        // title and zero ranges.
        var axes = new PlotSpecAxes(
            XAxisTitle: "", YAxisTitle: "", PlotTitle: assembled.PlotTitle,
            XMin: 0, XMax: 0, YMin: 0, YMax: 0);

        // One series entry per dimension, all in the same colour; it describes axes, not category
        // colours.
        var series = BuildSeriesMetadata(assembled.Data, context.ColorScheme);

        return new PlotSpec(
            PlotType: PlotTypes.ParallelPlot,
            PlotlyJson: specJson,
            Axes: axes,
            Series: series,
            RowMapping: rowMapping,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Direct typed-spec entry. Drives the same <c>Assemble</c> helper as
    /// <see cref="Build"/> so layout, parcoords trace, per-axis range, and
    /// source-row injection stay consistent across both paths.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);

        // Same injection rule as Build, so the typed and JSON paths carry identical provenance.
        PlotSpecRowMapping rowMapping = BuildIdentityRowMapping(assembled.Data);
        if (assembled.Spec is not null && rowMapping.TraceToRows.Count > 0)
            assembled.Spec.InjectFromRowMapping(rowMapping);

        // Can be null when the SPLOM had no dimensions.
        return assembled.Spec;
    }

    /// <summary>
    /// Builds an identity <see cref="PlotSpecRowMapping"/> for the parcoords trace:
    /// a single trace at index 0 holding <c>[0, 1, …, rowCount-1]</c>. Empty when the
    /// SPLOM carried no dimensions or a zero row count.
    /// </summary>
    private static PlotSpecRowMapping BuildIdentityRowMapping(SplomData data)
    {
        if (data?.Dimensions is null || data.Dimensions.Count == 0) return PlotSpecRowMapping.Empty;
        // Row count comes from the first dimension only; the other dimensions are assumed to be
        // the same length.
        int rowCount = data.Dimensions[0].Values?.Count ?? 0;
        if (rowCount == 0) return PlotSpecRowMapping.Empty;

        // Trace 0 contains every source row in index order — BuildParcoordsTrace
        // never splits the trace along category labels.
        var rows = new List<IReadOnlyList<int>>(rowCount);
        // Each plotted line maps to exactly one source row, e.g. 3 rows give [[0],[1],[2]] under
        // trace 0.
        for (int i = 0; i < rowCount; i++)
            rows.Add(new[] { i });

        // Exactly one trace entry, because BuildParcoordsTrace emits a single trace.
        var perTrace = new List<IReadOnlyList<IReadOnlyList<int>>>
        {
            rows,
        };
        return new PlotSpecRowMapping(
            perTrace);
    }

    /// <summary>
    /// Assembles the parallel-coordinates spec body shared between
    /// <see cref="Build"/>'s JSON path and <see cref="BuildPlotlySpec"/>'s typed path.
    /// Returns a null spec when the SPLOM carries no dimensions.
    /// </summary>
    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        SplomData data = context.DataSource.GetSplomDimensions();
        // Defaults used when the context has no parallel options: no normalisation, opacity 0.3,
        // line width 1.0, Viridis scale.
        var opts = context.Parallel ?? new ParallelOptions(false, 0.3, 1.0, "Viridis");
        string plotTitle = context.DataSource.GetAxisTitles().Item3 ?? "";

        // With no dimensions no layout is built, and Build and BuildPlotlySpec see a null Spec.
        if (data.Dimensions == null || data.Dimensions.Count == 0)
            return new AssembledSpec(Spec: null, Data: data, PlotTitle: plotTitle);

        PlotlyLayout layout = BuildLayout(context, plotTitle);

        return new AssembledSpec(
            Spec: new PlotlySpec { Layout = layout, Data = { BuildParcoordsTrace(data, opts, context.ColorScheme) } },
            Data: data,
            PlotTitle: plotTitle);
    }

    private static PlotlyLayout BuildLayout(PlotSpecContext context, string plotTitle)
    {
        ColorSchemeSpec scheme = context.ColorScheme;
        // Color-column legend title. Empty when only the static series color is in play.
        string colorLegendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        // The legend is hidden; category colours are shown through the colour scale bar instead.
        var layout = new PlotlyLayout
        {
            Template    = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor= "#ffffff",
            HoverMode   = "closest",
            ShowLegend  = false,
            Margin      = new PlotlyMargin(),
        };
        if (!string.IsNullOrEmpty(plotTitle))
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) },
            };
        // The legend is styled even though ShowLegend is false, so turning it on later needs no
        // extra setup.
        layout.Legend = new PlotlyLegend
        {
            Font    = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title   = !string.IsNullOrEmpty(colorLegendTitle)
                        ? new PlotlyTitle { Text = colorLegendTitle }
                        : null,
        };
        return layout;
    }

    /// <summary>
    /// Builds the parcoords trace. Every SPLOM dimension becomes one parcoords axis.
    /// Values are passed through unclamped; each <see cref="PlotlyDimension"/> carries a
    /// fixed <see cref="PlotlyDimension.Range"/> = [min, max] of the dimension's finite
    /// values so the axis stays pinned instead of auto-fitting to the current data subset.
    /// </summary>
    private static PlotlyTrace BuildParcoordsTrace(SplomData data, ParallelOptions opts, ColorSchemeSpec scheme)
    {
        // Row count again comes from the first dimension; it decides whether category colouring
        // can be applied.
        int rowCount = (data.Dimensions.Count > 0 && data.Dimensions[0].Values is not null)
            ? data.Dimensions[0].Values.Count
            : 0;

        var dims = new List<PlotlyDimension>(data.Dimensions.Count);
        foreach (SplomDimension dim in data.Dimensions)
        {
            IReadOnlyList<double> srcValues = dim.Values ?? System.Array.Empty<double>();

            // Values are passed through unclamped so hover values and sliders read
            // the true source values; the range ignores NaN/Inf cells.
            var values = new List<double>(srcValues.Count);
            // Sentinels detect a dimension with no finite values: if the loop never moves them,
            // the fallback below applies.
            double minVal = double.MaxValue, maxVal = double.MinValue;
            for (int i = 0; i < srcValues.Count; i++)
            {
                double v = srcValues[i];
                values.Add(v);
                if (!double.IsNaN(v) && !double.IsInfinity(v))
                {
                    if (v < minVal) minVal = v;
                    if (v > maxVal) maxVal = v;
                }
            }

            // No finite values: fall back to [0, 1].
            if (minVal == double.MaxValue) minVal = 0.0;
            // Min and max fall back together, since both stay at their sentinels only when no
            // value was finite.
            if (maxVal == double.MinValue) maxVal = 1.0;

            // Normalising is skipped for a constant column (span 0), which keeps its raw values
            // and a zero-width range. Example: values 2, 4, 6 become 0, 0.5, 1 with range [0, 1].
            // NaN and Inf cells stay non-finite after scaling.
            if (opts.NormalizeValues && maxVal - minVal > 0)
            {
                double span = maxVal - minVal;
                for (int i = 0; i < values.Count; i++) values[i] = (values[i] - minVal) / span;
                minVal = 0.0;
                maxVal = 1.0;
            }

            dims.Add(new PlotlyDimension
            {
                Label  = dim.Label ?? "",
                Values = values,
                Range  = new List<double> { minVal, maxVal },
            });
        }

        var trace = new PlotlyTrace
        {
            Type       = "parcoords",
            Dimensions = dims,
            Opacity    = opts.LineOpacity,
        };

        // Use category-based coloring when available
        if (data.CategoryLabels is not null && data.CategoryLabels.Count == rowCount && rowCount > 0)
        {
            // Distinct keeps first-seen order, so colour indices follow where each label first
            // appears. Example: labels B, A, B give indices 1→B=0, A=1, B=0.
            var uniqueLabels = new List<string>(data.CategoryLabels.Distinct());
            var labelToIdx = new Dictionary<string, int>();
            for (int i = 0; i < uniqueLabels.Count; i++) labelToIdx[uniqueLabels[i]] = i;

            var colorVals = new List<double>(rowCount);
            for (int i = 0; i < rowCount; i++)
                colorVals.Add(labelToIdx.TryGetValue(data.CategoryLabels[i], out int ci) ? ci : 0);

            // The colour is a numeric index mapped through the colour scale, and ShowScale stands
            // in for the hidden legend.
            trace.Line = new PlotlyLine
            {
                Color      = colorVals,
                ColorScale = opts.LineColorScale,
                ShowScale  = true,
                Width      = opts.LineThickness,
            };
        }
        else
        {
            // With an empty palette a fixed fallback colour is used, the same one
            // BuildSeriesMetadata uses.
            RgbColor c = scheme.SeriesColors.Count > 0
                ? scheme.SeriesColors[0]
                : RgbColor.FromRgb(70, 130, 180);
            trace.Line = new PlotlyLine { Color = PlotlyColorFormatter.ToCss(c), Width = opts.LineThickness };
        }

        return trace;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(SplomData data, ColorSchemeSpec scheme)
    {
        if (data.Dimensions == null || data.Dimensions.Count == 0) return System.Array.Empty<PlotSpecSeries>();

        var color = scheme.SeriesColors.Count > 0
            ? scheme.SeriesColors[0]
            : RgbColor.FromRgb(70, 130, 180);

        var result = new List<PlotSpecSeries>(data.Dimensions.Count);
        foreach (var dim in data.Dimensions)
            result.Add(new PlotSpecSeries(Name: dim.Label ?? "", Color: color));
        return result;
    }

    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        SplomData Data,
        string PlotTitle);
}
