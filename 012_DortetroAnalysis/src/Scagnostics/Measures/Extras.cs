using static Dortetro.Analysis.Scagnostics.Engine.MinimumSpanningTree;
using Dortetro.Analysis.Scagnostics.Geometry;

namespace Dortetro.Analysis.Scagnostics.Measures;

/// <summary>
/// MST-based and geometry-based scagnostic measures:
/// <see cref="Outlying"/>, <see cref="Skewed"/>, <see cref="Sparse"/>,
/// <see cref="Monotonic"/>, <see cref="Stringy"/>, <see cref="Striated"/>, <see cref="Clumpy"/>.
/// </summary>
public static class MstMeasures
{
    // ------------------------------------------------------------------
    // Outlying
    // ------------------------------------------------------------------
    /// <summary>
    /// Fraction of the MST's total edge length taken up by edges that lie
    /// above the upper Tukey fence (Q3 + 1.5*IQR) of the edge-length
    /// distribution.
    /// </summary>
    public static double Outlying(MstResult mst)
    {
        if (mst.Edges.Count == 0)
        {
            return 0;
        }

        // Ascending order is required by Quantile, which interpolates between neighbouring entries
        // and takes index 0 and ^1 as the extremes.
        double[] sorted = mst.Edges.Select(e => e.Length).OrderBy(l => l).ToArray();
        double q1 = Quantile(sorted, 0.25);
        double q3 = Quantile(sorted, 0.75);
        // Upper Tukey fence. Example: q1 = 1, q3 = 3 gives 3 + 1.5 * 2 = 6, so only edges strictly
        // longer than 6 count.
        double threshold = q3 + 1.5 * (q3 - q1);

        // An edge counts as an outlier when it is longer than the upper fence
        // of the edge-length distribution. The sum of those outlier edges is
        // the numerator; dividing by the graph's total weight yields a
        // fraction in [0, 1].
        double total = mst.TotalLength;
        // A tree whose edges all have zero length would otherwise divide zero by zero.
        if (total <= 0)
        {
            return 0;
        }

        double outlierSum = mst.Edges
            .Where(e => e.Length > threshold)
            .Sum(e => e.Length);

        return outlierSum / total;
    }

    // ------------------------------------------------------------------
    // Skewed
    // ------------------------------------------------------------------
    /// <summary>
    /// Skew of the MST edge-length distribution, in [0, 1]: the long-tail
    /// quantile gap (P90 − P50) divided by the P90 − P10 range. Balanced
    /// edges give ≈ 0.5.
    /// </summary>
    public static double Skewed(MstResult mst)
    {
        // A single edge has no spread; the guard on a zero P10–P90 range below covers the
        // all-equal case.
        if (mst.Edges.Count < 2)
        {
            return 0;
        }

        double[] sorted = mst.Edges.Select(e => e.Length).OrderBy(l => l).ToArray();

        double p10 = Quantile(sorted, 0.10);
        double p50 = Quantile(sorted, 0.50);
        double p90 = Quantile(sorted, 0.90);

        double iqr = p90 - p10;
        if (iqr <= 0)
        {
            return 0;
        }

        // Example: P10 = 1, P50 = 2, P90 = 5 gives (5 − 2) / 4 = 0.75, the long tail lying on the
        // right.
        return (p90 - p50) / iqr;
    }

    // ------------------------------------------------------------------
    // Sparse
    // ------------------------------------------------------------------
    /// <summary>
    /// P90 edge length divided by the maximum edge length. Range [0, 1].
    /// </summary>
    public static double Sparse(MstResult mst)
    {
        if (mst.Edges.Count == 0)
        {
            return 0;
        }

        double[] sorted = mst.Edges.Select(e => e.Length).OrderBy(l => l).ToArray();
        double p90 = Quantile(sorted, 0.90);
        double max = sorted[^1];
        // P90 never exceeds the maximum of sorted data, so the ratio stays within [0, 1]; all-zero
        // lengths return 0 instead of NaN.
        return max <= 0 ? 0 : p90 / max;
    }

    // ------------------------------------------------------------------
    // Stringy
    // ------------------------------------------------------------------
    /// <summary>
    /// Fraction of degree-2 MST vertices, over all non-leaf MST vertices.
    /// A high value indicates a path-like ("stringy") structure.
    /// </summary>
    public static double Stringy(MstResult mst)
    {
        int n = mst.Adjacency.Count;
        // Fewer than three vertices cannot have a vertex of degree 2 with two distinct neighbours.
        if (n < 3)
        {
            return 0;
        }

        int leafCount = 0;
        int degreeTwo = 0;
        for (int i = 0; i < n; i++)
        {
            int degree = mst.Adjacency[i].Count;
            if (degree == 1)
            {
                leafCount++;
            }
            else if (degree == 2)
            {
                degreeTwo++;
            }
        }

        // Isolated vertices (degree 0) are not leaves, so they are counted in the denominator.
        int nonLeaf = n - leafCount;
        return nonLeaf <= 0 ? 0 : (double)degreeTwo / nonLeaf;
    }

