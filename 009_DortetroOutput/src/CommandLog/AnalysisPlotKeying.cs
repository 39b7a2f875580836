using System.Globalization;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;

namespace Dortetro.Output.CommandLog;

/// <summary>
/// Plot-marker keying for an analysis document's output plots: the plot's
/// <see cref="PlotBlock.OutlineTitle"/>, else the plot's index in document
/// order (children of group blocks included). One helper so the build side
/// and the replay side can never disagree about which index a plot
/// carries — user-settings/replay lines are keyed on exactly this string.
/// </summary>
public static class AnalysisPlotKeying
{
    /// <summary>The document's plots in stable render order.</summary>
    public static IReadOnlyList<PlotBlock> PlotsOf(OutputDocument document) =>
        document is null
            ? System.Array.Empty<PlotBlock>()
            : EnumeratePlots(document.Blocks).ToList();

    /// <summary>
    /// Depth-first walk: a group's nested plots are yielded right after the group's own position,
    /// so indices follow render order, not top-level order.
    /// </summary>
    private static IEnumerable<PlotBlock> EnumeratePlots(IEnumerable<OutputBlock> blocks)
    {
        foreach (var block in blocks)
        {
            if (block is PlotBlock plot) yield return plot;
            if (block is GroupBlock group)
                foreach (var nested in EnumeratePlots(group.Children)) yield return nested;
        }
    }

    /// <summary>The plot's marker key — pass the SAME <paramref name="documentPlots"/>
    /// list as <see cref="PlotsOf"/> on both sides.</summary>
    public static string KeyFor(PlotBlock? plot, IReadOnlyList<PlotBlock> documentPlots)
    {
        // A null plot and a plot not found in the list both fall back to "0", so they share a key
        // with the first untitled plot.
        if (plot is null) return "0";
        // A non-empty title wins over the index, so two plots with the same title share one key.
        if (!string.IsNullOrEmpty(plot.OutlineTitle)) return plot.OutlineTitle!;
        // Matched by reference, not equality: the plot must be the very instance in documentPlots,
        // which is why both sides must use one PlotsOf list.
        for (var i = 0; i < documentPlots.Count; i++)
            if (ReferenceEquals(documentPlots[i], plot))
                return i.ToString(CultureInfo.InvariantCulture);
        return "0";
    }
}
