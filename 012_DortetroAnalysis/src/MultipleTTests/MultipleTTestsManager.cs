/*
 * Runs one two-group comparison per numeric data column, then adjusts the resulting p-values for
 * multiple testing and summarises them. Perform splits rows into the two groups found in
 * GroupColumn. For each column that has at least two non-NaN values per group, it computes a
 * Mann–Whitney, paired, Welch or pooled Student statistic, plus optional effect sizes, confidence
 * interval, permutation p-value and post-hoc power. The collected RowTestResult list is then
 * adjusted in place, either by inline loops or by private helpers that sort a copy of the
 * references and write onto the shared row objects. Significance, Storey q-values, fold-change
 * classes, sorting, summary counts, warnings and optional R and Python scripts are then derived in
 * that order.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.MultipleTTests;

public class MultipleTTestsManager
{
    /// <summary>
    /// Static, so every instance shares one logger; it is used only when the power calculation
    /// throws.
    /// </summary>
    private static readonly ILogger<MultipleTTestsManager> _logger = LogHost.For<MultipleTTestsManager>();

    public MultipleTTestsManager()
    {
    }

    /// <summary>
    /// Validates the input, computes one RowTestResult per usable column, then applies correction,
    /// classification and sorting. Later steps read AdjustedP and Significant, so they depend on
    /// the correction switch having run first.
    /// </summary>
    public MultipleTTestsResult Perform(MultipleTTestsParameter parameter)
    {
        MultipleTTestsResult result = new MultipleTTestsResult();
        if (parameter.DataColumns == null || parameter.DataColumns.Count < 2)
            throw new AnalysisValidationException("Multiple t-Tests requires at least 2 numerical columns.");
        if (parameter.GroupColumn == null || parameter.GroupColumn.Count == 0)
            throw new AnalysisValidationException("Multiple t-Tests requires a Group column.");
        // Distinct non-empty labels in order of first appearance; the first label found becomes
        // group 1, so Diff and Log2FC are always group 1 relative to group 2.
        List<string> groups = parameter.GroupColumn.Where((string g) => !string.IsNullOrEmpty(g)).Distinct().ToList();
        if (groups.Count != 2)
            throw new AnalysisValidationException($"Multiple t-Tests requires exactly 2 groups, found {groups.Count}.");
        string group1 = groups[0];
        string group2 = groups[1];
        result.Group1Name = group1;
        result.Group2Name = group2;
        List<int> group1Indices = new List<int>();
        List<int> group2Indices = new List<int>();
        // Rows whose label is null or empty match neither group and are left out of both index
        // lists.
        for (int rowIdx = 0; rowIdx < parameter.GroupColumn.Count; rowIdx++)
        {
            if (parameter.GroupColumn[rowIdx] == group1)
                group1Indices.Add(rowIdx);
            else if (parameter.GroupColumn[rowIdx] == group2)
                group2Indices.Add(rowIdx);
        }

        List<RowTestResult> rowResults = new List<RowTestResult>();
        // A fixed seed shared across all columns makes permutation p-values repeatable for the
        // same input. A column's shuffles also depend on how many random draws earlier columns
        // used.
        Random random = new(42);
        for (int col = 0; col < parameter.DataColumns.Count; col++)
        {
            // A data column may be shorter than GroupColumn; the filters below drop indices past
            // its end as well as NaN cells.
            double[] allData = parameter.DataColumns[col].ToArray();
            // Falls back to a one-based label, so column 0 becomes "Row 1" when no name is
            // supplied.
            string rowLabel = parameter.DataColumnNames != null && col < parameter.DataColumnNames.Count
                ? parameter.DataColumnNames[col]
                : $"Row {col + 1}";
            double[] values1 = group1Indices.Where((int i) => i < allData.Length && !double.IsNaN(allData[i])).Select((int i) => allData[i]).ToArray();
            double[] values2 = group2Indices.Where((int i) => i < allData.Length && !double.IsNaN(allData[i])).Select((int i) => allData[i]).ToArray();
            // Columns with fewer than two usable values in either group are skipped entirely; they
            // get no result row and do not count toward testCount in the corrections.
            if (values1.Length < 2 || values2.Length < 2) continue;
            double mean1 = values1.Average(), mean2 = values2.Average();
            double sd1 = StdDev(values1), sd2 = StdDev(values2);
            int n1 = values1.Length, n2 = values2.Length;
            double diff = mean1 - mean2;
            double tStat, dof, se, pValue;
            // The nonparametric branch takes precedence over Paired and UseWelch. Later blocks
            // still check Paired on their own.
            if (parameter.UseNonParametric)
            {
                double[] pooled = values1.Concat(values2).ToArray();
                int total = pooled.Length;
                // Pairs each pooled value with its position so that ranks can be written back in
                // pooled order, where positions 0..n1-1 are group 1.
                var ordered = pooled.Select((double v, int i) => (v, i)).OrderBy(x => x.v).ToArray();
                double[] ranks = new double[total];
                for (int start = 0; start < total;)
                {
                    int end = start;
                    while (end < total - 1 && ordered[end + 1].v == ordered[start].v) end++;
                    // Tied runs get the average of their one-based ranks: for sorted values 3, 5,
                    // 5, 7 the two 5s occupy positions 1 and 2 and both get rank 2.5.
                    double avgRank = (start + end) / 2.0 + 1.0;
                    for (int pos = start; pos <= end; pos++)
                        ranks[ordered[pos].i] = avgRank;
                    start = end + 1;
                }
                double rankSum1 = 0.0;
                for (int idx = 0; idx < n1; idx++) rankSum1 += ranks[idx];
                // Mann–Whitney U for group 1 is its rank sum minus n1(n1+1)/2; U2 follows because
                // U1 + U2 = n1·n2.
                double u1 = rankSum1 - n1 * (n1 + 1.0) / 2.0;
                double u2 = (double)n1 * n2 - u1;
                double uMin = Math.Min(u1, u2);
                double uMean = n1 * n2 / 2.0;
                double uSd = Math.Sqrt((double)n1 * n2 * (n1 + n2 + 1) / 12.0);
                // Uses the smaller U, so the normal z score is never positive; the two-sided
                // p-value does not depend on its sign.
                tStat = uSd > 0.0 ? (uMin - uMean) / uSd : 0.0;
                // This df is not used by the normal p-value. It only makes the power block run.
                dof = n1 + n2 - 2;
                // se holds the SD of U rather than a mean-difference SE, which is why the
                // confidence interval block below excludes this branch.
                se = uSd;
                pValue = PValueHelpers.TwoSidedNormal(tStat);
            }
            else if (parameter.Paired)
            {
                // Pairs are formed by position among the non-NaN values of each group; when the
                // counts differ, the extra values of the larger group are dropped.
                int nPairs = Math.Min(n1, n2);
                double[] diffs = new double[nPairs];
                for (int idx = 0; idx < nPairs; idx++) diffs[idx] = values1[idx] - values2[idx];
                double meanDiff = diffs.Average();
                se = StdDev(diffs) / Math.Sqrt(nPairs);
                tStat = se > 0 ? meanDiff / se : 0;
                dof = nPairs - 1;
                pValue = PValueHelpers.TwoSidedStudentT(tStat, dof);
            }
            else if (parameter.UseWelch)
            {
                // Welch standard error, sqrt(sd1²/n1 + sd2²/n2), with no equal-variance
                // assumption.
                se = Math.Sqrt(sd1 * sd1 / n1 + sd2 * sd2 / n2);
                tStat = se > 0 ? diff / se : 0;
                double var1 = sd1 * sd1 / n1, var2 = sd2 * sd2 / n2;
                // Welch–Satterthwaite degrees of freedom, usually non-integer; with equal SDs and
                // n1 = n2 = n it reduces to 2(n−1).
                dof = (var1 + var2) * (var1 + var2) / (var1 * var1 / (n1 - 1) + var2 * var2 / (n2 - 1));
                pValue = PValueHelpers.TwoSidedStudentT(tStat, dof);
            }
            else
            {
                // Pooled-variance standard error: the variances are weighted by n−1, divided by
                // n1+n2−2, and scaled by 1/n1 + 1/n2.
                se = Math.Sqrt(((n1 - 1) * sd1 * sd1 + (n2 - 1) * sd2 * sd2) / (n1 + n2 - 2) * (1.0 / n1 + 1.0 / n2));
                tStat = se > 0 ? diff / se : 0;
                dof = n1 + n2 - 2;
                pValue = PValueHelpers.TwoSidedStudentT(tStat, dof);
            }

            // The ratio is taken only when both means are positive. Otherwise the sign of diff
            // gives ±infinity, or 0 when the means are equal. Infinite values are later classified
            // as NS even when significant.
            double log2FC = mean1 > 0 && mean2 > 0 ? Math.Log2(mean1 / mean2) : diff > 0 ? double.PositiveInfinity : diff < 0 ? double.NegativeInfinity : 0.0;
            double cohensD = double.NaN, hedgesG = double.NaN;
            if (parameter.ComputeEffectSize)
            {
                if (parameter.Paired)
                {
                    int nPairs = Math.Min(n1, n2);
                    double[] pairDiffs = new double[nPairs];
                    for (int idx = 0; idx < nPairs; idx++) pairDiffs[idx] = values1[idx] - values2[idx];
                    double sdDiff = StdDev(pairDiffs);
                    // Paired Cohen's d is the mean of the pair differences divided by their SD, so
                    // it mirrors the paired t statistic without the √n factor.
                    cohensD = sdDiff > 0 ? pairDiffs.Average() / sdDiff : 0;
                }
                else
                {
                    // Pooled SD uses the same weighting as the Student SE above, and it is used
                    // for d even when the Welch or rank test was chosen.
                    double pooledSd = Math.Sqrt(((n1 - 1) * sd1 * sd1 + (n2 - 1) * sd2 * sd2) / (n1 + n2 - 2));
                    cohensD = pooledSd > 0 ? diff / pooledSd : 0;
                }

                double effectDf = parameter.Paired ? Math.Min(n1, n2) - 1 : n1 + n2 - 2;
                // Hedges' small-sample correction 1 − 3/(4·df − 1); with df = 14 the factor is 1 −
                // 3/55 ≈ 0.945.
                hedgesG = cohensD * (1.0 - 3.0 / (4.0 * effectDf - 1.0));
            }

            double ciLower = double.NaN, ciUpper = double.NaN;
            // Converts a percentage level to an upper-tail quantile: ConfidenceLevel 95 gives 1 −
            // 5/200 = 0.975.
            double quantile = 1.0 - (100.0 - parameter.ConfidenceLevel) / 200.0;
            // The interval uses the dof and se of whichever parametric test ran, so a Welch row
            // gets a Welch interval with fractional df.
            if (dof > 0 && se > 0 && !parameter.UseNonParametric)
            {
                double tCrit = MathNet.Numerics.Distributions.StudentT.InvCDF(0.0, 1.0, dof, quantile);
                ciLower = diff - tCrit * se;
                ciUpper = diff + tCrit * se;
            }

            double permutationP = double.NaN;
            // Permutation is skipped for paired rows, since reshuffling across groups would break
            // the pairs.
            if (parameter.PerformPermutationTest && !parameter.Paired)
            {
                // The requested count is held between 1000 and 50000, so a request of 200 still
                // runs 1000 shuffles.
                int permutations = Math.Clamp(parameter.PermutationN, 1000, 50000);
                double[] shuffled = values1.Concat(values2).ToArray();
                int permTotal = shuffled.Length;
                int extremeCount = 0;
                double obsSe = Math.Sqrt(sd1 * sd1 / n1 + sd2 * sd2 / n2);
                // The observed and permuted statistics are both Welch |t|, whatever test produced
                // pValue.
                double observed = obsSe > 0 ? Math.Abs(diff / obsSe) : 0;
                for (int iter = 0; iter < permutations; iter++)
                {
                    // Fisher–Yates shuffle in place; the first n1 shuffled values then form group
                    // 1 and the rest form group 2.
                    for (int swapIdx = permTotal - 1; swapIdx > 0; swapIdx--)
                    {
                        int pickIdx = random.Next(swapIdx + 1);
                        (shuffled[swapIdx], shuffled[pickIdx]) = (shuffled[pickIdx], shuffled[swapIdx]);
                    }

                    double permMean1 = 0.0, permMean2 = 0.0;
                    for (int idx = 0; idx < n1; idx++) permMean1 += shuffled[idx];
                    permMean1 /= n1;
                    for (int idx = n1; idx < permTotal; idx++) permMean2 += shuffled[idx];
                    permMean2 /= n2;
                    // Group means are computed once and passed in, so StdDevPartial does not
                    // recompute them.
                    double permSd1 = StdDevPartial(shuffled, 0, n1, permMean1), permSd2 = StdDevPartial(shuffled, n1, n2, permMean2);
                    double permSe = Math.Sqrt(permSd1 * permSd1 / n1 + permSd2 * permSd2 / n2);
                    double permT = permSe > 0 ? Math.Abs((permMean1 - permMean2) / permSe) : 0;
                    if (permT >= observed) extremeCount++;
                }

                // Adding one to both counts keeps the p-value above zero: 1000 permutations with
                // no extreme case give 1/1001 ≈ 0.001.
                permutationP = (extremeCount + 1.0) / (permutations + 1.0);
            }

            // Post-hoc power uses the degrees of freedom of the test performed above.
            double power = double.NaN;
            // Requires a computed effect size, so power runs only when ComputeEffectSize is set.
            if (parameter.PerformPowerAnalysis && !double.IsNaN(cohensD) && dof > 0)
            {
                double size1 = n1;
                double size2 = n2;
                double dfPower = dof;
                // Paired rows scale by the square root of the pair count. Other rows use the two-sample scaling.
                double dz = parameter.Paired ? Math.Sqrt(Math.Min(size1, size2)) : Math.Sqrt(size1 * size2 / (size1 + size2));
                double ncp = Math.Abs(cohensD) * dz;
                try
                {
                    var f_dist = new MathNet.Numerics.Distributions.FisherSnedecor(1, dfPower);
                    // F(1, df) is the square of t(df), so the square root of its 1−alpha quantile
                    // is the two-sided t critical value at alpha.
                    double fCrit = f_dist.InverseCumulativeDistribution(1 - parameter.Alpha);
                    double tc = Math.Sqrt(fCrit);
                    // Power adds both rejection tails of a central t shifted by the noncentrality
                    // |d|·dz. For unpaired d = 1 and n1 = n2 = 8 the shift is 2. The sum
                    // is clamped to [0, 1].
                    power = (1 - MathNet.Numerics.Distributions.StudentT.CDF(0, 1, dfPower, tc - ncp))
                         + MathNet.Numerics.Distributions.StudentT.CDF(0, 1, dfPower, -tc - ncp);
                    power = Math.Max(0.0, Math.Min(1.0, power));
                }
                catch (Exception ex)
                {
                    // On failure the row keeps power as NaN; it is then left out of MedianPower
                    // and the low-power warning.
                    _logger.LogError(ex, "MultipleTTestsResult error");
                }
            }

            // NegLog10P is set to 16 when the p-value is zero or below, so the logarithm never
            // reaches infinity.
            rowResults.Add(new RowTestResult
            {
                RowLabel = rowLabel,
                RowIndex = col,
                Mean1 = mean1, Mean2 = mean2, Diff = diff,
                Log2FC = log2FC,
                SD1 = sd1, SD2 = sd2,
                N1 = n1, N2 = n2,
                T = tStat, Df = dof, SE = se,
                PValue = pValue,
                NegLog10P = pValue > 0 ? -Math.Log10(pValue) : 16.0,
                CohensD = cohensD, HedgesG = hedgesG,
                CILower = ciLower, CIUpper = ciUpper,
                PermutationP = permutationP,
                PostHocPower = power
            });
        }

        // Only rows that passed the size check are counted here, so the family size for every
        // correction is the number of computed rows.
        int testCount = rowResults.Count;
        // Stores the enum member name as the reported method label.
        result.CorrectionMethod = parameter.Correction.ToString();
        switch (parameter.Correction)
        {
            case CorrectionMethod.BenjaminiHochberg:
                ApplyBH(rowResults, testCount);
                break;
            case CorrectionMethod.Bonferroni:
                // Bonferroni multiplies each p by the family size and caps at 1: p = 0.02 with 10
                // tests gives 0.2.
                foreach (RowTestResult row in rowResults) row.AdjustedP = Math.Min(row.PValue * testCount, 1.0);
                break;
            case CorrectionMethod.Holm:
                ApplyHolm(rowResults, testCount);
                break;
            case CorrectionMethod.HolmSidak:
                ApplyHolmSidak(rowResults, testCount);
                break;
            case CorrectionMethod.BenjaminiYekutieli:
                ApplyBY(rowResults, testCount);
                break;
            case CorrectionMethod.BenjaminiKriegerYekutieli:
                ApplyBKY(rowResults, testCount, parameter.FDR_Q);
                break;
            case CorrectionMethod.Sidak:
                // Šidák: with p = 0.01 and three tests, 1 − 0.99³ ≈ 0.0297.
                foreach (RowTestResult row in rowResults) row.AdjustedP = Math.Min(1.0 - Math.Pow(1.0 - row.PValue, testCount), 1.0);
                break;
            case CorrectionMethod.None:
                foreach (RowTestResult row in rowResults) row.AdjustedP = row.PValue;
                break;
        }

        // The FDR-type corrections are judged against FDR_Q and all others against Alpha. The
        // comparison is strict, so an adjusted p exactly at the threshold is not significant.
        double threshold = parameter.Correction == CorrectionMethod.BenjaminiHochberg
            || parameter.Correction == CorrectionMethod.BenjaminiYekutieli
            || parameter.Correction == CorrectionMethod.BenjaminiKriegerYekutieli
            ? parameter.FDR_Q
            : parameter.Alpha;
        foreach (RowTestResult row in rowResults) row.Significant = row.AdjustedP < threshold;

        // Storey q-values need enough p-values for the π0 estimate and are skipped for fewer than
        // ten rows.
        if (parameter.ComputeStoreyQ && testCount >= 10)
        {
            double pi0 = EstimatePi0(rowResults);
            result.Pi0Estimate = pi0;
            ApplyStoreyQ(rowResults, testCount, pi0);
        }

        double foldChangeThreshold = parameter.FoldChangeThreshold;
        foreach (RowTestResult row in rowResults)
        {
            // Only significant rows with a finite Log2FC get a direction; FoldChangeThreshold is
            // compared in log2 units on both sides of zero.
            if (row.Significant && !double.IsInfinity(row.Log2FC))
            {
                if (row.Log2FC > foldChangeThreshold) row.Classification = "Up";
                else if (row.Log2FC < -foldChangeThreshold) row.Classification = "Down";
                else row.Classification = "Sig (small FC)";
            }
            else
            {
                row.Classification = "NS";
            }
        }

        if (!string.IsNullOrEmpty(parameter.SortBy) && parameter.SortBy != "Original Order")
        {
            // SortBy takes precedence over the two boolean flags. Any unrecognised text falls back
            // to p-value order, and the fold-change sort puts infinite values first.
            result.RowResults = parameter.SortBy switch
            {
                "P-Value" => rowResults.OrderBy(r => r.PValue).ToList(),
                "Effect Size" => rowResults.OrderByDescending(r => Math.Abs(r.CohensD)).ToList(),
                "Fold Change" => rowResults.OrderByDescending(r => Math.Abs(r.Log2FC)).ToList(),
                _ => rowResults.OrderBy(r => r.PValue).ToList()
            };
        }
        else if (parameter.SortByAdjustedP) result.RowResults = rowResults.OrderBy(r => r.AdjustedP).ToList();
        else if (parameter.SortByPValue) result.RowResults = rowResults.OrderBy(r => r.PValue).ToList();
        else result.RowResults = rowResults;
        result.TotalRows = testCount;
        // Counts raw p-values below Alpha, in contrast to SignificantCorrected, which uses the
        // corrected flag.
        result.SignificantRows = rowResults.Count(r => r.PValue < parameter.Alpha);
        result.SignificantCorrected = rowResults.Count(r => r.Significant);
        result.UpRegulated = rowResults.Count(r => r.Classification == "Up");
        result.DownRegulated = rowResults.Count(r => r.Classification == "Down");
        // Median needs ascending input, so both arrays are sorted before the call.
        double[] effectSizes = rowResults.Where(r => !double.IsNaN(r.CohensD)).Select(r => Math.Abs(r.CohensD)).OrderBy(x => x).ToArray();
        if (effectSizes.Length > 0) result.MedianEffectSize = Median(effectSizes);
        double[] powers = rowResults.Where(r => !double.IsNaN(r.PostHocPower)).Select(r => r.PostHocPower).OrderBy(x => x).ToArray();
        if (powers.Length > 0) result.MedianPower = Median(powers);
        result.ValidationWarnings = ComputeWarnings(rowResults, parameter, testCount);
        if (parameter.ShowReproductionCode)
        {
            var (rScript, pythonScript) = GenerateCode(parameter, result);
            result.RCode = rScript;
            result.PythonCode = pythonScript;
        }

        return result;
    }

    /// <summary>
    /// Benjamini–Hochberg step-up: it walks from the largest p down, keeping a running minimum
    /// capped at 1. For p = 0.01, 0.03, 0.04 with n = 3 the results are 0.03, 0.04 (min of 0.045
    /// and 0.04) and 0.04.
    /// </summary>
    private static void ApplyBH(List<RowTestResult> results, int n)
    {
        // Sorting copies only references, so writing AdjustedP on sorted entries updates the rows
        // in the caller's list; a stable sort keeps tied p-values in input order.
        var sorted = results.OrderBy(r => r.PValue).ToArray();
        double prev = 1.0;
        for (int i = n - 1; i >= 0; i--)
        {
            double val = sorted[i].PValue * n / (i + 1.0);
            val = Math.Min(val, prev);
            val = Math.Min(val, 1.0);
            sorted[i].AdjustedP = val;
            prev = val;
        }
    }

    /// <summary>
    /// Holm step-down: multiplies the i-th smallest p by n − i and keeps a running maximum. For p =
    /// 0.01, 0.03, 0.04 it gives 0.03, 0.06 and 0.06, where 0.04 is raised to 0.06.
    /// </summary>
    private static void ApplyHolm(List<RowTestResult> results, int n)
    {
        var sorted = results.OrderBy(r => r.PValue).ToArray();
        double prev = 0.0;
        for (int i = 0; i < n; i++)
        {
            double val = sorted[i].PValue * (n - i);
            val = Math.Max(val, prev);
            val = Math.Min(val, 1.0);
            sorted[i].AdjustedP = val;
            prev = val;
        }
    }

    /// <summary>
    /// Benjamini–Yekutieli is BH scaled by the harmonic sum 1 + 1/2 + … + 1/n; for n = 3 that
    /// factor is about 1.833.
    /// </summary>
    private static void ApplyBY(List<RowTestResult> results, int n)
    {
        double cM = 0.0;
        for (int i = 1; i <= n; i++) cM += 1.0 / i;
        var sorted = results.OrderBy(r => r.PValue).ToArray();
        double prev = 1.0;
        for (int i = n - 1; i >= 0; i--)
        {
            double val = sorted[i].PValue * n * cM / (i + 1.0);
            val = Math.Min(val, prev);
            val = Math.Min(val, 1.0);
            sorted[i].AdjustedP = val;
            prev = val;
        }
    }

    /// <summary>
    /// Holm–Šidák step-down correction, expressed as adjusted p-values:
    ///   p_adj(i) = max over j ≤ i of [ 1 − (1 − p(j))^(n − j + 1) ]
    /// which is monotone non-decreasing and bounded in [0, 1].
    /// </summary>
    private static void ApplyHolmSidak(List<RowTestResult> results, int n)
    {
        // For the smallest of three p-values, p = 0.01, the exponent is 3, giving 1 − 0.99³ ≈
        // 0.0297 before monotonicity is applied.
        var sorted = results.OrderBy(r => r.PValue).ToArray();
        double prev = 0.0; // monotonically non-decreasing adjusted p across ascending rank
        for (int i = 0; i < n; i++)
        {
            int remaining = n - i;          // k = n, n-1, …, 1
            double p = sorted[i].PValue;
            double sidak = 1.0 - Math.Pow(1.0 - p, remaining);
            // Fall back to the Bonferroni analogue if the Šidák value is not finite.
            if (double.IsNaN(sidak) || double.IsInfinity(sidak))
                sidak = Math.Min(p * remaining, 1.0);
            sidak = Math.Max(sidak, prev);    // enforce step-down monotonicity
            sidak = Math.Min(sidak, 1.0);
            sorted[i].AdjustedP = sidak;
            prev = sidak;
        }
    }

    /// <summary>
    /// Two-stage Benjamini–Krieger–Yekutieli (BKY) adjusted p-values.
    ///
    /// Stage 1: count the BH rejections r at level q / (1 + q).
    /// Stage 2: scale the BH-adjusted p-values by (1 + q) · max(1, n − r) / n.
    /// </summary>
    private static void ApplyBKY(List<RowTestResult> results, int n, double q)
    {
        // Guard: if q is not a finite positive value fall back to 0.05.
        if (double.IsNaN(q) || double.IsInfinity(q) || q <= 0) q = 0.05;

        // Stage 1: number of BH rejections at level q/(1+q).
        double qStar = q / (1.0 + q);
        // Stage 1 takes the largest rank whose p falls under its threshold. Earlier ranks above
        // their thresholds do not stop the count.
        var sorted = results.OrderBy(r => r.PValue).ToArray();
        int bhRejections = 0;
        for (int i = 0; i < n; i++)
        {
            double bhThreshold = (i + 1.0) * qStar / n;
            if (sorted[i].PValue <= bhThreshold)
                bhRejections = i + 1;
        }

        // With n = 10, four stage-one rejections and q = 0.05 the factor is 6/10 · 1.05 = 0.63.
        // Max(1, …) keeps the factor above zero when every test is rejected.
        double qScaled = (double)Math.Max(1, n - bhRejections) / n * (1.0 + q);

        // Stage 2: BH step-up with the scaled factor.
        double prev = 1.0;
        for (int i = n - 1; i >= 0; i--)
        {
            double val = sorted[i].PValue * n / (i + 1.0) * qScaled;
            val = Math.Min(val, prev);
            val = Math.Min(val, 1.0);
            sorted[i].AdjustedP = val;
            prev = val;
        }
    }

    /// <summary>
    /// Sample SD with an n−1 divisor; the callers in Perform pass at least two values, so the
    /// divisor is positive.
    /// </summary>
    private static double StdDev(double[] data)
    {
        double mean = data.Average();
        return Math.Sqrt(data.Sum(v => (v - mean) * (v - mean)) / (data.Length - 1));
    }

    /// <summary>
    /// SD of a slice of data around a precomputed mean; it returns 0 for a slice of one value
    /// instead of dividing by zero.
    /// </summary>
    private static double StdDevPartial(double[] data, int startIdx, int count, double mean)
    {
        double sumSq = 0;
        for (int i = startIdx; i < startIdx + count; i++)
            sumSq += (data[i] - mean) * (data[i] - mean);
        return count > 1 ? Math.Sqrt(sumSq / (count - 1)) : 0.0;
    }

    /// <summary>
    /// Expects sorted input: for 1, 2, 4, 9 it averages the middle pair to give 3.
    /// </summary>
    private static double Median(double[] sorted)
    {
        int n = sorted.Length;
        if (n == 0) return double.NaN;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    /// <summary>
    /// Storey's π0 estimate with fixed lambda 0.5: the share of p-values above 0.5, divided by 0.5.
    /// With 20 tests and 6 above, π0 = 0.6. The result is clamped to [0, 1].
    /// </summary>
    private static double EstimatePi0(List<RowTestResult> results)
    {
        int m = results.Count;
        if (m == 0) return 1.0;
        const double lambda = 0.5;
        int above = results.Count(r => r.PValue > lambda);
        double pi0 = above / (m * (1.0 - lambda));
        return Math.Max(0.0, Math.Min(pi0, 1.0));
    }

    /// <summary>
    /// Same step-up pass as BH but scaled by π0, and written to StoreyQ rather than AdjustedP.
    /// </summary>
    private static void ApplyStoreyQ(List<RowTestResult> results, int m, double pi0)
    {
        var sorted = results.OrderBy(r => r.PValue).ToArray();
        double prev = 1.0;
        for (int i = m - 1; i >= 0; i--)
        {
            double val = pi0 * sorted[i].PValue * m / (i + 1.0);
            val = Math.Min(val, prev);
            val = Math.Min(val, 1.0);
            sorted[i].StoreyQ = val;
            prev = val;
        }
    }

    /// <summary>
    /// Builds human-readable notes from the finished rows; it must run after correction and
    /// classification because it reads Significant.
    /// </summary>
    private static List<string> ComputeWarnings(List<RowTestResult> results, MultipleTTestsParameter parameter, int nTests)
    {
        List<string> list = new List<string>();
        if (nTests < 10)
            list.Add("⚠ Fewer than 10 tests — FDR correction may be unreliable.");
        // Counts rows where either group has fewer than five values.
        int num = results.Count(delegate (RowTestResult r)
        {
            if (r.N1 >= 5)
                return r.N2 < 5;
            return true;
        });
        if (num > 0)
            list.Add($"⚠ {num} test(s) have N < 5 in at least one group — p-values may be unreliable.");
        int num2 = results.Count(r => !double.IsNaN(r.PostHocPower) && r.PostHocPower < 0.5);
        // Integer division sets the bar: with 5 tests, at least 3 low-power rows are needed.
        if (num2 > nTests / 2 && num2 > 0)
            list.Add($"⚠ {num2} of {nTests} tests have power < 50% — the study may be underpowered.");
        if (parameter.Paired)
        {
            int num3 = results.Count(r => r.N1 != r.N2);
            if (num3 > 0)
                list.Add($"⚠ Paired test selected but {num3} row(s) have unequal group sizes — pairs were truncated.");
        }
        if (parameter.Correction == CorrectionMethod.None && nTests > 1)
            list.Add("⚠ No multiple-testing correction applied — inflated family-wise error rate.");
        // Fraction of rows flagged significant, reported only when there are at least 20 tests.
        double num4 = ((nTests > 0) ? ((double)results.Count((RowTestResult r) => r.Significant) / nTests) : 0.0);
        if (num4 > 0.5 && nTests >= 20)
            list.Add($"⚠ {num4 * 100.0:F0}% of tests are significant — verify data quality and assumptions.");
        return list;
    }

    /// <summary>
    /// Returns template scripts in R and Python for long-format data. The test line depends only on
    /// Paired and UseWelch, and the Alpha value is the only number taken from the input.
    /// </summary>
    private static (string r, string python) GenerateCode(MultipleTTestsParameter parameter, MultipleTTestsResult result)
    {
        System.Text.StringBuilder rCode = new System.Text.StringBuilder();
        rCode.AppendLine("# R — Multiple t-Tests (one per row)");
        rCode.AppendLine("library(tidyverse)");
        rCode.AppendLine();
        rCode.AppendLine("# df should be in long format: Variable, Group, Value");
        rCode.AppendLine("# df <- read.csv('data.csv')");
        rCode.AppendLine();
        if (parameter.Paired)
            rCode.AppendLine("test_fn <- function(d) t.test(Value ~ Group, data = d, paired = TRUE)");
        else if (parameter.UseWelch)
            rCode.AppendLine("test_fn <- function(d) t.test(Value ~ Group, data = d, var.equal = FALSE)");
        else
            rCode.AppendLine("test_fn <- function(d) t.test(Value ~ Group, data = d, var.equal = TRUE)");
        rCode.AppendLine();
        rCode.AppendLine("results <- df %>%");
        rCode.AppendLine("  group_by(Variable) %>%");
        rCode.AppendLine("  nest() %>%");
        rCode.AppendLine("  mutate(test = map(data, test_fn),");
        rCode.AppendLine("         tidy = map(test, broom::tidy)) %>%");
        rCode.AppendLine("  unnest(tidy) %>%");
        rCode.AppendLine("  ungroup() %>%");
        // Only BH, Bonferroni, Holm and BY map to p.adjust names; any other correction is written
        // as "none".
        string rMethod = ((parameter.Correction == CorrectionMethod.BenjaminiHochberg) ? "BH" : ((parameter.Correction == CorrectionMethod.Bonferroni) ? "bonferroni" : ((parameter.Correction == CorrectionMethod.Holm) ? "holm" : ((parameter.Correction == CorrectionMethod.BenjaminiYekutieli) ? "BY" : "none"))));
        // Invariant formatting keeps the script text independent of the current culture.
        rCode.AppendLine(System.FormattableString.Invariant($"  mutate(p.adj = p.adjust(p.value, method = \"{rMethod}\"))"));
        string rText = rCode.ToString();
        // The same builder is reused for the Python script after the R text has been captured.
        rCode.Clear();
        rCode.AppendLine("# Python — Multiple t-Tests (one per row)");
        rCode.AppendLine("import pandas as pd");
        rCode.AppendLine("from scipy import stats");
        rCode.AppendLine("from statsmodels.stats.multitest import multipletests");
        rCode.AppendLine();
        rCode.AppendLine("# df should be in long format: Variable, Group, Value");
        rCode.AppendLine("# df = pd.read_csv('data.csv')");
        rCode.AppendLine();
        rCode.AppendLine("results = []");
        rCode.AppendLine("for var, grp in df.groupby('Variable'):");
        rCode.AppendLine("    g1 = grp.loc[grp['Group'] == grp['Group'].unique()[0], 'Value']");
        rCode.AppendLine("    g2 = grp.loc[grp['Group'] == grp['Group'].unique()[1], 'Value']");
        if (parameter.Paired)
            rCode.AppendLine("    t_stat, p_val = stats.ttest_rel(g1, g2)");
        else if (parameter.UseWelch)
            rCode.AppendLine("    t_stat, p_val = stats.ttest_ind(g1, g2, equal_var=False)");
        else
            rCode.AppendLine("    t_stat, p_val = stats.ttest_ind(g1, g2, equal_var=True)");
        rCode.AppendLine("    results.append({'Variable': var, 't': t_stat, 'p': p_val})");
        rCode.AppendLine();
        rCode.AppendLine("res = pd.DataFrame(results)");
        // Maps Šidák as well. Corrections without a listed name, including None, are written as
        // fdr_bh.
        string pyMethod = ((parameter.Correction == CorrectionMethod.BenjaminiHochberg) ? "fdr_bh" : ((parameter.Correction == CorrectionMethod.Bonferroni) ? "bonferroni" : ((parameter.Correction == CorrectionMethod.Holm) ? "holm" : ((parameter.Correction == CorrectionMethod.BenjaminiYekutieli) ? "fdr_by" : ((parameter.Correction == CorrectionMethod.Sidak) ? "sidak" : "fdr_bh")))));
        // Invariant formatting prints Alpha with a dot decimal separator, as Python expects.
        rCode.AppendLine(System.FormattableString.Invariant($"reject, p_adj, _, _ = multipletests(res['p'], alpha={parameter.Alpha}, method='{pyMethod}')"));
        rCode.AppendLine("res['p_adj'] = p_adj");
        string pyText = rCode.ToString();
        return (rText, pyText);
    }
}