    // ------------------------------------------------------------------
    // Striated
    // ------------------------------------------------------------------
    /// <summary>
    /// Counts degree-2 MST vertices whose two edges are nearly
    /// anti-parallel (direction cosine below −0.75), scaled by
    /// 2 / vertex count.
    /// </summary>
    public static double Striated(MstResult mst, IReadOnlyList<Point2D> points)
    {
        // Adjacency indices are used as indices into points, so both must describe the same vertex
        // order.
        int n = mst.Adjacency.Count;
        if (n < 3)
        {
            return 0;
        }

        int alignedPairs = 0;
        for (int i = 0; i < n; i++)
        {
            if (mst.Adjacency[i].Count != 2)
            {
                continue;
            }

            int a = mst.Adjacency[i][0];
            int b = mst.Adjacency[i][1];

            double dax = points[a].X - points[i].X;
            double day = points[a].Y - points[i].Y;
            double dbx = points[b].X - points[i].X;
            double dby = points[b].Y - points[i].Y;

            double dot = dax * dbx + day * dby;
            double la = Math.Sqrt(dax * dax + day * day);
            double lb = Math.Sqrt(dbx * dbx + dby * dby);
            // A neighbour at the same coordinates as the centre vertex has no direction, and the
            // cosine would divide by zero.
            if (la <= 0 || lb <= 0)
            {
                continue;
            }

            double cos = dot / (la * lb);
            // Cosine below −0.75 means the two edges meet at an angle wider than about 139
            // degrees.
            if (cos < -0.75)
            {
                // The MST path continues in nearly the same direction
                // through this vertex.
                alignedPairs++;
            }
        }

        // Each degree-2 vertex contributes a pair of adjacent edges; the
        // result is normalised by the vertex count.
        return 2.0 * alignedPairs / n;
    }

    // ------------------------------------------------------------------
    // Monotonic — requires raw points for rank correlation.
    // ------------------------------------------------------------------
    /// <summary>
    /// Squared Spearman rank correlation between X and Y ∈ [0, 1].
    /// Close to 1 means the data is monotonically related (e.g. a steep
    /// upward or downward band).
    /// </summary>
    public static double Monotonic(IReadOnlyList<Point2D>? points)
    {
        int n = points?.Count ?? 0;
        // Null and fewer than three points are treated alike and return 0.
        if (n < 3)
        {
            return 0;
        }

        double[] rx = ComputeRanks(points!.Select(p => p.X).ToArray());
        double[] ry = ComputeRanks(points!.Select(p => p.Y).ToArray());

        double meanX = rx.Average();
        double meanY = ry.Average();

        double sumXY = 0, sumXX = 0, sumYY = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = rx[i] - meanX;
            double dy = ry[i] - meanY;
            sumXY += dx * dy;
            sumXX += dx * dx;
            sumYY += dy * dy;
        }

        // All X values tied (or all Y values tied) give identical ranks and no variance, so the
        // correlation is undefined.
        if (sumXX <= 0 || sumYY <= 0)
        {
            return 0;
        }

