/*
 * Compares group means without assuming equal variances, either across all pairs or for each group
 * against the first group as control. Both methods compute each group's sample variance, combine
 * them into a Welch standard error and Welch–Satterthwaite degrees of freedom, and append one
 * entry per comparison. The result stays empty when fewer than two groups are given. All-pairs
 * uses the studentized range distribution for k means, while the control path uses Student's t
 * with a Bonferroni-style factor of k − 1. Failed distribution calls are logged and leave NaN in
 * the affected fields, which also makes Significant false.
 */
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons
{
    public static class GamesHowell
    {
        private static readonly ILogger _logger = LogHost.For(typeof(GamesHowell));
        public static GamesHowellTestResult PerformAllPairs(
            double[][] groupArrays,
            Dictionary<string, int> groupLabels,
            double alpha = 0.05)
        {
            var result = new GamesHowellTestResult();
            int k = groupArrays.Length;
            if (k < 2) return result;

            for (int i = 0; i < k; i++)
                for (int j = i + 1; j < k; j++)
                {
                    double m1 = groupArrays[i].Average();
                    double m2 = groupArrays[j].Average();
                    int n1 = groupArrays[i].Length;
                    int n2 = groupArrays[j].Length;

                    // Pairs where either group has fewer than two values get no entry, since the n
                    // − 1 divisors below would be zero.
                    if (n1 < 2 || n2 < 2) continue;

                    double v1 = groupArrays[i].Sum(x => (x - m1) * (x - m1)) / (n1 - 1);
                    double v2 = groupArrays[j].Sum(x => (x - m2) * (x - m2)) / (n2 - 1);
                    double meanDiff = m1 - m2;

                    double s2 = v1 / n1 + v2 / n2;
                    // Halving s2 puts the statistic on the studentized range scale, q = |diff| /
                    // sqrt(s2 / 2). Example: v1 = 4, n1 = 4 and v2 = 9, n2 = 9 give s2 = 2 and se
                    // = 1, so a difference of 3 gives q = 3. A zero se gives q = 0 for equal means
                    // and infinity otherwise.
                    double se = Math.Sqrt(s2 / 2);
                    double q = se > 0 ? Math.Abs(meanDiff) / se : (meanDiff == 0 ? 0.0 : double.PositiveInfinity);

                    double num = s2 * s2;
                    double den = (v1 / n1) * (v1 / n1) / (n1 - 1) + (v2 / n2) * (v2 / n2) / (n2 - 1);
                    // Welch–Satterthwaite degrees of freedom; the example above gives 4 / (1/3 +
                    // 1/8) ≈ 8.73. When both variances are zero the denominator is zero and df
                    // falls back to 1.
                    double df = den > 0 ? num / den : 1.0;

                    double pValue;
                    try
                    {
                        // Upper tail of the range distribution for k means with one range. A q of
                        // 0 is set to p = 1 directly, and the result is clamped to [0, 1].
                        pValue = q == 0 ? 1.0 : 1 - Tukey.PtUkey(q, 1, k, df, true, false);
                        pValue = Math.Min(1.0, Math.Max(0.0, pValue));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute Games-Howell p-value");
                        pValue = double.NaN;
                    }

                    double halfCi;
                    double cvUpper;

                    try
                    {
                        // Interval half-width is the 1 − alpha range quantile times the same se
                        // used for q.
                        double crit = Tukey.QTukey(1 - alpha, 1, k, df, true, false);
                        halfCi = crit * se;
                        cvUpper = meanDiff + halfCi;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute Games-Howell critical value");
                        halfCi = double.NaN;
                        cvUpper = double.NaN;
                    }

                    string name1 = groupLabels.FirstOrDefault(kv => kv.Value == i).Key ?? $"Group {i + 1}";
                    string name2 = groupLabels.FirstOrDefault(kv => kv.Value == j).Key ?? $"Group {j + 1}";

                    result.Results.Add(new GamesHowellEntry
                    {
                        GroupName1 = name1,
                        GroupName2 = name2,
                        MeanDifference = meanDiff,
                        SE = se,
                        TStatistic = q,
                        DF = df,
                        PValue = pValue,
                        CILower = meanDiff - halfCi,
                        CIUpper = cvUpper,
                        Significant = pValue < alpha
                    });
                }

            return result;
        }

        public static GamesHowellTestResult PerformVsControl(
            double[][] groupArrays,
            Dictionary<string, int> groupLabels,
            double alpha = 0.05)
        {
            var result = new GamesHowellTestResult();
            int k = groupArrays.Length;
            if (k < 2) return result;

            double m0 = groupArrays[0].Average();
            int n0 = groupArrays[0].Length;
            double v0 = groupArrays[0].Sum(x => (x - m0) * (x - m0)) / (n0 - 1);

            string controlName = groupLabels.FirstOrDefault(kv => kv.Value == 0).Key ?? "Control";

            for (int j = 1; j < k; j++)
            {
                double mj = groupArrays[j].Average();
                int nj = groupArrays[j].Length;
                double vj = groupArrays[j].Sum(x => (x - mj) * (x - mj)) / (nj - 1);

                double meanDiff = mj - m0;
                double se = Math.Sqrt(v0 / n0 + vj / nj);
                // Unlike the all-pairs path, se here is the full Welch error without halving, the
                // difference is group minus control, and the statistic keeps its sign.
                double t = se > 0 ? meanDiff / se : 0.0;

                double num = (v0 / n0 + vj / nj) * (v0 / n0 + vj / nj);
                double den = (v0 / n0) * (v0 / n0) / (n0 - 1) + (vj / nj) * (vj / nj) / (nj - 1);
                double df = den > 0 ? num / den : 1.0;

                double pValue;
                try
                {
                    var tDist = new StudentT(0, 1, df);
                    double tTwoTailed = 2 * (1 - tDist.CumulativeDistribution(Math.Abs(t)));
                    // Two-tailed p multiplied by the k − 1 comparisons and capped at 1; with k = 4
                    // a raw p of 0.02 becomes 0.06, not significant at 0.05.
                    pValue = Math.Min(1.0, tTwoTailed * (k - 1));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute p-value for Games-Howell vs control");
                    pValue = double.NaN;
                }

                double tCrit;
                try
                {
                    var tDist = new StudentT(0, 1, df);
                    // The quantile 1 − alpha / (2(k − 1)) matches the p-value adjustment, so with
                    // k = 4 and alpha = 0.05 it is taken at about 0.9917.
                    tCrit = tDist.InverseCumulativeDistribution(1 - alpha / (2 * (k - 1)));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute t critical value");
                    tCrit = double.NaN;
                }

                double halfCi = tCrit * se;

                string name = groupLabels.FirstOrDefault(kv => kv.Value == j).Key ?? $"Group {j + 1}";

                result.Results.Add(new GamesHowellEntry
                {
                    GroupName1 = controlName,
                    GroupName2 = name,
                    MeanDifference = meanDiff,
                    SE = se,
                    TStatistic = t,
                    DF = Math.Round(df, 1),
                    PValue = pValue,
                    CILower = meanDiff - halfCi,
                    CIUpper = meanDiff + halfCi,
                    Significant = pValue < alpha
                });
            }

            return result;
        }
    }

    /// <summary>Games-Howell pairwise test result.</summary>
    public class GamesHowellTestResult
    {
        public List<GamesHowellEntry> Results { get; set; } = new();
    }

    public class GamesHowellEntry
    {
        public string GroupName1 { get; set; }
        public string GroupName2 { get; set; }
        public double MeanDifference { get; set; }
        public double SE { get; set; }
        /// <summary>
        /// Holds q from the all-pairs method and the signed Welch t from the control method.
        /// </summary>
        public double TStatistic { get; set; }
        /// <summary>
        /// Rounded to one decimal only by the control method.
        /// </summary>
        public double DF { get; set; }
        public double PValue { get; set; }
        public double CILower { get; set; }
        public double CIUpper { get; set; }
        public bool Significant { get; set; }
    }
}
