namespace Dortetro.Output.Blocks;

/// <summary>
/// Re-bins a <see cref="GroupedHistogramData"/> to a new bin count, preserving the
/// per-group attribution of every contributing case. All groups share bin edges —
/// so the rebinner walks every raw value across all groups, picks one shared
/// <c>[min, max]</c> range, and writes the same edges into every group's output.
///
/// Two entry points:
///   * <see cref="Build"/> From-data projector — pass per-group raw values, get a fresh
///     binned grouped histogram.
///   * <see cref="Rebin"/> From-projection rebinner — pass an existing
///     <see cref="GroupedHistogramData"/> with <c>RawValues</c> populated, get a new
///     binned grouped histogram.
/// </summary>
public static class GroupedHistogramRebinner
{
    /// <summary>
    /// From-projection rebinner. Reads <see cref="GroupHistogram.RawValues"/>
    /// off each group, computes a shared <c>[min, max]</c> range across all groups,
    /// and writes <paramref name="newBins"/> bins into every group.
    /// Returns the input <paramref name="src"/> reference unchanged when there is
    /// nothing meaningful to rebin (no groups, all-empty raw values, or a degenerate
    /// shared range).
    /// </summary>
    public static GroupedHistogramData Rebin(GroupedHistogramData src, int newBins)
    {
        // A null src is returned as null; a newBins below 1 also returns the input.
        var groups = src?.Groups;
        if (groups == null || groups.Count == 0 || newBins < 1)
        {
            return src!;
        }
        // Compute shared range from all groups' raws.
        double globalMin = double.PositiveInfinity;
        double globalMax = double.NegativeInfinity;
        bool any = false;
        foreach (var g in groups)
        {
            var raws = g.RawValues;
            if (raws == null || raws.Count == 0)
            {
                continue;
            }
            foreach (double d in raws)
            {
                // The two checks are independent, so the first value sets both min and max from
                // the infinities.
                if (d < globalMin) globalMin = d;
                if (d > globalMax) globalMax = d;
                any = true;
            }
        }
        // globalMax <= globalMin means every raw value is equal, which would make binWidth zero.
        if (!any || globalMax <= globalMin)
        {
            // Pathological — return input unchanged. Caller's view doesn't change.
            return src!;
        }
        // For example, a range of 0 to 10 with 4 bins gives a width of 2.5.
        double binWidth = (globalMax - globalMin) / newBins;
        // Walk each group's raws once, computing per-bin counts.
        var resultGroups = new List<GroupHistogram>(groups.Count);
        foreach (var g in groups)
        {
            var raws = g.RawValues;
            if (raws == null || raws.Count == 0)
            {
                // A group without raws keeps its old bins, so its edges may not match the shared
                // edges.
                resultGroups.Add(g);
                continue;
            }
            var counts = new int[newBins];
            foreach (double d in raws)
            {
                int idx = (int)Math.Floor((d - globalMin) / binWidth);
                if (idx < 0) idx = 0;
                // A value equal to globalMax lands one past the end. For example, 10 with min 0
                // and width 2.5 gives 4, which is clamped to 3.
                if (idx >= newBins) idx = newBins - 1;
                counts[idx]++;
            }
            var newBinsList = new List<HistogramBin>(newBins);
            for (int i = 0; i < newBins; i++)
            {
                double lo = globalMin + i * binWidth;
                // Last bin's upper edge forced to globalMax for symmetric visuals.
                double hi = i == newBins - 1 ? globalMax : globalMin + (i + 1) * binWidth;
                newBinsList.Add(new HistogramBin(lo, hi, counts[i]));
            }
            // The raws are carried over, so the result can be rebinned again.
            resultGroups.Add(new GroupHistogram(g.Group, newBinsList, g.RawValues));
        }
        return new GroupedHistogramData(resultGroups);
    }

    /// <summary>
    /// From-data projector. Each <c>(group, values)</c> tuple with at least one value
    /// contributes one <see cref="GroupHistogram"/>; this method does the binning.
    /// </summary>
    public static GroupedHistogramData? Build(
        IReadOnlyList<(string group, IReadOnlyList<double> values)> groups,
        int binCount)
    {
        if (groups == null || groups.Count == 0 || binCount < 1)
        {
            return null;
        }
        // Wrap each raw group in a degenerate GroupHistogram and hand the lot to
        // Rebin, which owns the share-edges-across-groups binning.
        var initial = new List<GroupHistogram>(groups.Count);
        foreach (var (group, values) in groups)
        {
            if (values == null || values.Count == 0) continue;
            // Empty bins mark a group that Rebin has not binned yet.
            initial.Add(new GroupHistogram(group, Array.Empty<HistogramBin>(), values));
        }
        if (initial.Count == 0)
        {
            return null;
        }
        var rebinned = Rebin(new GroupedHistogramData(initial), binCount);
        // If the rebinner returned a still-empty result (e.g. a degenerate shared range),
        // surface a null so the caller doesn't register a chart with no data.
        foreach (var g in rebinned.Groups)
        {
            // A degenerate range, such as every value being 3.0, makes Rebin return the input, so
            // all bins stay empty and the method returns null.
            if (g.Bins.Count > 0) return rebinned;
        }
        return null;
    }
}
