/*
 * Turns dendrogram link segments from the data source into Plotly line traces on one leaf axis and
 * one distance axis, plus an optional dashed cut line. Assemble is shared by both entry points. It
 * returns no spec at all when there are no links, so Build emits an empty JSON string and
 * BuildPlotlySpec returns null. The Horizontal option decides which Plotly axis holds the leaves
 * and which holds the distance, and the cut line is drawn to match that choice.
 */
using Dortetro.GraphicPlots.Plotly.Models;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable factory for Dendrogram charts.
/// Consumes precomputed link segments from
/// <c>IDataSource.GetDendrogramLinks()</c> — it does NOT perform
/// clustering itself.
///
/// Link segments are rendered as vertical (or horizontal) line traces.
/// An optional cut-line shape marks the selected grouping distance.
/// </summary>
public sealed class PortablePlotlyDendrogramPlotFactory : IPlotSpecFactory
{
    public Enums.PlotTypes PlotType => Enums.PlotTypes.Dendrogram;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // The axis bounds and titles are all zero or empty, with only the plot title filled in.
        // There is no series metadata and the row mapping is empty, because the link traces carry
        // no legend entries and no source rows.
        return new PlotSpec(
            Enums.PlotTypes.Dendrogram,
            assembled.Spec?.ToJson() ?? "",
            new PlotSpecAxes(
                XAxisTitle: "",
                YAxisTitle: "",
                PlotTitle: assembled.PlotTitle,
                XMin: 0,
                XMax: 0,
                YMin: 0,
                YMax: 0),
            Array.Empty<PlotSpecSeries>(),
            RowMapping: PlotSpecRowMapping.Empty,
            ColorScheme: context.ColorScheme);
    }

    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // This is null when the data source returned no links.
        return assembled.Spec;
    }

    // ---------------------------------------------------------------
    // Core assembly -- single source of truth for the trace list
    // and layout. Build() and BuildPlotlySpec() both delegate here.
    // ---------------------------------------------------------------

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var data = context.DataSource.GetDendrogramLinks();
        // When the context carries no dendrogram options, this fixed default record is used.
        var opts = context.Dendrogram ?? new DendrogramOptions(false, 1.5, "#333333", 90.0, true, null, true);

        // Only the third element, the plot title, is used from the axis titles.
        var plotTitle = context.DataSource.GetAxisTitles().Item3 ?? "";

        // A null or empty link list stops here, before any layout is built.
        if (data.Links == null || data.Links.Count == 0)
        {
            return new AssembledSpec(null, plotTitle);
        }

        var layout = BuildLayout(context, opts, data, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        // Each link becomes its own trace, in link order.
        foreach (var link in data.Links)
        {
            spec.Data.Add(BuildLinkTrace(link, opts));
        }

        return new AssembledSpec(spec, plotTitle);
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        DendrogramOptions opts,
        DendrogramData data,
        string plotTitle)
    {
        var scheme = context.ColorScheme;
        var galleryLegendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);
        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = false,
            Margin = new PlotlyMargin()
        };

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont
                {
                    Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor)
                }
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = !string.IsNullOrEmpty(galleryLegendTitle)
                ? new PlotlyTitle { Text = galleryLegendTitle }
                : null
        };

        // Categories on the leaf axis (ticks); distance on the depth axis.
        var leafAxis = BuildLeafAxis(opts, data);
        var depthAxis = new PlotlyAxis
        {
            Title = new PlotlyTitle { Text = "Distance" },
            ShowGrid = true,
            GridColor = "#e8e8e8"
        };

        // Horizontal puts the leaves on the Y axis and the distance on the X axis. Otherwise the
        // leaves go on the X axis and the distance on the Y axis.
        if (opts.Horizontal)
        {
            layout.YAxis = leafAxis;
            layout.XAxis = depthAxis;
        }
        else
        {
            layout.XAxis = leafAxis;
            layout.YAxis = depthAxis;
        }

        // Optional cut line
        if (opts.CutDistance.HasValue && opts.ShowCutLine)
        {
            AddCutLine(layout, opts.Horizontal, opts.CutDistance.Value);
        }

        return layout;
    }

    private static PlotlyAxis BuildLeafAxis(DendrogramOptions opts, DendrogramData data)
    {
        var axis = new PlotlyAxis
        {
            ShowGrid = false
        };

        // Tick values are copied only when some exist, and labels are copied only alongside them.
        // With values but no labels, Plotly prints the numeric positions.
        if (data.LeafTickValues != null && data.LeafTickValues.Count > 0)
        {
            axis.TickVals = new List<double>(data.LeafTickValues);
            if (data.LeafTickLabels != null)
            {
                axis.TickText = new List<string>(data.LeafTickLabels);
            }
        }

        // The angle is applied only when labels are shown and the angle is not zero. In the
        // vertical layout it is negated, so 90 becomes -90, and in the horizontal layout it is
        // forced to 0.
        if (opts.ShowLabels && opts.LabelAngle != 0)
        {
            axis.TickAngle = opts.Horizontal ? 0 : -opts.LabelAngle;
        }

        return axis;
    }

    private static void AddCutLine(PlotlyLayout layout, bool horizontal, double cutDistance)
    {
        // The list is created only if it is missing, so any shapes already on the layout are kept.
        layout.Shapes ??= new List<PlotlyShape>();

        var lineStyle = new PlotlyShapeLine
        {
            Color = "#ff4444",
            Width = 1.5,
            Dash = "dash"
        };

        // With a cut distance of 2.5, a horizontal dendrogram gets a vertical line at x = 2.5
        // across the full plot height, and a vertical one gets a horizontal line at y = 2.5 across
        // the full width.
        if (horizontal)
        {
            layout.Shapes.Add(new PlotlyShape
            {
                Type = "line",
                XRef = "x",
                YRef = "paper",
                X0 = cutDistance,
                X1 = cutDistance,
                Y0 = 0,
                Y1 = 1,
                Line = lineStyle
            });
        }
        else
        {
            layout.Shapes.Add(new PlotlyShape
            {
                Type = "line",
                XRef = "paper",
                YRef = "y",
                X0 = 0,
                X1 = 1,
                Y0 = cutDistance,
                Y1 = cutDistance,
                Line = lineStyle
            });
        }
    }

    private static PlotlyTrace BuildLinkTrace(DendrogramLink link, DendrogramOptions opts)
    {
        // A link's own color wins when it is non-empty, and otherwise the default line color from
        // the options is used.
        var color = string.IsNullOrEmpty(link.ColorHex)
            ? opts.LineColorHex
            : link.ColorHex;

        // Null coordinate arrays become empty lists, and each trace has hover and legend turned
        // off.
        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            X = link.X != null ? new List<double>(link.X) : new List<double>(),
            Y = link.Y != null ? new List<double>(link.Y) : new List<double>(),
            Line = new PlotlyLine
            {
                Color = color,
                Width = opts.LineThickness
            },
            ShowLegend = false,
            HoverInfo = "skip"
        };
    }

    /// <summary>
    /// A null Spec marks the case with no links.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec? Spec,
        string PlotTitle);
}
