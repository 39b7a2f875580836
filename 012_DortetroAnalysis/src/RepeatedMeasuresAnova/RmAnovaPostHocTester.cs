/*
 * Runs follow-up tests on a subjects-by-levels matrix of repeated-measures scores, where row i,
 * column j holds subject i at level j and NaN marks a missing cell. Pairwise paired t-tests,
 * polynomial trend contrasts and planned contrasts read the within-level columns. The pooled error
 * mean square and its df, passed in by the caller, feed the pooled tests, the F ratios and the
 * standard errors. The Friedman test ranks each complete row and writes its statistics straight
 * into a result object, while the Games-Howell routine averages each subject across levels and
 * compares the between-group means with Welch tests. Several distribution calls are wrapped so
 * that a failure is logged at debug level and a fallback value is kept.
 */
namespace Dortetro.Analysis.RepeatedMeasuresAnova;

using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.OneWayAnova;

using static System.Math;

/// <summary>
/// Post-hoc pairwise tests, Games-Howell between, contrast coding, trend analysis, Friedman test.
/// </summary>
internal static class RmAnovaPostHocTester
{
    /// <summary>
    /// Shared by every method here; it only writes debug-level messages, each from a caught
    /// exception.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = Dortetro.Analysis.Logging.LogHost.For(typeof(RmAnovaPostHocTester));