        double r = sumXY / Math.Sqrt(sumXX * sumYY);
        // Squaring discards the sign, so rising and falling bands score the same.
        return r * r; // squared Spearman ρ² ∈ [0, 1]
    }

    // ------------------------------------------------------------------
    // Clumpy
    // ------------------------------------------------------------------
    /// <summary>
    /// For each MST edge, one minus the longest edge of the smaller
    /// sub-tree (left when that edge is cut) divided by the cut edge's
    /// length; the maximum over all edges is returned. High values mean a
    /// single long edge separates tight groups — a strong clump signature.
    /// </summary>
    public static double Clumpy(MstResult mst)
    {
        int n = mst.Adjacency.Count;
        if (n < 3 || mst.Edges.Count == 0)
        {
            return 0;
        }

        double best = 0;
        foreach (Edge e in mst.Edges)
        {
            (int sizeA, double distA) = BfsExclude(mst, e.U, e.V);
            // A tree with n vertices splits into two parts whose sizes add up to n.
            int sizeB = n - sizeA;
            double splitDist;
            if (sizeA <= sizeB)
            {
                splitDist = distA;
            }
            else
            {
                (_, double distB) = BfsExclude(mst, e.V, e.U);
                splitDist = distB;
            }

            // Zero-length cut edges are skipped to avoid dividing by zero.
            if (e.Length <= 0)
            {
                continue;
            }

            // Example: cut edge 10, longest edge in the smaller part 2 gives 1 − 0.2 = 0.8.
            double ratio = 1 - splitDist / e.Length;
            if (ratio > best)
            {
                best = ratio;
            }
        }

        // A ratio is negative when the smaller part holds an edge longer than the cut edge; the
        // result is floored at 0.
        return Math.Max(0, best);
    }

    private static (int Size, double LongestEdge) BfsExclude(MstResult mst, int start, int excluded)
    {
        var visited = new HashSet<int> { start };
        var queue = new Queue<int>();
        queue.Enqueue(start);
        double longest = 0;

        while (queue.Count > 0)
        {
            int cur = queue.Dequeue();
            foreach (int nb in mst.Adjacency[cur])
            {
                // Blocks the cut edge only when it is seen from the start vertex.
                if (cur == start && nb == excluded)
                {
                    continue;
                }

                // Keeps the walk from spreading past the excluded vertex if it is reached some
                // other way.
                if (cur == excluded)
                {
                    continue;
                }

                if (!visited.Add(nb))
                {
                    continue;
                }

                // Linear search over all edges for each step makes the walk O(V·E).
                foreach (Edge e in mst.Edges)
                {
                    if ((e.U == cur && e.V == nb) || (e.U == nb && e.V == cur))
                    {
                        if (e.Length > longest)
                        {
                            longest = e.Length;
                        }

                        break;
                    }
                }

                queue.Enqueue(nb);
            }
        }

        return (visited.Count, longest);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------
    private static double Quantile(double[] sorted, double q)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }

        if (sorted.Length == 1)
        {
            return sorted[0];
        }

        if (q <= 0)
        {
            return sorted[0];
        }

        if (q >= 1)
        {
            return sorted[^1];
        }

        // Linear interpolation between ranks. Example: 5 values, q = 0.9 gives position 3.6, so
        // 0.4·s[3] + 0.6·s[4].
        double position = q * (sorted.Length - 1);
        int low = (int)Math.Floor(position);
        int high = (int)Math.Ceiling(position);
        if (low == high)
        {
            return sorted[low];
        }

        double frac = position - low;
        return sorted[low] * (1 - frac) + sorted[high] * frac;
    }

    /// <summary>Spearman-style mid-rank ranks (ties averaged).</summary>
    private static double[] ComputeRanks(double[] values)
    {
        int n = values.Length;
        var indexed = new (double Value, int Idx)[n];
        for (int i = 0; i < n; i++)
        {
            indexed[i] = (values[i], i);
        }

        // Ties get a shared rank below, so their relative order after sorting does not matter.
        Array.Sort(indexed, (a, b) => a.Value.CompareTo(b.Value));
        double[] ranks = new double[n];

        int pos = 0;
        while (pos < n)
        {
            int tieEnd = pos;
            while (tieEnd < n - 1 && indexed[tieEnd + 1].Value == indexed[pos].Value)
            {
                tieEnd++;
            }

            // Ranks are 1-based. Example: a tie spanning sorted positions 2..4 gives every member
            // (3 + 5) / 2 = 4.
            double avgRank = ((pos + 1) + (tieEnd + 1)) / 2.0;
            for (int j = pos; j <= tieEnd; j++)
            {
                ranks[indexed[j].Idx] = avgRank;
            }

            pos = tieEnd + 1;
        }

        return ranks;
    }
}

/// <summary>Skinny measure — one minus the isoperimetric roundness.</summary>
/// <remarks>
/// Uses the alpha-shape outline. A perfect disk has
/// <c>√(4πA) / P</c> = 1; thin strips approach 0. The returned measure is
/// <c>1 − √(4πA)/P</c> with the roundness clipped to [0, 1], where 0 means
/// "perfectly round" and 1 means "maximally skinny".
/// </remarks>
public static class SkinnyMeasure
{
    public static double? Compute(IReadOnlyList<Point2D> points, double? alpha = null)
    {
        AlphaShape.AlphaShapeReport? shape = AlphaShape.Compute(points, alpha);
        if (shape is null)
        {
            return null;
        }

        // Without this check, a shape with all triangles removed (area and perimeter 0) would
        // divide by zero; null marks the measure as undefined.
        if (shape.Perimeter <= 0 || shape.Area <= 0)
        {
            return null;
        }

        // Example: a disk of radius 1 gives √(4π·π) / 2π = 1; a 10 × 1 rectangle gives √(40π) / 22
        // ≈ 0.51.
        double roundness = Math.Sqrt(4 * Math.PI * shape.Area) / shape.Perimeter;
        // roundness ∈ [0, 1] (1 = perfect disk). Clamp to guard against
        // rounding error pushing it above/below the interval.
        roundness = Math.Min(1.0, Math.Max(0.0, roundness));
        return 1 - roundness;
    }
}
