/*
 * Runs unadjusted pairwise t tests between every pair of groups. It uses a pooled within-group
 * mean square and its degrees of freedom supplied by the caller, rather than variances computed
 * here. One t distribution and one two-sided critical value serve all k(k−1)/2 pairs. Each pair
 * yields a mean difference, t statistic, two-sided p-value and 1 − alpha interval.
 */
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons
{
    /// <summary>
    /// Pairwise t comparisons that reuse the ANOVA pooled error term, with no multiplicity
    /// adjustment; the interval is at 1 − alpha and significance at alpha (default 0.05).
    /// </summary>
    public static class FisherLSD
    {
        private static readonly ILogger _logger = LogHost.For(typeof(FisherLSD));
        public static FisherLSDTestResult PerformFisherLSD(
            double[][] groupArrays,
            Dictionary<string, int> groupLabels,
            double msw,
            int dfW,
            double alpha = 0.05)
        {
            var result = new FisherLSDTestResult();
            int k = groupArrays.Length;

            StudentT t;
            try
            {
                // If the distribution cannot be built from dfW, the result is returned with no
                // rows.
                t = new StudentT(0, 1, dfW);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to create t-distribution for Fisher LSD");
                return result;
            }

            // Two-sided 1 − alpha critical value; with alpha = 0.05 and dfW = 20 this is about 2.086.
            double tCrit = t.InverseCumulativeDistribution(1 - alpha / 2);

            for (int i = 0; i < k; i++)
            {
                for (int j = i + 1; j < k; j++)
                {
                    double mean1 = groupArrays[i].Average();
                    double mean2 = groupArrays[j].Average();
                    double meanDiff = mean1 - mean2;

                    int n1 = groupArrays[i].Length;
                    int n2 = groupArrays[j].Length;

                    // Standard error from the pooled mean square: with msw = 4 and n1 = n2 = 8 it
                    // is sqrt(4 × 0.25) = 1, so a mean difference of 3 gives t = 3. A zero se
                    // yields t = 0 and p = 1.
                    double se = Math.Sqrt(msw * (1.0 / n1 + 1.0 / n2));
                    double tStat = se > 0 ? meanDiff / se : 0.0;
                    double pVal = se > 0 ? 2 * (1 - t.CumulativeDistribution(Math.Abs(tStat))) : 1.0;

                    double marginOfError = tCrit * se;

                    // FirstOrDefault on a dictionary yields a default pair with a null key when no
                    // label maps to the index, which triggers the one-based fallback name.
                    string name1 = groupLabels.FirstOrDefault(kv => kv.Value == i).Key ?? $"Group {i + 1}";
                    string name2 = groupLabels.FirstOrDefault(kv => kv.Value == j).Key ?? $"Group {j + 1}";

                    result.Results.Add(new FisherLSDEntry
                    {
                        GroupName1 = name1,
                        GroupName2 = name2,
                        MeanDifference = meanDiff,
                        TStatistic = tStat,
                        PValue = pVal,
                        CILower = meanDiff - marginOfError,
                        CIUpper = meanDiff + marginOfError,
                        Significant = pVal < alpha
                    });
                }
            }

            return result;
        }
    }
}
