/*
 * Runs a two-sided t-test for every pair of groups, using the pooled within-group mean square and
 * its degrees of freedom. It then adjusts the raw p-values with each correction the caller
 * enables. ComputePairwiseAdjusted builds the raw pairwise list once, and each enabled method
 * appends one row per pair tagged with the method name, so a pair appears once for each method.
 * The FDR branch sorts the raw p-values in ascending order and hands them to AdjustFDRSorted,
 * which depends on that order to assign ranks.
 */
using Microsoft.Extensions.Logging;
using MathNet.Numerics.Distributions;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.OneWayAnova;

namespace Dortetro.Analysis.MultipleComparisons;

/// <summary>
/// p-value adjustment methods for multiple pairwise comparisons.
/// </summary>
public static class PValueAdjustment
{
    private static readonly ILogger _logger = LogHost.For(typeof(PValueAdjustment));

    /// <summary>
    /// Computes pairwise p-values with various adjustment methods.
    /// </summary>
    public static List<(string Group1, string Group2, double Difference, double RawP, double AdjustedP, string Method)> 
        ComputePairwiseAdjusted(
            double[][] groupArrays,
            string[] groupNames,
            double withinMeanSquares,
            int withinDF,
            bool applySidak,
            bool applyHolmSidak,
            bool applyBonferroni,
            FDRCorrectionType fdrCorrection)
    {
        var results = new List<(string, string, double, double, double, string)>();
        // Pairs are taken with i < j, so g groups give g(g-1)/2 entries; 4 groups give 6, and that
        // count becomes m below.
        var pairwise = new List<(string Group1, string Group2, double Diff, double RawP, double TStat)>();

        for (int i = 0; i < groupArrays.Length; i++)
        {
            for (int j = i + 1; j < groupArrays.Length; j++)
            {
                // Each group needs at least one value, because Average throws on an empty
                // sequence.
                double mean1 = groupArrays[i].Average();
                double mean2 = groupArrays[j].Average();
                // Standard error of the mean difference from the pooled variance: with MSW 4 and
                // group sizes 4 and 4, se = sqrt(4 * 0.5) ≈ 1.414.
                double se = Math.Sqrt(withinMeanSquares * (1.0 / groupArrays[i].Length + 1.0 / groupArrays[j].Length));
                double t = se > 0 ? (mean1 - mean2) / se : 0;

                // Stays 1.0 if building or evaluating the Student t distribution throws, so that
                // pair is then treated as non-significant.
                double p = 1.0;
                try
                {
                    var t0 = new StudentT(0, 1, withinDF);
                    // Two-sided p from the upper tail of |t|; a zero t, including the se = 0 case,
                    // gives p = 1.
                    p = 2 * (1.0 - t0.CumulativeDistribution(Math.Abs(t)));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute pairwise t-test p-value");
                }

                pairwise.Add((groupNames[i], groupNames[j], mean1 - mean2, p, t));
            }
        }

        int m = pairwise.Count;

        // Šidák correction
        if (applySidak)
        {
            foreach (var (group1, group2, diff, rawP, _) in pairwise)
            {
                // Example: raw p 0.01 with m = 3 gives 1 - 0.99^3 ≈ 0.0297.
                double adjusted = 1.0 - Math.Pow(1.0 - rawP, m);
                adjusted = Math.Min(1.0, Math.Max(0.0, adjusted));
                results.Add((group1, group2, diff, rawP, adjusted, "Šidák"));
            }
        }

        // Holm-Šidák correction
        if (applyHolmSidak)
        {
            // OrderBy is stable, so tied p-values keep their pair order; this method's rows come
            // out in ascending raw p, not in pair order.
            var sortedPairwise = pairwise.OrderBy(p => p.RawP).ToList();
            double runningMax = 0.0;
            for (int i = 0; i < sortedPairwise.Count; i++)
            {
                // The exponent shrinks with rank: sorted raw p 0.01, 0.02 and 0.04 with m = 3 give
                // 1-0.99^3 ≈ 0.0297, 1-0.98^2 ≈ 0.0396 and 1-0.96 = 0.04.
                double adjusted = 1.0 - Math.Pow(1.0 - sortedPairwise[i].RawP, m - i);
                // The running maximum keeps adjusted values non-decreasing along the sorted order,
                // so a smaller raw p never ends up with a larger adjusted p than a later one.
                adjusted = Math.Min(1.0, Math.Max(adjusted, runningMax));
                runningMax = adjusted;
                results.Add((sortedPairwise[i].Group1, sortedPairwise[i].Group2, sortedPairwise[i].Diff, sortedPairwise[i].RawP, adjusted, "Holm-Šidák"));
            }
        }

        // Bonferroni correction
        if (applyBonferroni)
        {
            foreach (var (group1, group2, diff, rawP, _) in pairwise)
            {
                // Example: 0.02 with m = 3 becomes 0.06; anything above 1 is capped at 1.
                double adjusted = Math.Min(1.0, rawP * m);
                results.Add((group1, group2, diff, rawP, adjusted, "Bonferroni"));
            }
        }

        // FDR corrections
        if (fdrCorrection != FDRCorrectionType.None)
        {
            var sortedPairwise = pairwise.OrderBy(p => p.RawP).ToList();
            int n = sortedPairwise.Count;
            double[] rawPs = new double[n];
            for (int i = 0; i < n; i++)
                rawPs[i] = sortedPairwise[i].RawP;

            var methodName = fdrCorrection.ToString();
            // m equals n here, because both count all pairs.
            var fdrAdjusted = PValueAdjustment.AdjustFDRSorted(rawPs, fdrCorrection, m);
            for (int i = 0; i < n; i++)
            {
                results.Add((sortedPairwise[i].Group1, sortedPairwise[i].Group2, sortedPairwise[i].Diff, 
                    sortedPairwise[i].RawP, fdrAdjusted[i], $"FDR ({methodName})"));
            }
        }

        return results;
    }

