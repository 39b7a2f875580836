namespace Dortetro.Output.Blocks;

/// <summary>
/// Derived-display projection: re-bins a <see cref="HistogramData"/> to a new
/// bin count from its raw values, without recomputing from rows.
///
/// Edges are uniform over <c>[min, max]</c>, the same shared-edge definition
/// <see cref="GroupedHistogramRebinner"/> uses for grouped histograms.
/// RawRowIndices regroup by destination bin.
/// </summary>
public static class HistogramRebinner
{
    public static HistogramData Rebin(HistogramData src, int newBins)
    {
        var values = src?.RawValues;
        if (values == null || values.Count == 0 || newBins < 1)
        {
            return src!;
        }
        // Single pass for range.
        double minV = values[0], maxV = values[0];
        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] < minV) minV = values[i];
            if (values[i] > maxV) maxV = values[i];
        }
        // maxV <= minV also covers a single value, which would make binWidth zero.
        if (maxV <= minV)
        {
            // Pathological (all rows share one value) — return input unchanged,
            // mirroring GroupedHistogramRebinner's degenerate-range guard.
            return src!;
        }
        double binWidth = (maxV - minV) / newBins;
        var newBinsList = new List<HistogramBin>(newBins);
        var indicesPerBin = new List<int>[newBins];
        for (int i = 0; i < newBins; i++)
        {
            indicesPerBin[i] = new List<int>();
        }
        for (int i = 0; i < values.Count; i++)
        {
            int idx = (int)Math.Floor((values[i] - minV) / binWidth);
            if (idx < 0) idx = 0;
            // Clamps maxV into the last bin, matching the inclusive top edge.
            if (idx >= newBins) idx = newBins - 1;
            // If RawRowIndices is shorter than RawValues, values past its end are left out of both
            // the row lists and the counts.
            if (src.RawRowIndices != null && i < src.RawRowIndices.Count)
            {
                indicesPerBin[idx].Add(src.RawRowIndices[i]);
            }
        }
        for (int i = 0; i < newBins; i++)
        {
            double lo = minV + i * binWidth;
            // Last bin's upper edge forced to maxV for symmetric visuals
            // (same convention as GroupedHistogramRebinner).
            double hi = i == newBins - 1 ? maxV : minV + (i + 1) * binWidth;
            var rowsAtBin = src.RawRowIndices == null ? null : indicesPerBin[i].ToArray();
            // Without row indices, every bin rescans all values, so the cost is values times bins.
            int count = src.RawRowIndices == null
                ? CountInRange(values, lo, hi, i == newBins - 1)
                : indicesPerBin[i].Count;
            newBinsList.Add(new HistogramBin(lo, hi, count, rowsAtBin));
        }
        return new HistogramData(newBinsList, src.RawValues, src.RawRowIndices);
    }

    /// <summary>
    /// The range is half-open [lo, hi) unless inclusiveHi, so a value on an inner edge counts in
    /// one bin only.
    /// </summary>
    private static int CountInRange(IReadOnlyList<double> values, double lo, double hi, bool inclusiveHi)
    {
        int total = 0;
        foreach (double v in values)
        {
            bool inLeft = v >= lo;
            bool inRight = inclusiveHi ? v <= hi : v < hi;
            if (inLeft && inRight) total++;
        }
        return total;
    }
}
