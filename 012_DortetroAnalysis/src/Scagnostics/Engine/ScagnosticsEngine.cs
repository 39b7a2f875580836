using Dortetro.Analysis.Scagnostics.Geometry;
using Dortetro.Analysis.Scagnostics.Measures;

namespace Dortetro.Analysis.Scagnostics.Engine;

/// <summary>
/// Wrapper that turns raw (x, y) pairs into a complete scagnostics report.
/// Handles binning, MST construction, alpha shape computation, and final measure
/// computation for each statistic.
/// </summary>
public static class ScagnosticsEngine
{
    /// <summary>
    /// Compute scagnostics for a vector of xy pairs.
    /// </summary>
    /// <param name="xs">X values.</param>
    /// <param name="ys">Y values.</param>
    /// <param name="gridSize">Binning grid size (number of bins per axis). Default is 40.</param>
    /// <returns>Complete scagnostics report with all nine statistics.</returns>
    public static Result? Compute(double[] xs, double[] ys, int gridSize = 40)
    {
        // Mismatched lengths, null arrays or fewer than four pairs return null rather than
        // throwing, so callers must null-check.
        if (xs is null || ys is null || xs.Length != ys.Length || xs.Length < 4)
        {
            return null;
        }

        // Bin the data to make computation tractable for large datasets.
        var binning = ScatterBinner.Bin(xs, ys, gridSize: gridSize);
        // The 4-point minimum on raw input does not carry over, because binning can merge points.
        // A null binning or a single occupied bin yields no result.
        if (binning is null || binning.BinCenters.Count < 2)
        {
            return null;
        }

        // Exactly two bin centers give a result with every score at zero and Convex and Skinny
        // null, so callers still receive the point counts.
        if (binning.BinCenters.Count < 3)
        {
            // Too few points for meaningful structural measures.
            return new Result(
                Scores: new Scores(0, 0, 0, 0, 0, 0, 0, null, null),
                BinnedPointCount: binning.BinCenters.Count,
                OriginalPointCount: xs.Length,
                EffectiveAlpha: 0);
        }

        var mst = MinimumSpanningTree.Build(binning.BinCenters);
        var alphaShape = AlphaShape.Compute(binning.BinCenters);

        // The three "MST-only" measures.
        double outlying = MstMeasures.Outlying(mst);
        double skewed = MstMeasures.Skewed(mst);
        double sparse = MstMeasures.Sparse(mst);

        // Clumpy: computed from the MST.
        double clumpy = MstMeasures.Clumpy(mst);

        // Striated: computed from the MST and the binned centers.
        double striated = MstMeasures.Striated(mst, binning.BinCenters);

        // Monotonic: needs binned centers.
        double monotonic = MstMeasures.Monotonic(binning.BinCenters);

        // Stringy: computed from the MST.
        double stringy = MstMeasures.Stringy(mst);

        double? convex = null;
        double? skinny = null;
        double effectiveAlpha = 0;

        // Without an alpha shape, Convex and Skinny stay null and EffectiveAlpha stays 0. A 0 here
        // therefore does not mean an alpha of zero was used.
        if (alphaShape is not null)
        {
            effectiveAlpha = alphaShape.Alpha;

            // Convex: area of alpha shape vs area of convex hull.
            var hull = ConvexHull.Compute(binning.BinCenters);
            double hullArea = hull.Count >= 3 ? ConvexHull.PolygonArea(hull) : 0;
            // A hull with fewer than three vertices, or one of zero area (all centers collinear),
            // leaves Convex null instead of dividing by zero.
            convex = hullArea > 0 ? alphaShape.Area / hullArea : null;

            // Skinny: isoperimetric deviation.
            // sqrt(4πA) / P equals 1 for a circle and decreases as the shape
            // becomes more elongated, so 1 - that measure is high for
            // long/thin shapes. Clamped to [0, 1] in case of numerical
            // overshoot for compact regions.
            if (alphaShape.Perimeter > 0 && alphaShape.Area > 0)
            {
                // Worked example: a circle of radius r has A = πr² and P = 2πr, so sqrt(4π·πr²) /
                // (2πr) = 1. A 10×1 rectangle has A = 10 and P = 22, giving sqrt(40π)/22 ≈ 0.51
                // and skinny ≈ 0.49.
                double compactness =
                    System.Math.Sqrt(4 * System.Math.PI * alphaShape.Area) /
                    alphaShape.Perimeter;
                // Only the upper clamp is reachable, since the ratio of positive values is never
                // negative.
                if (compactness > 1) compactness = 1;
                if (compactness < 0) compactness = 0;
                skinny = 1 - compactness;
            }
        }

        var scores = new Scores(
            Outlying: outlying,
            Skewed: skewed,
            Sparse: sparse,
            Clumpy: clumpy,
            Striated: striated,
            Monotonic: monotonic,
            Stringy: stringy,
            Convex: convex,
            Skinny: skinny);

        return new Result(
            Scores: scores,
            BinnedPointCount: binning.BinCenters.Count,
            OriginalPointCount: xs.Length,
            EffectiveAlpha: effectiveAlpha);
    }

    /// <summary>
    /// Scagnostics scores for a single (x, y) pair. Convex and Skinny are null when no alpha shape is available.
    /// </summary>
    public sealed record Scores(
        double Outlying,
        double Skewed,
        double Sparse,
        double Clumpy,
        double Striated,
        double Monotonic,
        double Stringy,
        double? Convex,
        double? Skinny);

    /// <summary>
    /// Full result including metadata about the binning and computation.
    /// </summary>
    public sealed record Result(
        Scores Scores,
        int BinnedPointCount,
        int OriginalPointCount,
        double EffectiveAlpha);
}
