using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Builds a Plotly pie or doughnut <see cref="PlotSpec"/> via the
/// <see cref="IPlotSpecDataSource"/> abstraction.
/// </summary>
/// <remarks>
/// Uses <see cref="IPlotSpecDataSource.GetPieSlices"/> so each consumer supplies
/// pie slices from its own data runtime.
/// </remarks>
public sealed class PortablePlotlyPieChartFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.PieChart;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        string specJson = assembled.Spec?.ToJson() ?? "";

        return new PlotSpec(
            PlotType:        context.Doughnut is not null ? PlotTypes.DoughnutChart : PlotTypes.PieChart,
            PlotlyJson:    specJson,
            Axes:        new PlotSpecAxes("", "", assembled.PlotTitle, 0, 1, 0, 1),
            Series:      BuildSeriesMetadata(assembled.Slices, assembled.ResolvedColors),
            RowMapping:  PlotSpecRowMapping.Empty,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Direct typed-spec entry. Drives the same <c>Assemble</c> helper as
    /// <see cref="Build"/> so layout, slice routing, and trace shape stay
    /// consistent across both paths.
    /// </summary>
    public Plotly.Models.PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Assemble(context).Spec;
    }

    /// <summary>
    /// Builds the Plotly pie/doughnut trace from already-resolved slices.
    /// Returns null when there are no slices.
    /// </summary>
    public static PlotlyTrace? BuildPieTrace(
        IReadOnlyList<PieSlice> slices,
        RgbColor[] resolvedColors,
        double holeFraction,
        bool showLabels,
        string labelPattern)
    {
        // resolvedColors must have at least slices.Count entries, because it is indexed per slice.
        if (slices is null || slices.Count == 0) return null;

        var labels = new List<string>(slices.Count);
        var values = new List<double>(slices.Count);
        var colorCss = new List<string>(slices.Count);
        for (int i = 0; i < slices.Count; i++)
        {
            labels.Add(slices[i].Label ?? "");
            values.Add(slices[i].Value);
            colorCss.Add(PlotlyColorFormatter.ToCss(resolvedColors[i]));
        }

        // Sort is false and direction is clockwise so slices keep data-source order, which keeps
        // customdata and colours aligned by index.
        var trace = new PlotlyTrace
        {
            Type   = "pie",
            Labels = labels,
            Values = values,
            Hole   = holeFraction > 0 ? holeFraction : null,
            Sort   = false,
            Direction = "clockwise",
            Marker = new PlotlyMarker
            {
                Colors = colorCss,
                Line   = new PlotlyMarkerLine { Color = "#ffffff", Width = 1.5 },
            },
            HoverTemplate = "<b>%{label}</b><br>Value: %{value}<br>Percent: %{percent}<extra></extra>",
        };

        // A null pattern with labels on hides the text rather than using the default pattern.
        if (showLabels && labelPattern is not null)
        {
            trace.TextInfo     = ConvertLabelPattern(labelPattern);
            trace.TextPosition = "auto";
        }
        else
        {
            trace.TextInfo = "none";
        }

        // Backfill per-slice provenance on the trace-level customdata so chart
        // clicks route to the slice's source rows. Slices without indices get
        // an empty row list.
        if (HasAnyRowProvenance(slices))
        {
            // An existing int[] is reused as-is; other lists are copied. A null entry becomes an
            // empty row list, so the index alignment with the slices is kept.
            var rows = new int[slices.Count][];
            for (int i = 0; i < slices.Count; i++)
                rows[i] = slices[i].SourceRowIndices is int[] arr
                    ? arr
                    : slices[i].SourceRowIndices?.ToArray() ?? System.Array.Empty<int>();
            trace.SetBucketRowIndicesCustomData(rows);
        }
        return trace;
    }

    /// <summary>
    /// True when at least one slice carries non-empty <see cref="PieSlice.SourceRowIndices"/>.
    /// Keeps the customdata unset for traces that have no provenance to ship.
    /// </summary>
    private static bool HasAnyRowProvenance(IReadOnlyList<PieSlice> slices)
    {
        for (int i = 0; i < slices.Count; i++)
        {
            var rows = slices[i].SourceRowIndices;
            if (rows is not null && rows.Count > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Translates a label pattern (e.g. <c>{A}: {VP:P0}</c>) into Plotly's
    /// <c>textinfo</c> tokens (e.g. <c>label+percent</c>). <c>{V}</c> maps to the raw
    /// value only when no percentage token is present; an unrecognised or empty
    /// pattern falls back to <c>label+percent</c>.
    /// </summary>
    internal static string ConvertLabelPattern(string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return "label+percent";

        var parts = new List<string>();
        if (pattern.Contains("{A}")) parts.Add("label");
        // When a percent token is present, value is dropped; {VP also contains {V, so "{VP:P0}"
        // alone yields only "percent".
        if (pattern.Contains("{V}") && !pattern.Contains("{VP")) parts.Add("value");
        if (pattern.Contains("{VP")) parts.Add("percent");
        return parts.Count > 0 ? string.Join("+", parts) : "label+percent";
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        IReadOnlyList<PieSlice> slices = context.DataSource.GetPieSlices();
        string plotTitle = context.DataSource.GetAxisTitles().Item3 ?? "";

        // Colours are resolved before the empty check so Build's series metadata and the assembled
        // spec share one array.
        RgbColor[] colors = ResolveColors(slices.Count, context.ColorScheme);

        if (slices.Count == 0)
            return new AssembledSpec(Spec: null, Slices: slices, ResolvedColors: colors, PlotTitle: plotTitle);

        // Without doughnut or pie options, labels show as "label: percent" with no hole. Doughnut
        // options take precedence over pie options.
        bool showLabels = true;
        string labelPattern = "{A}: {VP:P0}";
        double holeFraction = 0.0;
        if (context.Doughnut is { } d)
        {
            showLabels   = d.ShowLabels;
            labelPattern = d.LabelPattern;
            holeFraction = d.HoleFraction;
        }
        else if (context.Pie is { } p)
        {
            showLabels   = p.ShowLabels;
            labelPattern = p.LabelPattern;
        }

        PlotlyLayout layout = BuildLayout(context, plotTitle);
        var spec = new PlotlySpec { Layout = layout };
        PlotlyTrace? trace = BuildPieTrace(slices, colors, holeFraction, showLabels, labelPattern);
        if (trace is not null) spec.Data.Add(trace);

        return new AssembledSpec(spec, slices, colors, plotTitle);
    }

    internal static RgbColor[] ResolveColors(int sliceCount, ColorSchemeSpec scheme)
    {
        IReadOnlyList<RgbColor> palette = scheme.SeriesColors;
        var colors = new RgbColor[sliceCount];
        // The palette cycles; e.g. 5 slices with 3 colours give indices 0,1,2,0,1. An empty
        // palette gives every slice the same grey.
        for (int i = 0; i < sliceCount; i++)
            colors[i] = palette.Count > 0
                ? palette[i % palette.Count]
                : RgbColor.FromRgb(117, 117, 117);
        return colors;
    }

    internal static PlotlyLayout BuildLayout(PlotSpecContext context, string plotTitle)
    {
        ColorSchemeSpec scheme = context.ColorScheme;
        // Color legend title from the selected color columns; when empty the
        // legend stays untitled.
        string colorLegendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);
        var layout = new PlotlyLayout
        {
            Template    = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor= "#ffffff",
            HoverMode   = "closest",
            ShowLegend  = true,
            Margin      = new PlotlyMargin(),
        };
        if (!string.IsNullOrEmpty(plotTitle))
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) },
            };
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

    internal static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<PieSlice> slices, RgbColor[] colors)
    {
        // colors must have at least as many entries as slices; ResolveColors guarantees this when
        // called with slices.Count.
        var result = new List<PlotSpecSeries>(slices.Count);
        for (int i = 0; i < slices.Count; i++)
            result.Add(new PlotSpecSeries(Name: slices[i].Label ?? "", Color: colors[i]));
        return result;
    }

    /// <summary>
    /// Intermediate holder for the two-phase Plotly build. <see cref="BuildPlotlySpec"/>
    /// returns its spec directly; <see cref="Build"/> threads it through the JSON
    /// string + metadata pipeline.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec? Spec,
        IReadOnlyList<PieSlice> Slices,
        RgbColor[] ResolvedColors,
        string PlotTitle);
}