    /// <summary>
    /// Computes paired-comparison post-hoc tests for all pairs of within-subject levels.
    /// t-tests are computed on the paired difference scores, with Bonferroni- and
    /// Tukey-adjusted p-values and an additional pooled-MSE t-test.
    /// </summary>
    internal static List<PairedComparisonEntry> ComputePairedComparisons(
        double[,] D, int n, int k, List<string> levels,
        double msError = double.NaN, int dfError = 0)
    {
        List<PairedComparisonEntry> entries = [];
        // Number of unordered level pairs, used as the Bonferroni multiplier: k = 4 gives 6.
        int nPairs = k * (k - 1) / 2;
        // Standard error of a difference of two level means under the pooled error term,
        // sqrt(2·MSE/n). With msError = 8 and n = 4 it is sqrt(4) = 2. It stays NaN unless a
        // positive msError is supplied, which switches off the pooled test below.
        double pooledSE = !double.IsNaN(msError) && msError > 0 ? Sqrt(2.0 * msError / n) : double.NaN;

        // Per-level means (for pooled-MSE contrast)
        double[] levelMeans = new double[k];
        for (int j = 0; j < k; j++)
        {
            double sum = 0;
            int cnt = 0;
            for (int i = 0; i < n; i++)
            {
                if (!double.IsNaN(D[i, j]))
                {
                    sum += D[i, j];
                    cnt++;
                }
            }
            // Each column mean uses only its own non-missing cells. A column with none yields NaN,
            // which then makes the pooled t for its pairs NaN.
            levelMeans[j] = cnt > 0 ? sum / cnt : double.NaN;
        }

        // Classical difference-score pairwise contrasts.
        for (int j = 0; j < k; j++)
        {
            for (int l = j + 1; l < k; l++)
            {
                // Pairwise deletion: a subject enters this pair only if both of its cells are
                // present, so different pairs can rest on different subjects.
                List<double> cleanDiff = [];
                for (int i = 0; i < n; i++)
                {
                    if (!double.IsNaN(D[i, j]) && !double.IsNaN(D[i, l]))
                    {
                        cleanDiff.Add(D[i, j] - D[i, l]);
                    }
                }

                // At least two differences are needed for the n−1 divisor of the standard
                // deviation; a pair with fewer gets no entry at all.
                if (cleanDiff.Count < 2)
                {
                    continue;
                }

                int cleanN = cleanDiff.Count;
                double meanDiff = cleanDiff.Average();
                // For differences {1, 2, 3}: the mean is 2, sd is 1 and se ≈ 0.577, so t ≈ 3.46 on
                // 2 df.
                double sd = Sqrt(cleanDiff.Sum(d => (d - meanDiff) * (d - meanDiff)) / (cleanN - 1));
                double se = sd / Sqrt(cleanN);
                // When every difference is equal the se is 0, and t is set to 0 instead of
                // dividing by zero.
                double tStat = se > 0 ? meanDiff / se : 0;
                int df = cleanN - 1;
                double pRaw = 1.0;
                // Two-sided p from the t distribution on the pair's own df; if the library call
                // throws, pRaw keeps its value of 1.
                try { pRaw = 2.0 * (1.0 - new StudentT(0, 1, df).CumulativeDistribution(Abs(tStat))); } catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute paired t-test p-value"); }
                // Scales by the total pair count, not by the number of pairs actually tested, and
                // caps at 1: raw 0.02 with 6 pairs gives 0.12.
                double pBonf = Min(1.0, pRaw * nPairs);
                double pTukey = 1.0;
                // If the range-distribution call throws, the Bonferroni value is used as the Tukey
                // p.
                try
                {
                    // Multiplying the paired t by √2 puts it on the studentized-range scale.
                    // PtUkey is passed q, 1, k and the pair's df, and one minus its result is
                    // taken as the Tukey p.
                    double q = Abs(tStat) * Sqrt(2.0);
                    pTukey = 1.0 - Tukey.PtUkey(q, 1, k, df, true, false);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Tukey p-value computation failed, falling back to Bonferroni"); pTukey = pBonf; }

                // Cohen's d from the same difference-score sample
                double cohensD = sd > 0 ? meanDiff / sd : 0;

                // Both values stay NaN when there is no positive pooled SE, yet DfPooled is still
                // reported as dfError.
                double tPooled = double.NaN;
                double pPooled = double.NaN;
                if (!double.IsNaN(pooledSE) && pooledSE > 0)
                {
                    // Uses the column means from above, so with missing data it can rest on more
                    // subjects than meanDiff. Its df come from the caller's error term, not from
                    // this pair.
                    tPooled = (levelMeans[j] - levelMeans[l]) / pooledSE;
                    try { pPooled = 2.0 * (1.0 - new StudentT(0, 1, dfError).CumulativeDistribution(Abs(tPooled))); } catch (Exception ex) { _logger.LogDebug(ex, "Pooled-MSE t-test p-value computation failed"); pPooled = double.NaN; }
                }

                // Significance is judged on the Tukey p at a fixed 0.05, whatever alpha the user
                // chose.
                entries.Add(new PairedComparisonEntry
                {
                    Level1 = levels[j],
                    Level2 = levels[l],
                    MeanDiff = meanDiff,
                    SD = sd,
                    TStatistic = tStat,
                    Df = df,
                    PValue = pRaw,
                    PValueBonf = pBonf,
                    PValueTukey = pTukey,
                    TStatisticPooled = tPooled,
                    PValuePooled = pPooled,
                    DfPooled = dfError,
                    CohensD = cohensD,
                    Significant = pTukey < 0.05
                });
            }
        }

        return entries;
    }

    /// <summary>
    /// Computes polynomial trend-contrast estimates (linear, quadratic, cubic) for a
    /// repeated-measures factor with k&gt;=3 ordered levels. Contrast weights
    /// are equidistant sums-to-zero polynomials; F-statistic uses pooled MSE.
    /// </summary>
    internal static List<TrendContrastEntry> ComputeTrendContrasts(double[,] D, int n, int k, List<string> levels,
        double msError, int dfError)
    {
        List<TrendContrastEntry> entries = [];
        // With fewer than three levels the list stays empty; this also makes the k >= 3 test below
        // always true.
        if (k < 3)
        {
            return entries;
        }

        // Build orthogonal polynomial contrast weights on ordinal labels (equidistant assumption).
        // Linear: c_i = i - mean; Quadratic: c_i = i^2 - mean(i^2) orthogonal to linear; etc.
        List<(string Name, double[] Weights)> trends = [];

        double[] ordinal = new double[k];
        for (int i = 0; i < k; i++)
        {
            // Centres the level indices on zero, treating the levels as equally spaced in list
            // order: k = 4 gives −1.5, −0.5, 0.5, 1.5, and k = 3 gives −1, 0, 1.
            ordinal[i] = i - (k - 1) / 2.0;
        }

        trends.Add(("Linear", ordinal));

        if (k >= 3)
        {
            double[] quad = new double[k];
            for (int i = 0; i < k; i++)
            {
                quad[i] = ordinal[i] * ordinal[i];
            }
            // Orthogonalize quad against linear via Gram-Schmidt.
            double dotLQ = 0, dotLL = 0;
            for (int i = 0; i < k; i++)
            {
                // For centred, symmetric indices the sum of cubes dotLQ is 0, so the projection
                // below subtracts nothing.
                dotLQ += quad[i] * ordinal[i];
                dotLL += ordinal[i] * ordinal[i];
            }
            if (dotLL > 0)
            {
                for (int i = 0; i < k; i++)
                {
                    quad[i] -= (dotLQ / dotLL) * ordinal[i];
                }
            }
            // Removing the mean makes the weights sum to zero: for k = 4, 2.25, 0.25, 0.25, 2.25
            // become 1, −1, −1, 1, and for k = 3, 1, 0, 1 become 1/3, −2/3, 1/3.
            double mean = quad.Average();
            for (int i = 0; i < k; i++)
            {
                quad[i] -= mean;
            }
            trends.Add(("Quadratic", quad));
        }

        if (k >= 4)
        {
            double[] cubic = new double[k];
            for (int i = 0; i < k; i++)
            {
                // The cubes of the centred indices are next stripped of their linear part. For k =
                // 4, dotLC = 10.25 and dotLL2 = 5, so 2.05 × ordinal is subtracted, giving −0.3,
                // 0.9, −0.9, 0.3.
                cubic[i] = Pow(ordinal[i], 3);
            }
            double dotLC = 0; for (int i = 0; i < k; i++) { dotLC += cubic[i] * ordinal[i]; }
            double dotLL2 = 0; for (int i = 0; i < k; i++) { dotLL2 += ordinal[i] * ordinal[i]; }
            if (dotLL2 > 0)
            {
                for (int i = 0; i < k; i++)
                {
                    cubic[i] -= (dotLC / dotLL2) * ordinal[i];
                }
            }
            double dotQC = 0; double dotQQ = 0;
            // Quad stored recomputed on the fly
            double[] quadCached = new double[k];
            // The quadratic weights built above are out of scope here, so the same vector is
            // rebuilt step by step before the cubic is made orthogonal to it.
            for (int i = 0; i < k; i++) { quadCached[i] = ordinal[i] * ordinal[i]; }
            double dotLQ = 0, dotLL = 0;
            for (int i = 0; i < k; i++) { dotLQ += quadCached[i] * ordinal[i]; dotLL += ordinal[i] * ordinal[i]; }
            if (dotLL > 0)
            {
                for (int i = 0; i < k; i++) { quadCached[i] -= (dotLQ / dotLL) * ordinal[i]; }
            }
            double qMean = quadCached.Average();
            for (int i = 0; i < k; i++) { quadCached[i] -= qMean; }
            // For k = 4 the cubic −0.3, 0.9, −0.9, 0.3 already has a zero dot product with 1, −1,
            // −1, 1, so this step and the mean removal leave it unchanged; it is proportional to
            // −1, 3, −3, 1.
            for (int i = 0; i < k; i++) { dotQC += cubic[i] * quadCached[i]; dotQQ += quadCached[i] * quadCached[i]; }
            if (dotQQ > 0)
            {
                for (int i = 0; i < k; i++) { cubic[i] -= (dotQC / dotQQ) * quadCached[i]; }
            }
            double cMean = cubic.Average();
            for (int i = 0; i < k; i++) { cubic[i] -= cMean; }
            trends.Add(("Cubic", cubic));
        }

        foreach (var (trendName, weights) in trends)
        {
            // Compute contrast score per subject
            double[] psi = new double[n];
            // A subject's contrast score is the weighted sum of its cells. Any missing cell makes
            // the whole score NaN, so each trend uses only complete subjects.
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                bool allValid = true;
                for (int j = 0; j < k; j++)
                {
                    if (double.IsNaN(D[i, j]))
                    {
                        allValid = false;
                        break;
                    }
                    sum += weights[j] * D[i, j];
                }
                psi[i] = allValid ? sum : double.NaN;
            }

            double[] cleanPsi = psi.Where(p => !double.IsNaN(p)).ToArray();
            // A trend with fewer than two scored subjects is skipped.
            if (cleanPsi.Length < 2)
            {
                continue;
            }

            double meanPsi = cleanPsi.Average();
            double ssPsi = cleanPsi.Sum(p => (p - meanPsi) * (p - meanPsi));

            // SS_trend = N * ψ̄^2 / ||c||^2
            double weightNormSq = weights.Sum(c => c * c);
            // Contrast sum of squares N·ψ̄²/‖c‖²: with 10 subjects, ψ̄ = 1 and the k = 4 linear
            // weights (‖c‖² = 5) it is 2. The reported estimate ψ̄ is on the scale of these
            // unnormalised weights.
            double ssTrend = weightNormSq > 0 ? cleanPsi.Length * meanPsi * meanPsi / weightNormSq : 0;
            // The standard error of ψ̄ comes from the pooled error term, sqrt(MSE·‖c‖²/N), not
            // from the spread of the subjects' scores.
            double se = weightNormSq > 0 ? Sqrt(msError * weightNormSq / cleanPsi.Length) : 0;

            // A one-df contrast, so F is SS over the pooled MSE. A non-positive msError gives F =
            // 0 and thus p = 1.
            double fStat = msError > 0 ? ssTrend / msError : 0;
            double pValue = 1.0;
            try { pValue = 1.0 - new FisherSnedecor(1, dfError).CumulativeDistribution(fStat); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute trend contrast p-value"); }

            // Partial eta squared takes msError·dfError as the error sum of squares: SS 2 with MSE
            // 1 on 18 df gives 2/20 = 0.1.
            entries.Add(new TrendContrastEntry
            {
                TrendName = trendName,
                Estimate = meanPsi,
                SE = se,
                FStatistic = fStat,
                Df1 = 1,
                Df2 = dfError,
                PValue = pValue,
                PartialEtaSquared = ssTrend + msError * dfError > 0 ? ssTrend / (ssTrend + msError * dfError) : 0,
                Significant = pValue < 0.05
            });
        }

        return entries;
    }

    /// <summary>
    /// Computes the Friedman test (rank-based non-parametric) for repeated measures.
    /// Returns chi-square, df, p-value, Kendall's W, and pairwise post-hoc tests with
    /// Holm correction when k ≥ 3 and the omnibus test is significant.
    /// </summary>
    internal static void ComputeFriedmanTest(double[,] D, int n, int k, List<string> levels, RmAnovaResult result)
    {
        // Any exception in this method is logged and swallowed. Result fields assigned before it
        // stay set, and later ones keep their previous values.
        try
        {
            // Friedman needs complete blocks: subjects with any missing cell are dropped (listwise).
            int[] completeRows = Enumerable.Range(0, n).Where(i => Enumerable.Range(0, k).All(j => !double.IsNaN(D[i, j]))).ToArray();
            // When rows are dropped, D and n are replaced by a compacted copy, and the caller's
            // array is left as it was.
            if (completeRows.Length < n)
            {
                double[,] complete = new double[completeRows.Length, k];
                for (int r = 0; r < completeRows.Length; r++)
                {
                    for (int j = 0; j < k; j++)
                    {
                        complete[r, j] = D[completeRows[r], j];
                    }
                }
                D = complete;
                n = completeRows.Length;
            }

            // Checked after the listwise drop, so fewer than two complete subjects leaves the
            // result untouched.
            if (n < 2 || k < 2)
            {
                return;
            }

            // Rank within each subject: lower values get lower ranks, ties get average rank
            double[,] ranks = new double[n, k];
            for (int i = 0; i < n; i++)
            {
                // Each subject's row is ranked alone; only complete rows remain at this point.
                List<(double Value, int Col)> indexed = Enumerable.Range(0, k).Select(j => (Value: D[i, j], Col: j)).OrderBy(x => x.Value).ToList();
                // Assign ranks with tie handling (average ranks)
                int pos = 0;
                while (pos < k)
                {
                    // Walks the sorted row in runs of equal values; the run at positions
                    // tieStart..pos gets the mean of ranks tieStart+1..pos+1. The row 5, 3, 3, 8
                    // sorts to 3, 3, 5, 8, so both 3s get 1.5, the 5 gets 3 and the 8 gets 4.
                    int tieStart = pos;
                    while (pos < k - 1 && indexed[pos + 1].Value == indexed[tieStart].Value)
                    {
                        pos++;
                    }

                    double avgRank = (tieStart + 1 + pos + 1) / 2.0;
                    for (int idx = tieStart; idx <= pos; idx++)
                    {
                        ranks[i, indexed[idx].Col] = avgRank;
                    }

                    pos++;
                }
            }

            double[] rankSums = new double[k];
            for (int j = 0; j < k; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    rankSums[j] += ranks[i, j];
                }
            }

            double sumR2 = rankSums.Sum(r => r * r);
            // Classic Friedman statistic with no tie correction. With n = 3 subjects ranking k = 3
            // levels identically, the rank sums are 3, 6, 9 and ΣR² = 126, so χ² = 12/36·126 − 36
            // = 6.
            double chi2 = 12.0 / (n * k * (k + 1)) * sumR2 - 3.0 * n * (k + 1);
            int df = k - 1;
            // Upper-tail chi-square probability on k − 1 df.
            double pValue = 1.0 - new ChiSquared(df).CumulativeDistribution(chi2);

            // Kendall's W (effect size)
            double w = chi2 / (n * (k - 1));

            // In the example above, W = 6/(3·2) = 1, meaning full agreement among subjects.
            result.FriedmanChi2 = chi2;
            result.FriedmanDf = df;
            result.FriedmanPValue = pValue;
            result.KendallW = w;

            // Post-hoc for Friedman: pairwise Nemenyi-type + Holm correction
            if (k >= 3 && pValue < 0.05)
            {
                // Compute MS within ranks
                double totalSS = 0;
                // Sum of squared ranks over all cells.
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < k; j++)
                    {
                        totalSS += ranks[i, j] * ranks[i, j];
                    }

                // Every row's ranks average (k+1)/2, so totalSS minus n·k·((k+1)/2)² is the sum of
                // squared deviations of the ranks from that mean; without ties it equals
                // n·k(k²−1)/12.
                double correctionFactor = n * k * (k + 1.0) * (k + 1.0) / 4.0;
                // This rank spread is scaled by 2n over (n−1)(k−1), which is also the residual df
                // used for the t distribution below.
                double traditionalSE = Sqrt(2.0 * n * (totalSS - correctionFactor) / ((n - 1.0) * (k - 1.0)));

                // A zero or NaN SE means no pairwise list is produced.
                if (traditionalSE > 0)
                {
                    int dfResid = (n - 1) * (k - 1);
                    StudentT tDist = new StudentT(0, 1, dfResid);
                    List<FriedmanPairwise> frPairs = [];
                    for (int i = 0; i < k; i++)
                    {
                        for (int j = i + 1; j < k; j++)
                        {
                            // MeanRankDiff divides the rank-sum difference by n, while the t
                            // statistic divides the raw rank-sum difference by the SE.
                            double diff = (rankSums[i] - rankSums[j]) / n;
                            double tStat = (rankSums[i] - rankSums[j]) / traditionalSE;
                            double pRaw = 2.0 * (1.0 - tDist.CumulativeDistribution(Abs(tStat)));
                            frPairs.Add(new FriedmanPairwise
                            {
                                Group1 = levels[i],
                                Group2 = levels[j],
                                MeanRankDiff = diff,
                                TestStat = tStat,
                                PValue = pRaw
                            });
                        }
                    }

                    // Holm correction
                    int nComparisons = frPairs.Count;
                    // Holm step-down: the i-th smallest p (0-based) is multiplied by m − i, capped
                    // at 1 and never allowed below the previous adjusted value. Raw 0.01, 0.02,
                    // 0.04 with m = 3 become 0.03, 0.04, 0.04.
                    List<FriedmanPairwise> sortedPairs = frPairs.OrderBy(p => p.PValue).ToList();
                    double prevHolm = 0;
                    for (int k2 = 0; k2 < sortedPairs.Count; k2++)
                    {
                        double rawP = sortedPairs[k2].PValue;
                        double adjusted = Min(rawP * (nComparisons - k2), 1.0);
                        adjusted = Max(adjusted, prevHolm);
                        // The sorted list holds the same objects as frPairs, so the adjusted
                        // values also appear in frPairs, which keeps the original pair order.
                        sortedPairs[k2].PValueHolm = adjusted;
                        sortedPairs[k2].Significant = adjusted < 0.05;
                        prevHolm = adjusted;
                    }

                    result.FriedmanPairwiseTests = frPairs;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Friedman pairwise test computation failed (non-critical)");
        }
    }

    /// <summary>
    /// Computes Games-Howell post-hoc tests for the between-group factor. Subject means
    /// across within-levels are used as observations. Per-pair Welch t-tests corrected
    /// using Sidak (Šidák) FWER adjustment.
    /// </summary>
    internal static GamesHowellTestResult ComputeGamesHowellBetween(
        double[,] D, int sValid, int a, string[] subBetween, List<string> betweenLevels)
    {
        GamesHowellTestResult result = new();
        int bLevels = betweenLevels.Count;
        // Fewer than two between-subject groups gives an empty result.
        if (bLevels < 2)
        {
            return result;
        }

        // Compute per-subject mean across within-levels
        Dictionary<string, List<double>> groupMeans = new();
        foreach (string bl in betweenLevels)
        {
            // Every listed level starts with an empty list, so a group without subjects is simply
            // skipped in the pair loop. A subject whose label is not listed makes the dictionary
            // indexer throw.
            groupMeans[bl] = [];
        }

        // Only rows 0 to sValid−1 and columns 0 to a−1 are read, and every cell enters the mean as
        // it is. Each subject adds one averaged observation to its group.
        for (int i = 0; i < sValid; i++)
        {
            double subMean = 0;
            for (int j = 0; j < a; j++)
            {
                subMean += D[i, j];
            }

            subMean /= a;
            groupMeans[subBetween[i]].Add(subMean);
        }

        // Pairwise Games-Howell tests
        int nPairs = bLevels * (bLevels - 1) / 2;
        for (int i = 0; i < bLevels; i++)
        {
            for (int j = i + 1; j < bLevels; j++)
            {
                List<double> g1 = groupMeans[betweenLevels[i]];
                List<double> g2 = groupMeans[betweenLevels[j]];
                int n1 = g1.Count;
                int n2 = g2.Count;
                // Each group needs two observations for a sample variance; otherwise the pair is
                // left out.
                if (n1 < 2 || n2 < 2)
                {
                    continue;
                }

                double m1 = g1.Average();
                double m2 = g2.Average();
                double v1 = g1.Sum(x => (x - m1) * (x - m1)) / (n1 - 1);
                double v2 = g2.Sum(x => (x - m2) * (x - m2)) / (n2 - 1);

                double se = Sqrt(v1 / n1 + v2 / n2);
                // A pair with essentially zero combined variance is skipped instead of dividing by
                // zero.
                if (se < 1e-15)
                {
                    continue;
                }

                double t = (m1 - m2) / se;
                // Welch-Satterthwaite df
                double num = (v1 / n1 + v2 / n2) * (v1 / n1 + v2 / n2);
                double denom = (v1 / n1) * (v1 / n1) / (n1 - 1) + (v2 / n2) * (v2 / n2) / (n2 - 1);
                // Welch–Satterthwaite df: with v/n equal to 1 in both groups of 5, num = 4 and
                // denom = 0.25 + 0.25, so df = 8. A zero denominator falls back to 1.
                double df = denom > 0 ? num / denom : 1;

                double pRaw = 2.0 * (1.0 - new StudentT(0, 1, df).CumulativeDistribution(Abs(t)));
                // Sidak-corrected
                double p = 1.0 - Pow(1.0 - pRaw, nPairs);
                p = Math.Min(1.0, Math.Max(pRaw, p));

                double tCrit = 1.96;
                // The interval uses a Bonferroni-split critical t at 1 − 0.05/(2·nPairs) on the
                // Welch df, and 1.96 if the inverse CDF throws.
                try { tCrit = StudentT.InvCDF(0, 1, df, 1.0 - 0.05 / (2 * nPairs)); } catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Games-Howell critical t-value"); }

                result.Results.Add(new GamesHowellEntry
                {
                    GroupName1 = betweenLevels[i],
                    GroupName2 = betweenLevels[j],
                    MeanDifference = m1 - m2,
                    SE = se,
                    TStatistic = t,
                    DF = df,
                    PValue = p,
                    CILower = (m1 - m2) - tCrit * se,
                    CIUpper = (m1 - m2) + tCrit * se,
                    Significant = p < 0.05
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Computes planned contrasts across the within-subject levels using common coding
    /// schemes: Helmert, Difference (successive), or Simple (vs first level).
    /// Each contrast gets a t-test with pooled MSE.
    /// </summary>
    internal static List<ContrastResult> ComputeContrastCoding(double[,] D, int sValid, int a,
        List<string> levels, string codingType, double msError, int dfError)
    {
        List<ContrastResult> results = [];
        // There is no output for fewer than two levels or for coding "None". An unrecognised
        // coding name also ends with an empty list, because no coefficients are built.
        if (a < 2 || string.Equals(codingType, "None", StringComparison.OrdinalIgnoreCase))
        {
            return results;
        }

        // Build contrast coefficients
        List<(string Name, double[] Coefs)> contrasts = [];
        if (string.Equals(codingType, "Helmert", StringComparison.OrdinalIgnoreCase))
        {
            // Each level vs the mean of preceding levels
            for (int i = 0; i < a - 1; i++)
            {
                double[] coefs = new double[a];
                for (int j = 0; j <= i; j++)
                {
                    coefs[j] = -1;
                }

                // For a = 4 the rows are (−1, 1, 0, 0), (−1, −1, 2, 0) and (−1, −1, −1, 3): the
                // new level is weighted by the count of earlier levels, so every row sums to zero.
                coefs[i + 1] = i + 1;
                contrasts.Add(($"Helmert({levels[i + 1]} vs prev)", coefs));
            }
        }
        else if (string.Equals(codingType, "Difference", StringComparison.OrdinalIgnoreCase))
        {
            // Each level vs next level
            for (int i = 0; i < a - 1; i++)
            {
                double[] coefs = new double[a];
                // Later level minus earlier, so a positive estimate means the next level is
                // higher.
                coefs[i] = -1;
                coefs[i + 1] = 1;
                contrasts.Add(($"{levels[i + 1]} − {levels[i]}", coefs));
            }
        }
        else if (string.Equals(codingType, "Simple", StringComparison.OrdinalIgnoreCase))
        {
            // First level vs each other level
            for (int i = 1; i < a; i++)
            {
                double[] coefs = new double[a];
                // Each level minus the first level.
                coefs[0] = -1;
                coefs[i] = 1;
                contrasts.Add(($"{levels[i]} vs {levels[0]}", coefs));
            }
        }

        foreach (var (contrastName, coefs) in contrasts)
        {
            double sumCsq = coefs.Sum(c => c * c);
            // Skips a row whose coefficients are all zero, which avoids dividing by Σc² = 0.
            if (sumCsq < 1e-15)
            {
                continue;
            }

            // Compute contrast estimate per subject
            double psiSum = 0;
            // Every subject in rows 0 to sValid−1 is used with no missing-value check, and ψ̄ is
            // the plain average of their weighted sums.
            for (int i = 0; i < sValid; i++)
            {
                double psi = 0;
                for (int j = 0; j < a; j++)
                {
                    psi += coefs[j] * D[i, j];
                }

                psiSum += psi;
            }

            double meanPsi = psiSum / sValid;
            // The contrast sum of squares and the pooled-MSE standard error match the trend
            // contrasts. Here t² equals F whenever msError > 0, so the F-based p matches a
            // two-sided t test.
            double ss = sValid * meanPsi * meanPsi / sumCsq;
            double se = Sqrt(msError * sumCsq / sValid);

            double fStat = msError > 0 ? ss / msError : 0;
            double pValue = 1.0;
            try { pValue = 1.0 - new FisherSnedecor(1, dfError).CumulativeDistribution(fStat); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute planned contrast p-value"); }

            double tStat = se > 0 ? meanPsi / se : 0;
            double tCrit = 1.96;
            // Unadjusted 95% interval: the critical t at 0.975 on dfError, with 1 df used when
            // dfError is not positive and 1.96 if the call throws.
            try { tCrit = StudentT.InvCDF(0, 1, dfError > 0 ? dfError : 1, 0.975); } catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute planned contrast critical t-value"); }

            results.Add(new ContrastResult
            {
                Name = contrastName,
                Coefficients = coefs,
                Estimate = meanPsi,
                SE = se,
                TStatistic = tStat,
                DF = dfError,
                PValue = pValue,
                CILower = meanPsi - tCrit * se,
                CIUpper = meanPsi + tCrit * se,
                Significant = pValue < 0.05
            });
        }

        return results;
    }
}
