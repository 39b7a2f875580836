/*
 * Computes all pairwise t comparisons directly from the cell data, using the pooled MSE and
 * residual df for every pair, with no external test routine. Groups are walked in ordinal key
 * order, so Group1 always sorts before Group2 and MeanDiff is Group1's mean minus Group2's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

/// <summary>
/// Šídák-corrected pairwise t. Uses MSE from the model rather than per-pair
/// sample variance — corrects for family-wise error across K(K-1)/2 tests
/// using Šídák's formula: alpha_adjusted = 1 - (1 - alpha)^(1 / numTests).
///
/// Adjusted p-values per pair = 1 - (1 - p_raw)^numTests, capped at 1.
/// </summary>
public sealed class SidakPostHoc : IPostHocTest
{
    public string TestId => "sidak";
    public string DisplayName => "Šídák (pairwise t)";
    public bool RequiresEqualVariance => true;
    public bool IsNonParametric => false;

    public bool SupportsEffect(int numberOfFactors, EffectId effect) => effect.Order >= 1;

    public PostHocTable Compute(PostHocInput input)
    {
        var order = input.CellGroups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        var rows = new List<PostHocRow>();
        int K = order.Count;
        int numTests = K * (K - 1) / 2;
        // Fewer than two groups, a nonpositive df or a nonpositive MSE returns an empty table
        // before the distribution is built.
        if (numTests == 0 || input.ResidualDf <= 0 || input.PooledMSE <= 0) return new PostHocTable { TestId = TestId, Rows = rows };

        var t = new StudentT(0, 1, input.ResidualDf);
        // With 4 groups numTests is 6, and at alpha 0.05 the per-test level is about 0.0085, which
        // sets the critical t for the intervals.
        double adjustedAlpha = 1 - Math.Pow(1 - input.Alpha, 1.0 / numTests);
        double tCritRaw;
        // If the quantile fails, the critical value falls back to 0 and each interval collapses to
        // the difference itself.
        try { tCritRaw = t.InverseCumulativeDistribution(1 - adjustedAlpha / 2); } catch { tCritRaw = 0; }

        for (int i = 0; i < K; i++)
        for (int j = i + 1; j < K; j++)
        {
            var x = input.CellGroups[order[i]];
            var y = input.CellGroups[order[j]];
            // Null or empty groups are skipped but still counted in numTests.
            if (x == null || y == null || x.Length == 0 || y.Length == 0) continue;
            double m1 = x.Average(), m2 = y.Average();
            // For example, MSE 2 with group sizes 4 and 4 gives se = sqrt(2 × 0.5) = 1.
            double se = Math.Sqrt(input.PooledMSE * (1.0 / x.Length + 1.0 / y.Length));
            double diff = m1 - m2;
            double tStat = se > 0 ? diff / se : 0;
            double rawP;
            try { rawP = 2 * (1 - t.CumulativeDistribution(Math.Abs(tStat))); }
            catch { rawP = double.NaN; }
            // For example, a raw p of 0.01 across 6 tests adjusts to about 0.0585, which is not
            // significant at 0.05.
            double adjP = double.IsNaN(rawP) ? double.NaN : Math.Min(1.0, 1.0 - Math.Pow(1.0 - rawP, numTests));
            double half = tCritRaw * se;
            rows.Add(new PostHocRow
            {
                Group1 = order[i], Group2 = order[j], Mean1 = m1, Mean2 = m2, MeanDiff = diff,
                StandardError = se, TestStatistic = tStat, Df = input.ResidualDf,
                N1 = x.Length, N2 = y.Length,
                RawPValue = rawP, AdjustedPValue = adjP,
                CILower = diff - half, CIUpper = diff + half,
                Significant = !double.IsNaN(adjP) && adjP < input.Alpha
            });
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
