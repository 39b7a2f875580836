/*
 * Turns the treemap nodes of a plot context into a Plotly treemap spec. Build wraps the spec's
 * JSON in a PlotSpec with series metadata and the title, while BuildPlotlySpec returns the Plotly
 * spec alone. Both go through Assemble, which reads the nodes, options and title and assigns one
 * palette color per node by index. The same color array feeds the trace markers and the series
 * metadata, so entry i of each describes the same node. With no nodes the spec is null, so Build
 * emits empty JSON and BuildPlotlySpec returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Plotly Treemap factory producing a <see cref="PlotlySpec"/> with colored tiles, labels,
/// values and percentages in tiles, white tile borders and a chart title.
/// The palette comes from the host-supplied <see cref="PlotSpecContext.ColorScheme"/>.
/// </summary>
public sealed class PortablePlotlyTreemapPlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.Treemap;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // Spec is null when the data source returned no nodes, so the JSON falls back to an empty
        // string instead of calling ToJson.
        var jsonOrEmpty = assembled.Spec?.ToJson() ?? string.Empty;

        return new PlotSpec(
            PlotType: PlotType,
            PlotlyJson: jsonOrEmpty,
            Axes: new PlotSpecAxes(
                XAxisTitle: string.Empty,
                YAxisTitle: string.Empty,
                PlotTitle: assembled.PlotTitle,
                XMin: 0, XMax: 1, YMin: 0, YMax: 1),
            Series: BuildSeriesMetadata(assembled.Nodes, assembled.ResolvedColors),
            RowMapping: PlotSpecRowMapping.Empty,
            ColorScheme: context.ColorScheme);
    }

    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Returns null when there are no nodes, because Assemble stores a null spec in that case.
        return Assemble(context).Spec;
    }

    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<TreemapNode> Nodes,
        RgbColor[] ResolvedColors,
        string PlotTitle);

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var nodes = context.DataSource.GetTreemapNodes();
        // When the host supplies no options, labels and values are shown, with a 2.0 border and
        // 1.0 padding.
        var opts = context.Treemap ?? new TreemapOptions(ShowLabels: true, ShowValues: true, TileBorderThickness: 2.0, TilePadding: 1.0);
        // The third item of the axis titles is taken as the plot title.
        var plotTitle = context.DataSource.GetAxisTitles().Item3 ?? string.Empty;
        // Colors are resolved before the empty check; a count of 0 yields an empty array, so the
        // series metadata is empty too.
        var colors = ResolveColors(nodes.Count, context.ColorScheme);

        if (nodes.Count == 0)
        {
            return new AssembledSpec(Spec: null!, Nodes: nodes, ResolvedColors: colors, PlotTitle: plotTitle);
        }

        var layout = BuildLayout(context, plotTitle);
        var spec = new PlotlySpec { Layout = layout };
        spec.Data.Add(BuildTreemapTrace(nodes, colors, opts));

        return new AssembledSpec(Spec: spec, Nodes: nodes, ResolvedColors: colors, PlotTitle: plotTitle);
    }

    private static PlotlyTrace BuildTreemapTrace(IReadOnlyList<TreemapNode> nodes, RgbColor[] colors, TreemapOptions opts)
    {
        var labels = new List<string>(nodes.Count);
        var values = new List<double>(nodes.Count);
        var parents = new List<string>(nodes.Count);
        var markerColors = new List<string>(nodes.Count);

        // The four lists are parallel: index i of each describes nodes[i]. Children reference
        // their parent by its label, and an empty parent makes a node a root.
        for (var i = 0; i < nodes.Count; i++)
        {
            labels.Add(nodes[i].Label ?? string.Empty);
            values.Add(nodes[i].Value);
            parents.Add(nodes[i].Parent ?? string.Empty);
            markerColors.Add(PlotlyColorFormatter.ToCss(colors[i]));
        }

        var trace = new PlotlyTrace
        {
            Type = "treemap",
            Labels = labels,
            Values = values,
            Parents = parents,
            BranchValues = "total",
            TextInfo = BuildTextInfo(opts),
            Tiling = new { pad = opts.TilePadding },
            Marker = new PlotlyMarker
            {
                Colors = markerColors,
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = opts.TileBorderThickness }
            },
            HoverTemplate = "<b>%{label}</b><br>Value: %{value}<br>Percent: %{percentParent:.1%}<extra></extra>"
        };

        // Per-node bucket row indices, attached only when at least one node carries them.
        var anyIndices = false;
        // The scan stops at the first node with a non-empty index list. If no node has one, no
        // custom data is attached.
        for (var i = 0; i < nodes.Count; i++)
        {
            var r = nodes[i].SourceRowIndices;
            if (r is not null && r.Count > 0) { anyIndices = true; break; }
        }

        if (anyIndices)
        {
            var bucketRows = new int[nodes.Count][];
            for (var i = 0; i < nodes.Count; i++)
            {
                var r = nodes[i].SourceRowIndices;
                // An existing int[] is reused as is, and other lists are copied into an array. A
                // null list becomes empty so the array stays aligned with the nodes.
                bucketRows[i] = r is null ? Array.Empty<int>() : (r as int[] ?? r.ToArray());
            }

            trace.SetBucketRowIndicesCustomData(bucketRows);
        }

        return trace;
    }

    public static string BuildTextInfo(TreemapOptions opts)
    {
        // For example, ShowLabels true with ShowValues false skips this line and returns
        // "label+percent parent".
        if (opts.ShowLabels && opts.ShowValues) return "label+value+percent parent";
        if (opts.ShowLabels) return "label+percent parent";
        if (opts.ShowValues) return "value+percent parent";
        return "none";
    }

    private static RgbColor[] ResolveColors(int count, ColorSchemeSpec scheme)
    {
        var palette = scheme.SeriesColors;
        var fallback = RgbColor.FromRgb(117, 117, 117);
        var resolved = new RgbColor[count];
        for (var i = 0; i < count; i++)
        {
            // The palette cycles by index: with 3 colors, node i=3 gets palette[0]. An empty
            // palette gives every node the grey fallback.
            resolved[i] = palette.Count > 0 ? palette[i % palette.Count] : fallback;
        }

        return resolved;
    }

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
            ShowLegend = false,
            Margin = new PlotlyMargin()
        };

        // The title element is only set when the title text is non-empty.
        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) }
            };
        }

        // A legend block is added only when the data source reports a non-empty legend title.
        if (!string.IsNullOrEmpty(legendTitle))
        {
            layout.Legend = new PlotlyLegend
            {
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
                BgColor = "rgba(255,255,255,0.8)",
                Title = new PlotlyTitle { Text = legendTitle }
            };
        }

        return layout;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(IReadOnlyList<TreemapNode> nodes, RgbColor[] colors)
    {
        var items = new List<PlotSpecSeries>(nodes.Count);
        // One series entry is made per node, and its color matches that node's tile by index.
        for (var i = 0; i < nodes.Count; i++)
        {
            items.Add(new PlotSpecSeries(nodes[i].Label ?? string.Empty, colors[i]));
        }

        return items;
    }
}
