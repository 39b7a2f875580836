namespace Dortetro.GraphicPlots.Plotting.Factories;

using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.GraphicPlots.Plotting;
using Dortetro.Output.Media;

using static Dortetro.GraphicPlots.Plotting.Factories.PlotlyColorFormatter;

/// <summary>
/// Yields a plotly.js-shaped spec for correlation matrices and pivot heatmaps, no rendering
/// engine required.
/// </summary>
/// <remarks>
/// <para>Design choices:</para>
/// <list type="bullet">
/// <item><description>
///   <b><c>colorscale</c> pinned to explicit LowColor/HighColor stops</b>, with built-in
///   defaults when the options leave them unset.
/// </description></item>
/// <item><description>
///   Diverging variant inserts a middle stop when <see cref="HeatmapOptions.UseDivergingScale"/>
///   is set.
/// </description></item>
/// <item><description>
///   <b>Cell labels as layout <c>annotations</c></b> with significance stars appended to the
///   text.
/// </description></item>
/// </list>
/// </remarks>
public sealed class PortablePlotlyHeatmapFactory : IPlotSpecFactory
{
    /// <inheritdoc />
    public PlotTypes PlotType => PlotTypes.Heatmap;

    /// <inheritdoc />
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        AssembledSpec assembled = Assemble(context);

