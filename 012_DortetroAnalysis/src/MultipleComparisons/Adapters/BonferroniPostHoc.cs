using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

/// <summary>
/// Bonferroni-corrected pairwise comparison: pooled-MSE two-sample t-test
/// per pair, p-value multiplied by the number of pairs (capped at 1.0).
///
/// The Bonferroni correction makes no distributional assumption beyond the
/// pooled-MSE t-test and is easy to audit.
/// </summary>
public sealed class BonferroniPostHoc : IPostHocTest
{
    /// <summary>Gets the TestId.</summary>
    public string TestId => "bonferroni";

    /// <summary>Gets the DisplayName.</summary>
    public string DisplayName => "Bonferroni (pairwise t)";

    /// <summary>Gets the RequiresEqualVariance.</summary>
    public bool RequiresEqualVariance => true;

    /// <summary>Gets the IsNonParametric.</summary>
    public bool IsNonParametric => false;

    /// <summary>Implement the SupportsEffect behaviour.</summary>
    /// <param name="numberOfFactors">The number of factors.</param>
    /// <param name="effect">The effect.</param>
    public bool SupportsEffect(int numberOfFactors, EffectId effect)
    {
        return effect.Order >= 1;
    }

    /// <summary>Implement the Compute behaviour.</summary>
    /// <param name="input">The input.</param>
    public PostHocTable Compute(PostHocInput input)
    {
        // Ordinal sorting fixes the pair order and Group1/Group2 roles, so output does not depend
        // on dictionary order.
        var keys = input.CellGroups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        var rows = new List<PostHocRow>();
        var pairCount = keys.Count * (keys.Count - 1) / 2;
        // With no pairs, no residual df, or non-positive MSE there is no valid t reference, so an
        // empty table is returned.
        if (pairCount == 0 || input.ResidualDf <= 0 || input.PooledMSE <= 0.0)
        {
            return new PostHocTable { TestId = TestId, Rows = rows };
        }

        var dist = new StudentT(0, 1, input.ResidualDf);

        // Single critical value shared across pairs:
        // CI half-width = t_{Bonferroni}(df, pairCount) * SE, so the
        // CI half-width stays consistent with AdjustedPValue.
        double bonferroniPerPair = input.Alpha / pairCount;
        double critical;
        try { critical = dist.InverseCumulativeDistribution(1.0 - bonferroniPerPair / 2.0); }
        catch { critical = 0.0; }

        for (int i = 0; i < keys.Count; i++)
        {
            for (int j = i + 1; j < keys.Count; j++)
            {
                var arrayA = input.CellGroups[keys[i]];
                var arrayB = input.CellGroups[keys[j]];
                // Pairs with a missing or empty group are skipped entirely, so the row count can
                // be less than pairCount. pairCount still counts them.
                if (arrayA is null || arrayB is null || arrayA.Length == 0 || arrayB.Length == 0) continue;
                double meanA = arrayA.Average();
                double meanB = arrayB.Average();
                double se = Math.Sqrt(input.PooledMSE * ((1.0 / arrayA.Length) + (1.0 / arrayB.Length)));
                double diff = meanA - meanB;
                // If SE is zero, t is set to 0 instead of producing infinity or NaN.
                double t = se > 0.0 ? diff / se : 0.0;
                double raw;
                try { raw = 2.0 * (1.0 - dist.CumulativeDistribution(Math.Abs(t))); }
                catch { raw = double.NaN; }
                // The adjusted p is raw times pairCount, capped at 1. NaN is carried through so
                // that Significant becomes false.
                double adjusted = double.IsNaN(raw) ? double.NaN : Math.Min(1.0, raw * pairCount);
                double halfWidth = critical * se;
                rows.Add(new PostHocRow
                {
                    Group1 = keys[i],
                    Group2 = keys[j],
                    Mean1 = meanA,
                    Mean2 = meanB,
                    MeanDiff = diff,
                    StandardError = se,
                    TestStatistic = t,
                    Df = input.ResidualDf,
                    N1 = arrayA.Length,
                    N2 = arrayB.Length,
                    RawPValue = raw,
                    AdjustedPValue = adjusted,
                    CILower = diff - halfWidth,
                    CIUpper = diff + halfWidth,
                    Significant = !double.IsNaN(adjusted) && adjusted < input.Alpha
                });
            }
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