    /// <summary>
    /// Computes FDR adjustments (BH, BY) on sorted p-values.
    /// </summary>
    public static double[] AdjustFDRSorted(double[] rawPsSorted, FDRCorrectionType fdrCorrection, int k)
    {
        int n = rawPsSorted.Length;
        double[] adjusted = new double[n];

        // Only Benjamini-Yekutieli uses the harmonic number 1 + 1/2 + ... + 1/k; for k = 3 it is
        // about 1.833.
        double harmonicSum = fdrCorrection == FDRCorrectionType.BenjaminiYekutieli
            ? Enumerable.Range(1, k).Sum(i => 1.0 / i)
            : 0.0;

        for (int i = 0; i < n; i++)
        {
            int rank = i + 1;
            
            // Ranks are 1-based positions in the input, so the input must already be sorted
            // ascending. Benjamini-Krieger-Yekutieli uses the same formula as Benjamini-Hochberg
            // here, and any other value passes the raw p through unchanged.
            double adj = fdrCorrection switch
            {
                FDRCorrectionType.BenjaminiHochberg => rawPsSorted[i] * k / rank,
                FDRCorrectionType.BenjaminiYekutieli => rawPsSorted[i] * k * harmonicSum / rank,
                FDRCorrectionType.BenjaminiKriegerYekutieli => rawPsSorted[i] * k / rank,
                _ => rawPsSorted[i]
            };

            adjusted[i] = Math.Min(1.0, adj);
        }

        // Enforce monotonicity
        for (int i = n - 2; i >= 0; i--)
        {
            // Walking down from the highest rank carries the minimum leftward: with k = 2, raw
            // 0.03 and 0.031 first become 0.06 and 0.031, and this pass lowers the first to 0.031.
            if (adjusted[i] > adjusted[i + 1])
                adjusted[i] = adjusted[i + 1];
        }

        return adjusted;
    }
}