        #pragma warning disable IDE0071
        // The spec is carried as serialised JSON with no series and an empty row mapping. Axis
        // titles are left blank because heatmap labels live in the trace.
        return new PlotSpec(PlotTypes.Heatmap,
                            assembled.Spec?.ToJson() ?? "",
                            new(XAxisTitle: "", YAxisTitle: "", PlotTitle: assembled.PlotTitle, XMin: 0, XMax: 1, YMin: 0, YMax: 1),
                            Array.Empty<PlotSpecSeries>(),
                            PlotSpecRowMapping.Empty,
                            context.ColorScheme);
        #pragma warning restore IDE0071
    }

    /// <inheritdoc />
    /// <remarks>
    /// Returns <c>null</c> when the data source yields no value matrix or no axis labels.
    /// </remarks>
    public PlotlySpec? BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Assemble(context).Spec;
    }

    // Shared assembly: BuildPlotlySpec returns the typed tree; Build serialises it straight into
    // PlotSpec.TraceJson.
    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        HeatmapMatrix matrix = context.DataSource.GetHeatmapMatrix();
        // Missing heatmap options fall back to a default HeatmapOptions instance.
        HeatmapOptions opts = context.Heatmap ?? new HeatmapOptions();
        string plotTitle = context.DataSource.GetAxisTitles().Item3 ?? "";

        // A missing or empty Z, or missing axis labels, produce no spec at all, only the title.
        // Build then emits an empty TraceJson and callers of BuildPlotlySpec get null.
        if (matrix.Z is null || matrix.Z.Count == 0 || matrix.XLabels is null || matrix.YLabels is null)
        {
            return new AssembledSpec(Spec: null, PlotTitle: plotTitle);
        }

        PlotlyLayout layout = BuildLayout(context, plotTitle);

        var spec = new PlotlySpec
        {
            Layout = layout
        };

        spec.Data.Add(BuildHeatmapTrace(matrix, opts));

        // Annotations are added only when they are requested and there are cells to label.
        // Otherwise Annotations stays unset on the layout.
        if (opts.ShowCellValues && matrix.Cells is { Count: > 0 })
        {
            layout.Annotations = BuildAnnotations(matrix, opts);
        }

        return new AssembledSpec(Spec: spec, PlotTitle: plotTitle);
    }

    private static PlotlyTrace BuildHeatmapTrace(HeatmapMatrix matrix, HeatmapOptions opts)
    {
        // Plotly cannot read a null row, so the payload replaces it with an empty row. The source
        // matrix is passed through as is when no row is null, and copied only when one is.
        object zPayload = ZPayload(matrix.Z!);

        List<object[]> colorScale = BuildColorScale(opts);

        var trace = new PlotlyTrace
        {
            Type = "heatmap",
            Z = zPayload,
            X = matrix.XLabels,
            Y = matrix.YLabels,
            ColorScale = colorScale,
            ShowScale = true,
            XGap = opts.CellBorderThickness,
            YGap = opts.CellBorderThickness,
            HoverTemplate = "<b>%{y} / %{x}</b><br>" +
                            "Value: %{z:.4f}<extra></extra>"
        };

        if (matrix.CellRowIndices is { Count: > 0 })
        {
            // Each heatmap cell carries its list of source row indices as customdata. A null list
            // of cells gives an empty array, and a null cell gives an empty row list, so every
            // index in CustomData stays addressable.
            trace.CustomData = matrix.CellRowIndices.Select(ToCellIndexArray).ToArray();
        }

        // Correlation matrices live on a fixed -1..+1 range regardless of the observed extremes —
        // the legend reads honestly and diverging scales center at 0.
        if (matrix.IsCorrelationMatrix)
        {
            trace.ZMin = -1.0;
            trace.ZMax = +1.0;
        }
        else
        {
            // Non-correlation data spans its own observed extremes. A diverging scale then centres
            // on the midpoint of MinValue and MaxValue, not on 0.
            trace.ZMin = matrix.MinValue;
            trace.ZMax = matrix.MaxValue;
        }

        return trace;
    }

    private static int[][] ToCellIndexArray(IReadOnlyList<IReadOnlyList<int>>? cellRows)
    {
        var result = new int[cellRows?.Count ?? 0][];

        if (cellRows is { })
        {
            for (int index = 0; index < cellRows.Count; index++)
            {
                IReadOnlyList<int>? rows = cellRows[index];
                result[index] = rows is null
                    ? Array.Empty<int>()
                    : rows as int[] ?? rows.ToArray();
            }
        }

        return result;
    }

    /// <summary>
    /// Hands the source matrix through untouched unless one of its rows is <c>null</c>; in that
    /// case a copy is returned in which the <c>null</c> rows become empty rows.
    /// </summary>
    private static object ZPayload(IReadOnlyList<IReadOnlyList<double>> source)
    {
        for (int row = 0; row < source.Count; row++)
        {
            // On the first null row, the copy covers all rows. Rows that are not null keep their
            // values, so every row is taken over in order.
            if (source[row] is null) { return CopyZWithEmptyRows(source); }
        }
        return source;
    }

    private static double[][] CopyZWithEmptyRows(IReadOnlyList<IReadOnlyList<double>> source)
    {
        var result = new double[source.Count][];
        for (int row = 0; row < source.Count; row++)
        {
            IReadOnlyList<double>? src = source[row];
            var dst = new double[src?.Count ?? 0];

            if (src is { })
            {
                for (int col = 0; col < src.Count; col++) { dst[col] = src[col]; }
            }

            result[row] = dst;
        }
        return result;
    }

    // ------------------------------------------------------------------ Color scale (explicit)

    /// <summary>
    /// Build an explicit two- or three-stop colour scale from user-supplied stops or the
    /// built-in heatmap defaults.
    /// </summary>
    internal static List<object[]> BuildColorScale(HeatmapOptions opts)
    {
        // Stops fall back to built-in RGB defaults when the options leave LowColor or HighColor
        // unset.
        string lowCss  = ToCss(opts.LowColor  ?? RgbColor.FromRgb(44,  127, 184));
        string highCss = ToCss(opts.HighColor ?? RgbColor.FromRgb(255, 127,   0));

        // The diverging middle stop sits at colorscale position 0.5. For correlations that lines
        // up with a value of 0 because ZMin and ZMax are symmetric.
        if (opts.UseDivergingScale)
        {
            string midCss = ToCss(opts.MidColor ?? RgbColor.FromRgb(255, 255, 255));
            return new List<object[]>
            {
                new object[] { 0.0, lowCss  },
                new object[] { 0.5, midCss  },
                new object[] { 1.0, highCss },
            };
        }

        return new List<object[]>
        {
            new object[] { 0.0, lowCss  },
            new object[] { 1.0, highCss },
        };
    }

    // ------------------------------------------------------------------ Annotations (cell values)

    private static List<PlotlyAnnotation> BuildAnnotations(HeatmapMatrix matrix, HeatmapOptions opts)
    {
        // Label every cell: white text on dark fills, black on light.
        var annotations = new List<PlotlyAnnotation>(matrix.Cells.Count);
        // The contrast midpoint comes from MinValue and MaxValue even for correlation matrices,
        // whose colour axis is pinned to -1..+1. Label contrast therefore follows the observed
        // extremes rather than the legend.
        double midpoint = (matrix.MinValue + matrix.MaxValue) / 2.0;
        double range = matrix.MaxValue - matrix.MinValue;
        string format = opts.CellValueFormat ?? "F2";
        PlotlyFont lightCellFont = new() { Size = 10, Color = "#ffffff" };
        PlotlyFont darkCellFont  = new() { Size = 10, Color = "#000000" };

        foreach (HeatmapCellAnnotation cell in matrix.Cells)
        {
            // Values are formatted with the invariant culture, so the decimal separator is always
            // '.'. The format defaults to two decimals, so 0.4567 becomes "0.46", and with stars
            // "0.46 **".
            string valueText = cell.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(cell.SignificanceStars))
            {
                valueText += " " + cell.SignificanceStars;
            }

            // Cells more than 35% of the value range away from the midpoint count as dark and get
            // white text. With values from 0 to 10, the midpoint is 5, so 1.2 and 8.9 get white
            // text and 6 gets black. When every value is equal the range is 0, and all labels stay
            // black.
            bool darkFill = range > 0 && Math.Abs(cell.Value - midpoint) > range * 0.35;

            annotations.Add(new PlotlyAnnotation
            {
                X = cell.Column,
                Y = cell.Row,
                Text = valueText,
                ShowArrow = false,
                Font = darkFill ? lightCellFont : darkCellFont
            });
        }
        return annotations;
    }

    // ------------------------------------------------------------------ Layout

    private static PlotlyLayout BuildLayout(PlotSpecContext context, string plotTitle)
    {
        ColorSchemeSpec scheme = context.ColorScheme;

        PlotlyLayout layout = new()
        {
            Template = "plotly_white",
            PlotBgColor = ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = false,
            Margin = new PlotlyMargin()
            // No grid or zero lines on either axis.
            , XAxis = new PlotlyAxis { ShowGrid = false, ZeroLine = false }
            , YAxis = new PlotlyAxis { ShowGrid = false, ZeroLine = false }
        };

        // Layout gets a title only when one is non-empty, so no empty title element is emitted.
        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle { Text = plotTitle
                                           , Font = new PlotlyFont { Color = ToCss(scheme.HeaderColor) } };
        }

        string legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);
        // A legend block is set only when the data source gives a non-empty legend title.
        if (!string.IsNullOrEmpty(legendTitle))
        {
            layout.Legend = new PlotlyLegend
            {
                Font = new PlotlyFont { Color = ToCss(scheme.LegendColor) },
                BgColor = "rgba(255,255,255,0.8)",
                Title = new PlotlyTitle { Text = legendTitle }
            };
        }

        return layout;
    }

    private readonly record struct AssembledSpec(PlotlySpec? Spec, string PlotTitle);
}
