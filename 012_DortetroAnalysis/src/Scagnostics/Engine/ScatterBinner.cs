using System.Collections.Generic;

namespace Dortetro.Analysis.Scagnostics.Engine;

/// <summary>
/// Bins a large-N scatter into a square grid for tractable graph construction, using a
/// rectilinear grid.
///
/// Each bin's center is the midpoint of its grid cell. Points landing in the same cell are
/// merged into a single bin whose count records how many points it represents.
/// </summary>
public static class ScatterBinner
{
    /// <summary>
    /// Bin an (x, y) scatter into a <c>gridSize × gridSize</c> grid over the points' own
    /// bounding box. Only non-empty bins survive; their centers are cell midpoints; their counts
    /// are preserved as multiplicities.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Returns <see cref="BinningResult.BinCenters"/> (the surviving representatives) plus
    /// <see cref="BinningResult.BinCounts"/> (index-aligned multiplicities) plus
    /// <see cref="BinningResult.RawIndexToBinIndex"/> (maps each input index back to the
    /// surviving bin it contributed to).
    /// </para>
    /// <para>
    /// The number of surviving bins is at most <paramref name="gridSize"/> ×
    /// <paramref name="gridSize"/>.
    /// </para>
    /// </remarks>
    /// <param name="xs">Observation-space x coordinates. Length must equal <paramref name="ys"/> length.</param>
    /// <param name="ys">Observation-space y coordinates. Length must equal <paramref name="xs"/> length.</param>
    /// <param name="gridSize">Bins per axis. Default 40. Must be positive.</param>
    /// <returns>
    /// <see langword="null"/> if <paramref name="xs"/> length ≠ <paramref name="ys"/> length or
    /// if either input is null or empty. Otherwise a populated <see cref="BinningResult"/>.
    /// </returns>
    public static BinningResult? Bin(double[] xs, double[] ys, int gridSize = 40)
    {
        if (xs == null || ys == null) return null;
        if (xs.Length != ys.Length || xs.Length == 0) return null;

        int n = xs.Length;

        // Bounding box of raw observations.
        double minX = xs[0], maxX = xs[0], minY = ys[0], maxY = ys[0];
        for (int i = 1; i < n; i++)
        {
            if (xs[i] < minX) minX = xs[i];
            if (xs[i] > maxX) maxX = xs[i];
            if (ys[i] < minY) minY = ys[i];
            if (ys[i] > maxY) maxY = ys[i];
        }

        double rangeX = maxX - minX;
        double rangeY = maxY - minY;

        // Degenerate data (all points identical): guard against zero cell width and
        // return a single bin containing all points.
        if (rangeX <= 0 && rangeY <= 0)
        {
            // Identical points leave both ranges at zero, so every raw index maps to bin 0, which
            // the zero-filled array already holds. The single center takes the shared value.
            return new BinningResult(
                BinCenters: new List<Geometry.Point2D> { new(minX, minY, 0) },
                BinCounts: new List<int> { n },
                RawIndexToBinIndex: new int[n],
                MinX: minX, MaxX: maxX, MinY: minY, MaxY: maxY);
        }

        // When only one axis is flat, substituting 1.0 keeps the division finite, and every point
        // on that axis then lands in cell 0.
        if (rangeX <= 0) rangeX = 1.0; // avoid division-by-zero on x-flat data
        if (rangeY <= 0) rangeY = 1.0;

        double cellWidth = rangeX / gridSize;
        double cellHeight = rangeY / gridSize;

        // Dictionary keyed on 2D bin id; value = accumulated count. We index points by
        // (cx, cy) where cx = floor((x - minX) / cellWidth), cy symmetric. Points on the
        // right/top edge fall outside [0, gridSize) — clamp to gridSize - 1.
        var cellCounts = new Dictionary<(int cx, int cy), int>();
        var rawToBin = new int[n];

        for (int i = 0; i < n; i++)
        {
            // The cast truncates toward zero, and since x - minX is never negative this acts as
            // floor. With minX = 0, rangeX = 10 and gridSize = 40, the cell width is 0.25, so x =
            // 3.3 gives cell 13.
            int cx = (int)((xs[i] - minX) / cellWidth);
            int cy = (int)((ys[i] - minY) / cellHeight);
            // Only the maximum value can compute to exactly gridSize, and clamping it keeps that
            // point in the last cell instead of an out-of-range one.
            if (cx == gridSize) cx = gridSize - 1;
            if (cy == gridSize) cy = gridSize - 1;

            var key = (cx, cy);
            // A missing key leaves existing at 0, so the first point in a cell stores a count of
            // 1.
            cellCounts.TryGetValue(key, out int existing);
            cellCounts[key] = existing + 1;

            // Map raw index -> a *provisional* bin index. We'll remap to final surviving
            // indices after we've enumerated non-empty cells.
            // Assign by linearized cell id so rawToBin entries are distinct per cell;
            // remap below.
            rawToBin[i] = ToBinIndex(cx, cy, gridSize);
        }

        // Enumerate occupied cells and assign each a final surviving index.
        var binCenters = new List<Geometry.Point2D>(cellCounts.Count);
        var binCounts = new List<int>(cellCounts.Count);
        var cellIdToFinalIndex = new Dictionary<int, int>();

        int finalIdx = 0;
        // Final indices follow the dictionary's enumeration order rather than grid order, so
        // callers should rely only on the alignment between centers, counts and the raw mapping.
        foreach (var kvp in cellCounts)
        {
            (int cx, int cy) = kvp.Key;
            int count = kvp.Value;

            double centerX = minX + (cx + 0.5) * cellWidth;
            double centerY = minY + (cy + 0.5) * cellHeight;

            binCenters.Add(new Geometry.Point2D(centerX, centerY, finalIdx));
            binCounts.Add(count);
            // This uses the same linearized id as the provisional rawToBin values, so the remap
            // below finds every key.
            cellIdToFinalIndex[ToBinIndex(cx, cy, gridSize)] = finalIdx;
            finalIdx++;
        }

        // Remap rawToBin from linearized-cell indices to the final surviving indices.
        for (int i = 0; i < n; i++)
        {
            rawToBin[i] = cellIdToFinalIndex[rawToBin[i]];
        }

        return new BinningResult(
            BinCenters: binCenters,
            BinCounts: binCounts,
            RawIndexToBinIndex: rawToBin,
            MinX: minX, MaxX: maxX, MinY: minY, MaxY: maxY);
    }

    /// <summary>
    /// This gives each cell a unique id while cx and cy stay within [0, gridSize). With gridSize =
    /// 40, cell (2, 5) becomes 85.
    /// </summary>
    private static int ToBinIndex(int cx, int cy, int gridSize) => cx * gridSize + cy;

    /// <summary>
    /// Result of <see cref="Bin"/>. Empty cells are dropped; <see cref="BinCounts"/> is
    /// index-aligned with <see cref="BinCenters"/>; <see cref="RawIndexToBinIndex"/> maps each
    /// original input position to its surviving bin.
    /// </summary>
    public sealed record BinningResult(
        IReadOnlyList<Geometry.Point2D> BinCenters,
        IReadOnlyList<int> BinCounts,
        IReadOnlyList<int> RawIndexToBinIndex,
        double MinX,
        double MaxX,
        double MinY,
        double MaxY);
}
