/*
 * Finds univariate outliers in each data column with one chosen method (Grubbs, Dixon Q,
 * generalized ESD, Hampel, IQR or ROUT), adds optional diagnostics, robust statistics, report text
 * and cleaned data to each column result, and then runs optional multivariate checks on a separate
 * matrix. PerformGrubbsTest works in two passes. The first pass fills result.ColumnResults in
 * DataColumnNames order. The second pass reads those results back by the same index, so every
 * later step depends on the OutlierCount and OutlierIndices the chosen method set. Each optional
 * step has its own try/catch that logs a warning, so one failing step does not stop the rest. The
 * method runners only read their inputs and return new results, so comparison, consensus and
 * masking can call them again.
 */
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.MultivariateOutliers;
using Dortetro.Analysis.Regression;
using Dortetro.Analysis.NormalDistributionTests;

namespace Dortetro.Analysis.GrubbsOutlierTest;

/// <summary>
/// The logger is the only field, so one instance can serve repeated calls; each call builds fresh
/// result objects.
/// </summary>
public class GrubbsOutlierTestManager
{
    /// <summary>
    /// Never null after construction, because the constructor substitutes a no-op logger.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<GrubbsOutlierTestManager> _logger;

    /// <summary>
    /// The logger is optional; with null, every log call below goes to NullLogger and does nothing,
    /// so no null checks are needed.
    /// </summary>
    public GrubbsOutlierTestManager(Microsoft.Extensions.Logging.ILogger<GrubbsOutlierTestManager>? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<GrubbsOutlierTestManager>.Instance;
    }

    /// <summary>
    /// DataValuesList is indexed in parallel with DataColumnNames and needs at least as many
    /// entries. Exceptions from the chosen method's runner in the first loop are not caught here;
    /// only the later enrichment steps are wrapped.
    /// </summary>
    public GrubbsOutlierTestResult PerformGrubbsTest(GrubbsOutlierTestParameter parameter)
    {
        // MethodUsed is the enum name that was asked for, even when the default branch below runs
        // Grubbs for a value the switch does not list.
        var result = new GrubbsOutlierTestResult
        {
            MethodUsed = parameter.Method.ToString()
        };
        double alpha = parameter.Alpha;

        // Per‑column univariate tests
        for (int ci = 0; ci < parameter.DataColumnNames.Count; ci++)
        {
            double[] data = parameter.DataValuesList[ci];
            string colName = parameter.DataColumnNames[ci];

            GrubbsColumnResult colRes;
            // Any Method value not matched here, Grubbs included, falls to the default branch and
            // runs the iterative Grubbs test.
            switch (parameter.Method)
            {
                case OutlierMethod.DixonQ:
                    colRes = RunDixonQOnColumn(data, colName, alpha);
                    break;
                case OutlierMethod.GeneralizedESD:
                    colRes = RunGeneralizedESDOnColumn(data, colName, alpha, parameter.MaxOutliersESD);
                    break;
                case OutlierMethod.Hampel:
                    colRes = RunHampelOnColumn(data, colName, parameter.HampelK);
                    break;
                case OutlierMethod.IQR:
                    colRes = RunIQROnColumn(data, colName, parameter.IQRMultiplier);
                    break;
                case OutlierMethod.ROUT:
                    colRes = RunROUTOnColumn(data, colName, parameter.ROUTQ);
                    break;
                default:
                    colRes = RunGrubbsOnColumn(data, colName, alpha);
                    break;
            }
            // Results are appended in column order, so ColumnResults[ci] in the second loop is
            // this column's result.
            result.ColumnResults.Add(colRes);

            // Method comparison: run all methods on this column
            if (parameter.RunAllMethods)
            {
                // Each runner recomputes from scratch, so the chosen method runs twice. Only the
                // counts are kept, under display labels, and not which rows each method flagged.
                var mc = new Dictionary<string, int>();
                mc["Grubbs"] = RunGrubbsOnColumn(data, colName, alpha).OutlierCount;
                mc["ROUT"] = RunROUTOnColumn(data, colName, parameter.ROUTQ).OutlierCount;
                mc["Dixon Q"] = RunDixonQOnColumn(data, colName, alpha).OutlierCount;
                mc["Gen. ESD"] = RunGeneralizedESDOnColumn(data, colName, alpha, parameter.MaxOutliersESD).OutlierCount;
                mc["Hampel"] = RunHampelOnColumn(data, colName, parameter.HampelK).OutlierCount;
                mc["IQR"] = RunIQROnColumn(data, colName, parameter.IQRMultiplier).OutlierCount;
                // colRes is the same object already added to ColumnResults, so this assignment
                // also updates the stored result.
                colRes.MethodComparison = mc;
            }
        }

        // Per-column additional analyses
        for (int ci = 0; ci < parameter.DataColumnNames.Count; ci++)
        {
            double[] data = parameter.DataValuesList[ci];
            // Works on the result from the first pass at the same index, not on a fresh run.
            var colRes = result.ColumnResults[ci];

            // Tietjen-Moore test
            if (parameter.RunTietjenMoore && colRes.OutlierCount > 0)
            {
                // Tietjen-Moore tests the number of values the chosen method flagged, so it only
                // runs when that number is positive.
                try { RunTietjenMoore(data, colRes, alpha); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Modified Z-Score
            if (parameter.RunModifiedZScore)
            {
                try { RunModifiedZScore(data, colRes); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Chauvenet's criterion
            if (parameter.RunChauvenet)
            {
                try { RunChauvenet(data, colRes); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Masking diagnostics
            if (parameter.RunMaskingDiag && colRes.OutlierCount > 0)
            {
                // Whatever method was chosen, masking is always checked by rerunning Grubbs with
                // single rows removed.
                try { RunMaskingDiagnostics(data, colRes, alpha); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Bootstrap outlier test (parallelized — independent B samples)
            if (parameter.RunBootstrapOutlier)
            {
                // Does B resamples and fills the bootstrap bound fields on colRes.
                try { RunBootstrapOutlier(data, colRes, parameter.BootstrapCount); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Impact analysis
            if (parameter.ShowImpactAnalysis && colRes.OutlierCount > 0)
            {
                // Needs flagged rows to compare statistics before and after removing them.
                try { ComputeImpactAnalysis(data, colRes, alpha); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Normality comparison
            if (parameter.ShowNormalityComparison)
            {
                // Sets the Shapiro-Wilk fields. The assumption summary and the interpretation read
                // them later in this loop, so this step must stay before both.
                try { ComputeNormalityComparison(data, colRes); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Outlier proportion CI
            try { ComputeOutlierProportionCI(colRes, alpha); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }

            // Robust descriptives
            if (parameter.ShowRobustDescriptives)
            {
                try { ComputeRobustDescriptives(data, colRes); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Consensus scores
            if (parameter.ShowConsensusTable || parameter.RunAllMethods)
            {
                // Runs whenever the method comparison is requested too, and reruns all six methods
                // to score rows rather than reusing the counts stored above.
                try { ComputeConsensusScores(data, colRes, alpha, parameter); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // Assumption summary
            if (parameter.ShowAssumptionSummary)
            {
                // Reads ShapiroBefore_P, which only the normality comparison above sets, so it
                // depends on running after that step.
                try { GenerateAssumptionSummary(data, colRes, parameter); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }

            // APA text
            try { GenerateAPAText(colRes, parameter); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }

            // Clean data
            try { GenerateCleanData(data, colRes); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }

            // Reproduction / Interpretation
            if (parameter.ShowReproductionCode)
            {
                try { GenerateReproductionCode(colRes, parameter); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }
            // Runs last for each column because it reads BeforeStats, AfterStats and the Shapiro
            // values filled by the earlier steps.
            try { GenerateInterpretation(colRes, parameter); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
        }

        // Multivariate section
        if (parameter.RunMahalanobis)
        {
            // Multivariate steps use MahalanobisMatrix and MahalanobisRowIndices, not
            // DataValuesList, and write straight into the top-level result.
            try { RunMahalanobis(parameter, result, alpha); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test Mahalanobis computation error"); }
        }

        if (parameter.RunBivariateOutliers)
        {
            // Runs the bivariate check on every pair of columns of the same matrix.
            try { RunBivariate(parameter, result, alpha); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test bivariate computation error"); }
        }

        if (parameter.RunCooksDistance)
        {
            // Treats the matrix's last column as the regression response.
            try { RunCooks(parameter, result); } catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test Cook's distance computation error"); }
        }

        // Backward compat: populate top-level from first column
        if (result.ColumnResults.Count > 0)
        {
            // The top-level N, Iterations and outlier lists mirror the first column. With no
            // columns they keep the result type's defaults.
            var first = result.ColumnResults[0];
            result.N = first.N;
            result.Iterations = first.Iterations;
            result.OutlierIndices = first.OutlierIndices;
            result.OutlierValues = first.OutlierValues;
        }

        return result;
    }

    /// <summary>
    /// Tests only the single most extreme end of the sorted data. When the check at the top fails,
    /// the result keeps its defaults apart from TestDetails.
    /// </summary>
    private GrubbsColumnResult RunDixonQOnColumn(double[] data, string colName, double alpha)
    {
        var colRes = new GrubbsColumnResult { ColumnName = colName, MethodName = "Dixon's Q" };
        // Sorts a copy, so data keeps its original order and positions can be looked up in it
        // later.
        var sorted = data.OrderBy(v => v).ToArray();
        int n = sorted.Length;
        colRes.N = n;

        // The critical tables below only cover sizes 3 to 30.
        if (n < 3 || n > 30)
        {
            colRes.TestDetails = n < 3 ? "N too small (need ≥ 3)" : "N too large for Dixon (use n ≤ 30)";
            return colRes;
        }

        double range = sorted[^1] - sorted[0];
        // All values equal: no ratio can be formed, so the result comes back with no outlier and
        // no details.
        if (range < 1e-15) return colRes;

        double q10, q11, crit;
        string variant;

        // Each size band uses a different gap/range ratio; the larger bands leave out the opposite
        // extreme, or the nearest neighbour, so a second outlier does not hide the first. Example
        // n=5 with 1,2,3,4,10: range 9, q10=1/9≈0.111, q11=6/9≈0.667, crit=0.710, so no outlier.
        if (n <= 7)
        {
            // Q₁₀: gap / range
            double[] critValues7 = [0.970, 0.829, 0.710, 0.625, 0.568];
            // n−3 maps sizes 3..7 onto table slots 0..4.
            crit = critValues7[n - 3];
            q10 = (sorted[1] - sorted[0]) / range;
            q11 = (sorted[n - 1] - sorted[n - 2]) / range;
            variant = "r₁₀";
        }
        else if (n <= 10)
        {
            // For n 8..10, each ratio's denominator leaves out the extreme at the other end.
            double[] critValues10 = [0.615, 0.570, 0.534];
            crit = critValues10[n - 8];
            q10 = (sorted[1] - sorted[0]) / (sorted[n - 2] - sorted[0]);
            q11 = (sorted[n - 1] - sorted[n - 2]) / (sorted[n - 1] - sorted[1]);
            variant = "r₁₁";
        }
        else if (n <= 13)
        {
            // For n 11..13, the gap reaches the second-nearest neighbour.
            double[] critValues13 = [0.625, 0.592, 0.565];
            crit = critValues13[n - 11];
            q10 = (sorted[2] - sorted[0]) / (sorted[n - 2] - sorted[0]);
            q11 = (sorted[n - 1] - sorted[n - 3]) / (sorted[n - 1] - sorted[1]);
            variant = "r₂₁";
        }
        else // 14-30
        {
            // n−14 maps sizes 14..30 onto the 17 entries.
            double[] critValuesUp = [0.590, 0.568, 0.548, 0.531, 0.516, 0.503, 0.491, 0.480, 0.470, 0.461, 0.452, 0.445, 0.438, 0.432, 0.426, 0.419, 0.414];
            crit = critValuesUp[n - 14];
            q10 = (sorted[2] - sorted[0]) / (sorted[n - 3] - sorted[0]);
            q11 = (sorted[n - 1] - sorted[n - 3]) / (sorted[n - 1] - sorted[2]);
            variant = "r₂₂";
        }

        colRes.DixonVariant = variant;

        // Use the larger statistic for the more extreme end
        if (q11 >= q10 && q11 > crit)
        {
            // IndexOf returns the first position of that value in the unsorted data, so with tied
            // extremes the earliest row is reported.
            int idx = Array.IndexOf(data, sorted[^1]);
            colRes.OutlierIndices.Add(idx);
            colRes.OutlierValues.Add(sorted[^1]);
            colRes.TestDetails = $"Dixon {variant}: Q = {q11:F4}, Critical = {crit:F4}, Outlier: {sorted[^1]:F4} (high)";
        }
        else if (q10 > crit)
        {
            int idx = Array.IndexOf(data, sorted[0]);
            colRes.OutlierIndices.Add(idx);
            colRes.OutlierValues.Add(sorted[0]);
            colRes.TestDetails = $"Dixon {variant}: Q = {q10:F4}, Critical = {crit:F4}, Outlier: {sorted[0]:F4} (low)";
        }
        else
        {
            // Reports both ratios so the user can see how close each end came to the critical
            // value.
            colRes.TestDetails = $"Dixon {variant}: Q_high = {q11:F4}, Q_low = {q10:F4}, Critical = {crit:F4}, No outlier";
        }

        colRes.OutlierCount = colRes.OutlierIndices.Count;
        return colRes;
    }

    /// <summary>
    /// Removes the most extreme value step by step and records every step. The outlier count is
    /// then fixed after the loop, so values that are not significant on their own can still be
    /// counted.
    /// </summary>
    private GrubbsColumnResult RunGeneralizedESDOnColumn(double[] data, string colName, double alpha, int maxOutliers)
    {
        var colRes = new GrubbsColumnResult { ColumnName = colName, MethodName = "Generalized ESD" };
        var working = data.ToList();
        // Holds the original positions in parallel with working, so removals keep the mapping back
        // to rows of data.
        var workingIdx = Enumerable.Range(0, data.Length).ToList();
        int n = data.Length;
        colRes.N = n;

        // Caps the number of steps at half the sample by integer division, for example n=7 gives
        // 3. A zero or negative request means no steps and no outliers.
        maxOutliers = Math.Min(maxOutliers, n / 2);

        var iterDetails = new List<string>();
        var outlierIdxList = new List<int>();
        var outlierValList = new List<double>();
        var isOutlierFlags = new List<bool>();

        for (int step = 0; step < maxOutliers; step++)
        {
            int m = working.Count;
            // The t distribution below needs m−2 ≥ 1 degrees of freedom.
            if (m < 3) break;

            double m_mean = working.Average();
            double m_sd = Math.Sqrt(working.Sum(v => (v - m_mean) * (v - m_mean)) / (m - 1));
            if (m_sd < 1e-15) break;

            // Find index of max |diff| within working array (may be a duplicate value)
            int largestIdx = 0;
            // The strict > keeps the first of several equally extreme values.
            double maxDiff = 0;
            for (int wi = 0; wi < m; wi++)
            {
                double diff = Math.Abs(working[wi] - m_mean);
                if (diff > maxDiff) { maxDiff = diff; largestIdx = wi; }
            }

            double G = maxDiff / m_sd;

            // Critical value
            double p = 1.0 - alpha / (2.0 * m);
            double t_crit;
            try
            {
                // Student t with location 0, scale 1 and m−2 degrees of freedom, at the
                // Bonferroni-style level 1−α/(2m).
                t_crit = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, m - 2, p);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ESD t-critical value computation failed at step {Step}", step + 1);
                break;
            }

            // λ = (m−1)t / √((m−2+t²)m). Example m=10, t=3: 27/√170 ≈ 2.071.
            double lambda = ((m - 1) * t_crit) / Math.Sqrt(((m - 2) + t_crit * t_crit) * m);

            iterDetails.Add($"Step {step + 1}: Value={working[largestIdx]:F4}, G={G:F4}, λ={lambda:F4}, {(G > lambda ? "G > λ" : "G ≤ λ")}");

            // Each candidate is stored whether or not it is significant; the selection after the
            // loop decides which ones count.
            outlierIdxList.Add(workingIdx[largestIdx]);
            outlierValList.Add(working[largestIdx]);
            isOutlierFlags.Add(G > lambda);

            // Both lists drop the same position so the value-to-row mapping stays aligned.
            working.RemoveAt(largestIdx);
            workingIdx.RemoveAt(largestIdx);
        }

        // Standard ESD: the largest step with G > λ determines the number of outliers
        int firstSignificant = 0;
        // Ends holding the number of the last significant step. Example flags [false, true, false]
        // give 2, so the first two candidates are both reported even though step 1 alone was not
        // significant.
        for (int si = 0; si < isOutlierFlags.Count; si++)
        {
            if (isOutlierFlags[si])
                firstSignificant = si + 1;
        }

        for (int si = 0; si < firstSignificant; si++)
        {
            colRes.OutlierIndices.Add(outlierIdxList[si]);
            colRes.OutlierValues.Add(outlierValList[si]);
        }

        iterDetails.Add($"Outliers: {firstSignificant} (largest k with G > λ)");

        colRes.OutlierCount = colRes.OutlierIndices.Count;
        colRes.TestDetails = string.Join("\n", iterDetails);
        return colRes;
    }

    /// <summary>
    /// Uses one global median and MAD over the whole column, with no sliding window. Example
    /// 1,2,3,4,100: median 3, MAD 1, scaled MAD 1.4826, k=3 gives threshold ≈4.448, so only 100
    /// (deviation 97) is flagged.
    /// </summary>
    private GrubbsColumnResult RunHampelOnColumn(double[] data, string colName, double k)
    {
        var colRes = new GrubbsColumnResult { ColumnName = colName, MethodName = "Hampel Filter" };
        int n = data.Length;
        colRes.N = n;

        var sorted = data.OrderBy(v => v).ToArray();
        double median = sorted.Length % 2 == 0
            ? (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0
            : sorted[n / 2];

        // Absolute deviations from the median, sorted so their middle value is the MAD.
        var absDevMedian = data.Select(v => Math.Abs(v - median)).OrderBy(v => v).ToArray();
        double mad_sorted = absDevMedian.Length % 2 == 0
            ? (absDevMedian[n / 2 - 1] + absDevMedian[n / 2]) / 2.0
            : absDevMedian[n / 2];

        // 1.4826 scales the MAD to match a normal standard deviation.
        double MAD_normalized = mad_sorted * 1.4826;
        double threshold = k * MAD_normalized;

        for (int i = 0; i < n; i++)
        {
            // Strict >: with a MAD of zero the threshold is zero, so every value that differs from
            // the median is flagged.
            if (Math.Abs(data[i] - median) > threshold)
            {
                colRes.OutlierIndices.Add(i);
                colRes.OutlierValues.Add(data[i]);
            }
        }

        colRes.OutlierCount = colRes.OutlierIndices.Count;
        colRes.TestDetails = $"Median = {median:F4}, MAD = {mad_sorted:F4}, MAD×1.4826 = {MAD_normalized:F4}, Threshold = ±{threshold:F4} (k={k})";
        return colRes;
    }

    /// <summary>
    /// Flags rows outside Q1 − m·IQR and Q3 + m·IQR using interpolated quartiles.
    /// </summary>
    private GrubbsColumnResult RunIQROnColumn(double[] data, string colName, double multiplier)
    {
        var colRes = new GrubbsColumnResult { ColumnName = colName, MethodName = "IQR Method" };
        int n = data.Length;
        colRes.N = n;

        var sorted = data.OrderBy(v => v).ToArray();
        double Q1 = Percentile(sorted, 25);
        double Q3 = Percentile(sorted, 75);
        double IQR = Q3 - Q1;

        double lowerFence = Q1 - multiplier * IQR;
        double upperFence = Q3 + multiplier * IQR;

        // mildCount equals the flagged count. extremeCount uses a fixed 3×IQR fence whatever the
        // multiplier is, and affects only the detail text.
        int mildCount = 0, extremeCount = 0;
        for (int i = 0; i < n; i++)
        {
            if (data[i] < lowerFence || data[i] > upperFence)
            {
                colRes.OutlierIndices.Add(i);
                colRes.OutlierValues.Add(data[i]);
                mildCount++;
            }
            if (data[i] < Q1 - 3 * IQR || data[i] > Q3 + 3 * IQR)
                extremeCount++;
        }

        colRes.OutlierCount = colRes.OutlierIndices.Count;
        colRes.TestDetails = $"Q1 = {Q1:F4}, Q3 = {Q3:F4}, IQR = {IQR:F4}, Fences = [{lowerFence:F4}, {upperFence:F4}], Mild = {mildCount}, Extreme = {extremeCount}";
        return colRes;
    }

    /// <summary>
    /// Linear interpolation between the two nearest ranks. sorted must be ascending and non-empty.
    /// Example [1,2,3,4], p=25: index 0.75, giving 1×0.25 + 2×0.75 = 1.75.
    /// </summary>
    private static double Percentile(double[] sorted, double p)
    {
        double index = (p / 100.0) * (sorted.Length - 1);
        int lower = (int)Math.Floor(index);
        // Clamping keeps p=100 from reading one past the end.
        int upper = Math.Min(lower + 1, sorted.Length - 1);
        double fraction = index - lower;
        return sorted[lower] * (1 - fraction) + sorted[upper] * fraction;
    }

    /// <summary>
    /// Turns each value's robust z-distance into a two-sided normal p-value and flags rows with
    /// Benjamini-Hochberg at Q percent, for example Q=1 gives 0.01.
    /// </summary>
    private GrubbsColumnResult RunROUTOnColumn(double[] data, string colName, double Q)
    {
        var colRes = new GrubbsColumnResult { ColumnName = colName, MethodName = "ROUT" };
        int n = data.Length;
        colRes.N = n;

        var sorted = data.OrderBy(v => v).ToArray();
        double median = sorted.Length % 2 == 0
            ? (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0
            : sorted[n / 2];

        // Robust center = median, spread = MAD × 1.4826 (Gaussian-consistent)
        var absDev = data.Select(v => Math.Abs(v - median)).OrderBy(v => v).ToArray();
        double mad_sorted = absDev.Length % 2 == 0
            ? (absDev[n / 2 - 1] + absDev[n / 2]) / 2.0
            : absDev[n / 2];
        double sigma = mad_sorted * 1.4826;

        // A MAD of zero means at least half the values sit on the median, so the full range stands
        // in as the spread.
        if (sigma < 1e-15)
            sigma = data.Max() - data.Min(); // fallback for exact duplicates
        // Range also zero: every value is identical and nothing is flagged.
        if (sigma < 1e-15)
            return colRes;

        // Compute two-sided p-values: P(|Z| ≥ |x-median|/σ)
        var pValues = new double[n];
        for (int i = 0; i < n; i++)
        {
            double z = Math.Abs(data[i] - median) / sigma;
            // Two-sided normal tail probability of the robust z-score; smaller means more extreme.
            pValues[i] = PValueHelpers.TwoSidedNormal(z);
        }

        // Q from FDR percent: at FDR level q, we control false discoveries at q×100%
        // Convert percent to fraction
        double qThreshold = Q / 100.0;

        // Benjamini-Hochberg step-up: controls FDR at level qThreshold
        var disc = BenjaminiHochbergOutlierIndices(pValues, qThreshold);

        // BH returns original row positions in ascending p order, so the outliers appear most
        // extreme first.
        foreach (int idx in disc)
        {
            colRes.OutlierIndices.Add(idx);
            colRes.OutlierValues.Add(data[idx]);
        }

        colRes.OutlierCount = colRes.OutlierIndices.Count;
        colRes.TestDetails = $"Robust center = {median:F4}, σ (MAD) = {sigma:F4}, Q = {Q}%, Outliers by FDR = {colRes.OutlierCount}";

        return colRes;
    }

    /// <summary>
    /// Benjamini-Hochberg step-up procedure: sort p-values ascending,
    /// find largest k where p_{(k)} ≤ FDR * k / n, then return indices 0..k-1.
    /// </summary>
    internal static List<int> BenjaminiHochbergOutlierIndices(double[] pValues, double qThreshold)
    {
        // Returns the original positions of the maxK+1 smallest p-values; an empty input gives an
        // empty list. Example p=[0.001, 0.2, 0.03], q=0.05: sorted 0.001, 0.03, 0.2; k=2 fails
        // (0.2 > 0.05), k=1 passes (0.03 ≤ 0.0333), so rows 0 and 2 are returned.
        int n = pValues.Length;
        // OrderBy is stable, so tied p-values keep their original row order.
        var indexed = pValues.Select((p, i) => (p, i)).OrderBy(x => x.p).ToArray();
        int maxK = -1;
        // Scanning down from the largest rank, the first pass found is the largest such k, which
        // makes this a step-up procedure; -1 means nothing qualified.
        for (int k = n - 1; k >= 0; k--)
        {
            if (indexed[k].p <= qThreshold * (k + 1) / n)
            {
                maxK = k;
                break;
            }
        }

        var result = new List<int>();
        for (int k = 0; k <= maxK; k++)
        {
            result.Add(indexed[k].i);
        }
        return result;
    }

    /// <summary>
    /// Iterative Grubbs: tests the value farthest from the current mean, removes it if significant
    /// and repeats. It stops at the first value that is not significant, at a zero spread, or when
    /// fewer than 3 values remain. MethodName is not set here.
    /// </summary>
    private GrubbsColumnResult RunGrubbsOnColumn(double[] dataValues, string columnName, double alpha)
    {
        var colRes = new GrubbsColumnResult { ColumnName = columnName };
        // Pairs each value with its original row so the reported indices survive removals.
        var working = dataValues.Select((v, i) => (value: v, index: i)).ToList();
        colRes.N = working.Count;
        int iteration = 0;

        while (working.Count >= 3)
        {
            iteration++;
            int n = working.Count;
            double mean = working.Average(w => w.value);
            // Sample standard deviation with n−1 in the denominator.
            double sd = Math.Sqrt(working.Sum(w => Math.Pow(w.value - mean, 2)) / (n - 1));
            if (sd < 1e-15) break;

            // Find largest |x - mean| directly
            int largestIdx = 0;
            double maxDiff = 0;
            for (int i = 0; i < n; i++)
            {
                double diff = Math.Abs(working[i].value - mean);
                if (diff > maxDiff)
                {
                    maxDiff = diff;
                    largestIdx = i;
                }
            }
            double G = maxDiff / sd;

            double tCritical;
            try
            {
                var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, n - 2);
                tCritical = tDist.InverseCumulativeDistribution(1.0 - alpha / (2.0 * n));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Grubbs t-critical value computation failed for n={N}", n);
                break;
            }

            double t2 = tCritical * tCritical;
            // G_crit = ((n−1)/√n)·√(t²/(n−2+t²)), which is algebraically the ESD λ above. Example
            // n=10, t=3: 2.846 × 0.7276 ≈ 2.071.
            double criticalValue = ((n - 1) / Math.Sqrt(n)) * Math.Sqrt(t2 / (n - 2 + t2));

            // Grubbs p-value: two-sided
            double pValue = double.NaN;
            try
            {
                double g2 = G * G;
                // Inverts G back to a t statistic: t² = n(n−2)G² / ((n−1)² − nG²). When G² ≥
                // (n−1)²/n the result is not positive and the p-value stays NaN.
                double tSquared = n * (n - 2.0) * g2 / ((n - 1.0) * (n - 1.0) - n * g2);
                if (tSquared > 0)
                {
                    double tStat = Math.Sqrt(tSquared);
                    double tProb = MathNet.Numerics.Distributions.StudentT.CDF(0, 1, n - 2, -tStat);
                    // One-sided tail times 2 for both sides and times n for the n candidates,
                    // capped at 1.
                    pValue = Math.Min(1.0, n * 2 * tProb);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Grubbs outlier test computation error");
            }

            // Every tested step is recorded, so when the loop stops on a non-significant value the
            // last entry has IsOutlier false.
            var iter = new GrubbsIteration
            {
                Iteration = iteration,
                SuspectedValue = working[largestIdx].value,
                OriginalIndex = working[largestIdx].index,
                GrubbsStatistic = G,
                CriticalValue = criticalValue,
                Mean = mean,
                StdDev = sd,
                SampleSize = n,
                IsOutlier = G > criticalValue,
                PValue = pValue
            };
            colRes.Iterations.Add(iter);

            if (G > criticalValue)
            {
                colRes.OutlierIndices.Add(working[largestIdx].index);
                colRes.OutlierValues.Add(working[largestIdx].value);
                working.RemoveAt(largestIdx);
            }
            else
            {
                break;
            }
        }

        colRes.OutlierCount = colRes.OutlierIndices.Count;
        return colRes;
    }

    /// <summary>
    /// Uses the chosen method's outlier count as k. Fields are only set when 0 &lt; k &lt; n−2 and
    /// the statistic is a number.
    /// </summary>
    private void RunTietjenMoore(double[] data, GrubbsColumnResult colRes, double alpha)
    {
        int n = data.Length;
        int k = colRes.OutlierCount;
        if (k <= 0 || k >= n - 2) return;

        double ek = TietjenMooreCriticalValues.ComputeEk(data, k);
        if (double.IsNaN(ek)) return;

        colRes.TietjenMooreK = k;
        colRes.TietjenMooreStat = ek;
        colRes.TietjenMooreCritical = TietjenMooreCriticalValues.Get(n, k, alpha);
        // Significant when the statistic falls below the critical value, since the comparison here
        // runs that way.
        colRes.TietjenMooreSignificant = colRes.TietjenMooreStat < colRes.TietjenMooreCritical;
    }

    /// <summary>
    /// Lists only rows whose |modified z| exceeds 2.5 and marks those above 3.5 as outliers. With a
    /// MAD of zero the list is never created.
    /// </summary>
    private void RunModifiedZScore(double[] data, GrubbsColumnResult colRes)
    {
        int n = data.Length;
        double median = MedianOf(data);
        double mad = MADOf(data);
        if (mad < 1e-15) return;

        colRes.ModifiedZScores = new List<ModifiedZEntry>();
        for (int i = 0; i < n; i++)
        {
            // Uses the raw MAD; 0.6745 rescales it. Example median 3, MAD 1, x=100: 0.6745 × 97 ≈
            // 65.4, an outlier.
            double mz = 0.6745 * (data[i] - median) / mad;
            bool isOut = Math.Abs(mz) > 3.5;
            // isOut already implies |mz| > 2.5; the extra check only adds borderline rows.
            if (isOut || Math.Abs(mz) > 2.5)
            {
                colRes.ModifiedZScores.Add(new ModifiedZEntry
                {
                    Index = i,
                    Value = data[i],
                    ModifiedZ = mz,
                    IsOutlier = isOut
                });
            }
        }
    }

    /// <summary>
    /// Flags rows whose two-sided normal tail probability, from the full-sample mean and SD, is
    /// below 1/(2n); no values are removed between checks.
    /// </summary>
    private void RunChauvenet(double[] data, GrubbsColumnResult colRes)
    {
        int n = data.Length;
        double mean = data.Average();
        double sd = Math.Sqrt(data.Sum(v => (v - mean) * (v - mean)) / (n - 1));
        if (sd < 1e-15) return;

        // Example n=10: threshold 0.05, which flags rows with |z| above about 1.96.
        double threshold = 1.0 / (2.0 * n); // Chauvenet's criterion
        colRes.ChauvenetOutliers = new List<ChauvenetEntry>();
        for (int i = 0; i < n; i++)
        {
            double z = Math.Abs(data[i] - mean) / sd;
            double p = PValueHelpers.TwoSidedNormal(z);
            if (p < threshold)
            {
                colRes.ChauvenetOutliers.Add(new ChauvenetEntry
                {
                    Index = i,
                    Value = data[i],
                    Probability = p,
                    Threshold = threshold,
                    IsOutlier = true
                });
            }
        }
    }

    /// <summary>
    /// For each row the chosen method flagged, reruns Grubbs without that row and compares the
    /// counts with a Grubbs run on the full data.
    /// </summary>
    private void RunMaskingDiagnostics(double[] data, GrubbsColumnResult colRes, double alpha)
    {
        // For each detected outlier, remove it and re-run, checking if other outliers are revealed
        colRes.MaskingDiagnostics = new List<MaskingDiagEntry>();
        // Grubbs on the full sample, computed once and reused for every removed row.
        var baseline = RunGrubbsOnColumn(data, colRes.ColumnName, alpha);
        foreach (int outIdx in colRes.OutlierIndices)
        {
            // Removing a row shifts the positions of later rows, so the rerun's indices are not
            // row numbers of data; only its count is used.
            var remaining = data.Where((v, i) => i != outIdx).ToArray();
            var sub = RunGrubbsOnColumn(remaining, colRes.ColumnName, alpha);
            // Compares the rerun count with the Grubbs count on the full sample minus the removed
            // value when Grubbs flagged it, so a positive number means values appeared that were
            // hidden; it can be negative, which is clamped to 0 below.
            int revealed = sub.OutlierCount - (baseline.OutlierCount - (baseline.OutlierIndices.Contains(outIdx) ? 1 : 0)); // subtract the one we removed

            // outIdx + 1 gives a 1-based row number for display.
            string note = revealed > 0
                ? $"Removing row {outIdx + 1} reveals {revealed} new outlier(s) (masking)"
                : "No masking effect";
            colRes.MaskingDiagnostics.Add(new MaskingDiagEntry
            {
                OutlierIndex = outIdx,
                OutlierValue = data[outIdx],
                RevealedCount = Math.Max(0, revealed),
                Note = note
            });
        }
    }

    /// <summary>
    /// Resamples with replacement B times, builds mean ± 3·SD fences from each resample, and flags
    /// rows outside bounds taken from the sorted fences.
    /// </summary>
    private void RunBootstrapOutlier(double[] data, GrubbsColumnResult colRes, int B)
    {
        int n = data.Length;
        // Each bootstrap sample is independent → parallelize
        var bootLower = new double[B];
        var bootUpper = new double[B];
        // Each iteration writes only its own slot b, so the threads share no mutable state.
        Parallel.For(0, B, b =>
        {
            // Seeding each resample with 42+b makes the results repeatable whatever the thread
            // scheduling.
            var rng = new Random(42 + b);
            var sample = new double[n];
            for (int i = 0; i < n; i++)
                sample[i] = data[rng.Next(n)];
            double m = sample.Average();
            double s = Math.Sqrt(sample.Sum(v => (v - m) * (v - m)) / (n - 1));
            bootLower[b] = m - 3.0 * s;
            bootUpper[b] = m + 3.0 * s;
        });

        Array.Sort(bootLower);
        Array.Sort(bootUpper);
        // Example B=1000: lowerIdx 25 and upperIdx 975.
        int lowerIdx = Math.Max(0, (int)(0.025 * B));
        int upperIdx = Math.Min(B - 1, (int)(0.975 * B));
        // The lower bound is the bootLower value at the 97.5% rank and the upper bound the
        // bootUpper value at the 2.5% rank, which gives the tighter of the sampled fences.
        double lower = bootLower[upperIdx];
        double upper = bootUpper[lowerIdx];

        colRes.BootstrapLowerBound = lower;
        colRes.BootstrapUpperBound = upper;
        colRes.BootstrapOutlierIndices = new List<int>();
        colRes.BootstrapOutlierValues = new List<double>();
        for (int i = 0; i < n; i++)
        {
            if (data[i] < lower || data[i] > upper)
            {
                colRes.BootstrapOutlierIndices.Add(i);
                colRes.BootstrapOutlierValues.Add(data[i]);
            }
        }
    }

    /// <summary>
    /// Needs at least 2 columns and more rows than columns. When UseRobustMahalanobis is set it
    /// tries a minimum covariance determinant estimate first, and uses the classical estimate when
    /// that yields no report.
    /// </summary>
    private void RunMahalanobis(GrubbsOutlierTestParameter parameter, GrubbsOutlierTestResult result, double alpha)
    {
        var matrix = parameter.MahalanobisMatrix;
        if (matrix == null || matrix.Length == 0) return;

        int cols = matrix[0].Length;
        if (cols < 2) return;

        int rows = matrix.Length;
        // Fewer rows than columns + 1 is rejected here, before any covariance is estimated.
        if (rows < cols + 1) return;

        MahalanobisDistance.Report? report = null;
        bool isRobust = false;

        if (parameter.UseRobustMahalanobis)
        {
            var mcd = MinimumCovarianceDeterminant.Compute(matrix);
            if (mcd != null)
            {
                report = MahalanobisDistance.ComputeFromMeanAndCov(matrix, mcd.Mean, mcd.Covariance, alpha);
                isRobust = report != null;
            }
        }

        // Fallback to classical if robust failed or not requested
        if (report == null)
        {
            report = MahalanobisDistance.Compute(matrix, alpha);
        }
        // Both estimates failed: the Mahalanobis fields of result keep their defaults.
        if (report == null) return;

        var srcIndices = parameter.MahalanobisRowIndices;
        var outlierSet = new HashSet<int>(report.OutlierIndices);
        var entries = new List<MahalanobisEntry>(report.SquaredDistances.Count);
        for (int i = 0; i < report.SquaredDistances.Count; i++)
        {
            double d2 = report.SquaredDistances[i];
            // Chi-squared tail with one degree of freedom per column, clamped to [0,1] in case of
            // rounding.
            double pval = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(cols, d2);
            if (pval < 0) pval = 0;
            if (pval > 1) pval = 1;
            entries.Add(new MahalanobisEntry
            {
                Index = srcIndices != null && i < srcIndices.Count ? srcIndices[i] : i,
                Distance = d2,
                PValue = pval,
                IsOutlier = outlierSet.Contains(i)
            });
        }

        // Index maps each matrix row back through MahalanobisRowIndices when that list covers it,
        // otherwise it keeps the matrix position.
        result.MahalanobisEntries = entries;
        result.MahalanobisThreshold = report.ChiSquaredThreshold;
        result.MahalanobisColumnCount = cols;
        result.MahalanobisIsRobust = isRobust;
        result.MahalanobisColumnNames = parameter.DataColumnNames != null && parameter.DataColumnNames.Count > 0
            ? new List<string>(parameter.DataColumnNames)
            : new List<string>();
    }

    /// <summary>
    /// Repeats the Mahalanobis check on every pair of columns, cols(cols−1)/2 pairs in all, for
    /// example 6 for 4 columns. Pairs with no report are skipped.
    /// </summary>
    private void RunBivariate(GrubbsOutlierTestParameter parameter, GrubbsOutlierTestResult result, double alpha)
    {
        var matrix = parameter.MahalanobisMatrix;
        if (matrix == null || matrix.Length == 0) return;
        int cols = matrix[0].Length;
        if (cols < 2) return;

        int rows = matrix.Length;
        if (rows < 3) return;

        var colNames = parameter.DataColumnNames;
        var rowIndices = parameter.MahalanobisRowIndices;

        // Analyze all pairs
        for (int i = 0; i < cols; i++)
        {
            // j starts after i, so each unordered pair is done once and no column is paired with
            // itself.
            for (int j = i + 1; j < cols; j++)
            {
                var subMatrix = new double[rows][];
                for (int r = 0; r < rows; r++)
                    subMatrix[r] = new double[] { matrix[r][i], matrix[r][j] };

                MahalanobisDistance.Report? report = null;
                if (parameter.UseRobustMahalanobis)
                {
                    var mcd = MinimumCovarianceDeterminant.Compute(subMatrix);
                    if (mcd != null)
                    {
                        report = MahalanobisDistance.ComputeFromMeanAndCov(subMatrix, mcd.Mean, mcd.Covariance, alpha);
                    }
                }
                if (report == null)
                {
                    report = MahalanobisDistance.Compute(subMatrix, alpha);
                }

                if (report == null) continue;

                var outlierSet = new HashSet<int>(report.OutlierIndices);
                var entries = new List<MahalanobisEntry>(report.SquaredDistances.Count);
                int pairOutlier = 0;

                for (int k = 0; k < report.SquaredDistances.Count; k++)
                {
                    double d2 = report.SquaredDistances[k];
                    // Two degrees of freedom, because each submatrix has exactly two columns.
                    double pval = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(2, d2);
                    if (pval < 0) pval = 0;
                    if (pval > 1) pval = 1;
                    bool isOut = outlierSet.Contains(k);
                    if (isOut) pairOutlier++;
                    entries.Add(new MahalanobisEntry
                    {
                        Index = rowIndices != null && k < rowIndices.Count ? rowIndices[k] : k,
                        Distance = d2,
                        PValue = pval,
                        IsOutlier = isOut
                    });
                }

                // A missing name falls back to V plus the 1-based column number.
                result.BivariatePairs.Add(new BivariateOutlierPair
                {
                    ColumnX = colNames != null && i < colNames.Count ? colNames[i] : $"V{i+1}",
                    ColumnY = colNames != null && j < colNames.Count ? colNames[j] : $"V{j+1}",
                    Threshold = report.ChiSquaredThreshold,
                    Entries = entries,
                    OutlierCount = pairOutlier
                });
            }
        }
    }

    /// <summary>
    /// Fits the last column on all earlier columns and reports leverage and Cook's distance for
    /// each row. Example 3 columns: columns 0 and 1 predict column 2.
    /// </summary>
    private void RunCooks(GrubbsOutlierTestParameter parameter, GrubbsOutlierTestResult result)
    {
        var matrix = parameter.MahalanobisMatrix;
        if (matrix == null || matrix.Length == 0) return;
        int cols = matrix[0].Length;
        if (cols < 2) return;

        // Response is last column, predictors are all previous columns
        int nPred = cols - 1;
        // Copies each row without its last value, so the input matrix is left as it is.
        var predMatrix = new double[matrix.Length][];
        var response = new double[matrix.Length];
        for (int i = 0; i < matrix.Length; i++)
        {
            var row = new double[cols - 1];
            for (int j = 0; j < cols - 1; j++) row[j] = matrix[i][j];
            predMatrix[i] = row;
            response[i] = matrix[i][cols - 1];
        }

        var report = CooksDistance.Compute(predMatrix, response);
        if (report == null) return;

        var srcIndices = parameter.MahalanobisRowIndices;
        var colNames = parameter.DataColumnNames;
        var outlierSet = new HashSet<int>(report.OutlierIndices);

        var entries = new List<CooksEntry>(report.Distances.Count);
        for (int i = 0; i < report.Distances.Count; i++)
        {
            entries.Add(new CooksEntry
            {
                Index = srcIndices != null && i < srcIndices.Count ? srcIndices[i] : i,
                Leverage = report.Leverage[i],
                CooksD = report.Distances[i],
                IsOutlier = outlierSet.Contains(i)
            });
        }

        result.CooksEntries = entries;
        result.CooksThreshold = report.Cutoff;
        // Falls back to V{cols}, the 1-based number of the last column.
        result.CooksResponseColumn = colNames != null && cols - 1 < colNames.Count ? colNames[cols - 1] : $"V{cols}";
        result.CooksPredictorColumns = new List<string>(nPred);
        for (int i = 0; i < nPred; i++)
            result.CooksPredictorColumns.Add(colNames != null && i < colNames.Count ? colNames[i] : $"V{i+1}");
    }

    // --- Impact analysis ---

    private void ComputeImpactAnalysis(double[] data, GrubbsColumnResult colRes, double alpha)
    {
        // Stats on the full data first, then on the data without flagged rows, but only when at
        // least 2 rows remain.
        colRes.BeforeStats = ComputeDescStats(data, alpha);
        // Contains on the index collection checks each row against the flagged list.
        var cleanData = data.Where((v, i) => !colRes.OutlierIndices.Contains(i)).ToArray();
        if (cleanData.Length >= 2)
        {
            colRes.AfterStats = ComputeDescStats(cleanData, alpha);
        }
    }

    /// <summary>
    /// Mean, SD, SE, median, IQR and a t interval for one sample.
    /// </summary>
    private ImpactStats ComputeDescStats(double[] data, double alpha)
    {
        int n = data.Length;
        double mean = data.Average();
        double sd = n > 1 ? Math.Sqrt(data.Sum(v => (v - mean) * (v - mean)) / (n - 1)) : 0;
        double se = sd / Math.Sqrt(n);
        // The t quantile has n−1 degrees of freedom at 1−α/2. For n ≤ 2 a fixed 1.96 is used, and
        // for n=1 the SD, SE and interval width are all 0.
        double tCrit = n > 2 ? MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, n - 1, 1.0 - alpha / 2.0) : 1.96;
        var sorted = data.OrderBy(v => v).ToArray();
        double median = sorted.Length % 2 == 0 ? (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0 : sorted[n / 2];
        double q1 = Percentile(sorted, 25);
        double q3 = Percentile(sorted, 75);
        return new ImpactStats
        {
            N = n,
            Mean = mean,
            SD = sd,
            SE = se,
            CILower = mean - tCrit * se,
            CIUpper = mean + tCrit * se,
            Median = median,
            IQR = q3 - q1
        };
    }

    // --- Normality comparison ---

    private void ComputeNormalityComparison(double[] data, GrubbsColumnResult colRes)
    {
        // Each Shapiro-Wilk call has its own catch, so a failure before removal does not stop the
        // test after removal. The after-removal test needs flagged rows and at least 4 remaining
        // values.
        try
        {
            var swBefore = ShapiroWilkComputation.Compute(data);
            colRes.ShapiroBefore_W = swBefore.W;
            colRes.ShapiroBefore_P = swBefore.PValue;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }

        if (colRes.OutlierCount > 0)
        {
            var cleanData = data.Where((v, i) => !colRes.OutlierIndices.Contains(i)).ToArray();
            if (cleanData.Length >= 4)
            {
                try
                {
                    var swAfter = ShapiroWilkComputation.Compute(cleanData);
                    colRes.ShapiroAfter_W = swAfter.W;
                    colRes.ShapiroAfter_P = swAfter.PValue;
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Grubbs outlier test computation error"); }
            }
        }
    }

    // --- Outlier proportion CI ---

    private void ComputeOutlierProportionCI(GrubbsColumnResult colRes, double alpha)
    {
        // Clopper-Pearson bounds from Beta quantiles. k=0 fixes the lower bound at 0 and k=n fixes
        // the upper bound at 1. Example k=2, n=20: proportion 0.1, lower bound the α/2 quantile of
        // Beta(2,19). If a quantile fails, the bound falls back to 0 or 1.
        int k = colRes.OutlierCount;
        int n = colRes.N;
        if (n <= 0) return;

        colRes.OutlierProportion = (double)k / n;

        // Clopper-Pearson (exact) binomial CI
        if (k > 0)
        {
            try
            {
                // Lower: Beta(k, n-k+1) inverse
                var lower = new MathNet.Numerics.Distributions.Beta(k, n - k + 1);
                colRes.OutlierProportionCILower = lower.InverseCumulativeDistribution(alpha / 2);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Beta distribution CI lower bound computation failed");
                colRes.OutlierProportionCILower = 0;
            }
        }
        else
        {
            colRes.OutlierProportionCILower = 0;
        }

        if (k < n)
        {
            try
            {
                // Upper: Beta(k+1, n-k) inverse
                var upper = new MathNet.Numerics.Distributions.Beta(k + 1, n - k);
                colRes.OutlierProportionCIUpper = upper.InverseCumulativeDistribution(1.0 - alpha / 2);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Beta distribution CI upper bound computation failed");
                colRes.OutlierProportionCIUpper = 1;
            }
        }
        else
        {
            colRes.OutlierProportionCIUpper = 1;
        }
    }

    // --- Robust descriptives (trimmed means, Winsorized mean, Huber M) ---

    private void ComputeRobustDescriptives(double[] data, GrubbsColumnResult colRes)
    {
        // Trimmed means, a 10% Winsorized mean and a Huber M-estimate, all from the full column
        // without removing outliers.
        int n = data.Length;
        var sorted = data.OrderBy(v => v).ToArray();

        // Trimmed means at 5%, 10%, 20%
        colRes.TrimmedMean5 = TrimmedMean(sorted, 0.05);
        colRes.TrimmedMean10 = TrimmedMean(sorted, 0.10);
        colRes.TrimmedMean20 = TrimmedMean(sorted, 0.20);

        // Winsorized mean (10%)
        int wPct = (int)Math.Floor(n * 0.10);
        // floor(n×0.10) is 0 below n=10, so WinsorizedMean is only set from 10 values up. Example
        // n=20: two values replaced at each end.
        if (wPct > 0 && n > 2 * wPct)
        {
            var winsorized = (double[])sorted.Clone();
            // The bottom wPct values become sorted[wPct] and the top wPct become sorted[n−1−wPct].
            for (int i = 0; i < wPct; i++) { winsorized[i] = winsorized[wPct]; winsorized[n - 1 - i] = winsorized[n - 1 - wPct]; }
            colRes.WinsorizedMean = winsorized.Average();
        }

        // Huber M estimator (iterative with k=1.345)
        double med = MedianOf(data);
        // The raw MAD scaled by 1.4826 is the fixed scale for the Huber weights; with a zero MAD,
        // HuberM is not set.
        double mad = MADOf(data) * 1.4826;
        if (mad > 1e-15)
        {
            double hubera = med;
            double hubK = 1.345;
            for (int iter = 0; iter < 50; iter++)
            {
                double wsum = 0, wxsum = 0;
                for (int i = 0; i < n; i++)
                {
                    double u = (data[i] - hubera) / mad;
                    // Residuals within 1.345 scaled MADs get full weight; farther ones get weight
                    // 1.345/|u|, so their pull shrinks.
                    double w = Math.Abs(u) <= hubK ? 1.0 : hubK / Math.Abs(u);
                    wsum += w;
                    wxsum += w * data[i];
                }
                double newHubera = wsum > 0 ? wxsum / wsum : med;
                // Stops once an update moves by less than 1e-10, or after 50 passes, and keeps the
                // last estimate.
                if (Math.Abs(newHubera - hubera) < 1e-10) break;
                hubera = newHubera;
            }
            colRes.HuberM = hubera;
        }
    }

    /// <summary>
    /// Drops floor(n×fraction) values from each end of an ascending array. Example n=10 at 0.20:
    /// k=2, mean of sorted[2..7], 6 values.
    /// </summary>
    private double TrimmedMean(double[] sorted, double fraction)
    {
        int n = sorted.Length;
        int k = (int)Math.Floor(n * fraction);
        // If trimming would leave nothing, the plain mean is returned instead.
        if (n - 2 * k < 1) return sorted.Average();
        double sum = 0;
        for (int i = k; i < n - k; i++) sum += sorted[i];
        return sum / (n - 2 * k);
    }

    // --- Consensus scores ---

    private void ComputeConsensusScores(double[] data, GrubbsColumnResult colRes, double alpha, GrubbsOutlierTestParameter param)
    {
        // Counts, for each row, how many of the six methods flag it, using the same parameters as
        // the main run. Rows no method flags are left out, and the list is sorted from most to
        // fewest methods.
        int n = data.Length;
        string colName = colRes.ColumnName;

        // Run all 6 methods, check which identify outliers
        var grubbs = RunGrubbsOnColumn(data, colName, alpha);
        // Dixon returns nothing outside 3 ≤ n ≤ 30, so such columns have at most five methods that
        // can agree.
        var dixon = RunDixonQOnColumn(data, colName, alpha);
        var esd = RunGeneralizedESDOnColumn(data, colName, alpha, param.MaxOutliersESD);
        var hampel = RunHampelOnColumn(data, colName, param.HampelK);
        var iqr = RunIQROnColumn(data, colName, param.IQRMultiplier);
        var rout = RunROUTOnColumn(data, colName, param.ROUTQ);

        var gSet = new HashSet<int>(grubbs.OutlierIndices);
        var dSet = new HashSet<int>(dixon.OutlierIndices);
        var eSet = new HashSet<int>(esd.OutlierIndices);
        var hSet = new HashSet<int>(hampel.OutlierIndices);
        var iSet = new HashSet<int>(iqr.OutlierIndices);
        var rSet = new HashSet<int>(rout.OutlierIndices);

        colRes.ConsensusScores = new List<ConsensusEntry>();
        for (int i = 0; i < n; i++)
        {
            int score = 0;
            var methods = new List<string>();
            if (gSet.Contains(i)) { score++; methods.Add("Grubbs"); }
            if (dSet.Contains(i)) { score++; methods.Add("Dixon"); }
            if (eSet.Contains(i)) { score++; methods.Add("ESD"); }
            if (hSet.Contains(i)) { score++; methods.Add("Hampel"); }
            if (iSet.Contains(i)) { score++; methods.Add("IQR"); }
            if (rSet.Contains(i)) { score++; methods.Add("ROUT"); }

            if (score > 0)
            {
                colRes.ConsensusScores.Add(new ConsensusEntry
                {
                    Index = i,
                    Value = data[i],
                    Score = score,
                    Methods = string.Join(", ", methods)
                });
            }
        }

        // OrderByDescending is stable, so rows with equal scores stay in row order.
        colRes.ConsensusScores = colRes.ConsensusScores.OrderByDescending(c => c.Score).ToList();
    }

    // --- Assumption summary ---

    private void GenerateAssumptionSummary(double[] data, GrubbsColumnResult colRes, GrubbsOutlierTestParameter param)
    {
        // Builds four PASS/WARN/FAIL checks from values computed earlier in the loop.
        colRes.AssumptionSummary = new List<(string Check, string Status, string Detail)>();
        int n = data.Length;

        // 1. Normality
        string normStatus = colRes.ShapiroBefore_P >= 0.05 ? "PASS" : colRes.ShapiroBefore_P >= 0.01 ? "WARN" : "FAIL";
        // p ≥ 0.05 passes and 0.01 ≤ p < 0.05 warns.
        colRes.AssumptionSummary.Add(new("Normality", normStatus,
            !double.IsNaN(colRes.ShapiroBefore_P) ? $"Shapiro-Wilk p = {colRes.ShapiroBefore_P:F4}" : "Not tested"));

        // 2. Sample Size
        string sizeStatus;
        string sizeDetail;
        // Grubbs and ESD share the N ≥ 7 rule; methods without their own rule below fail under 4.
        bool needsGrubbs = param.Method == OutlierMethod.Grubbs || param.Method == OutlierMethod.GeneralizedESD;
        bool needsDixon = param.Method == OutlierMethod.DixonQ;

        if (needsGrubbs && n < 7)
        {
            sizeStatus = "FAIL";
            sizeDetail = $"N = {n} (Grubbs needs N ≥ 7)";
        }
        else if (needsDixon && n > 30)
        {
            sizeStatus = "WARN";
            sizeDetail = $"N = {n} (Dixon optimal for N ≤ 30)";
        }
        else
        {
            bool tooSmall = n < 4;
            sizeStatus = tooSmall ? "FAIL" : "PASS";
            sizeDetail = $"N = {n}" + (tooSmall ? " (too few observations)" : "");
        }
        colRes.AssumptionSummary.Add(new("Sample Size", sizeStatus, sizeDetail));

        // 3. Sufficient variance
        double mean2 = data.Average();
        double ss2 = 0;
        for (int i = 0; i < n; i++) { double d = data[i] - mean2; ss2 += d * d; }
        double sd2 = n > 1 ? Math.Sqrt(ss2 / (n - 1)) : 0;
        // Coefficient of variation in percent, reported as 0 when the mean is about zero. Example
        // mean 50, SD 0.4: CV 0.8%, which warns.
        double cv = Math.Abs(mean2) > 1e-15 ? 100.0 * sd2 / Math.Abs(mean2) : 0;
        string clusterStatus = cv > 1.0 ? "PASS" : "WARN";
        colRes.AssumptionSummary.Add(new("Sufficient Variance", clusterStatus, $"CV = {cv:F1}%, SD = {sd2:F4}"));

        // 4. Outlier proportion
        double pct = 100.0 * colRes.OutlierCount / n;
        // Up to 5% flagged passes, up to 10% warns, more fails.
        string propStatus = pct <= 5 ? "PASS" : pct <= 10 ? "WARN" : "FAIL";
        colRes.AssumptionSummary.Add(new("Outlier Proportion", propStatus, $"{colRes.OutlierCount}/{n} = {pct:F1}%"));
    }

    // --- APA text ---

    private void GenerateAPAText(GrubbsColumnResult colRes, GrubbsOutlierTestParameter param)
    {
        // Invariant culture keeps the decimal point a dot in the report text, whatever the
        // machine's culture.
        string methodName = colRes.MethodName ?? param.Method.ToString();
        var sb = new System.Text.StringBuilder();
        // The α value is written exactly as it appears in the parameter.
        sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"A {methodName} test (α = {param.Alpha}) ");
        if (colRes.OutlierCount == 0)
        {
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"identified no outliers in a sample of N = {colRes.N}.");
        }
        else
        {
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"identified {colRes.OutlierCount} outlier(s) in a sample of N = {colRes.N}");
            if (colRes.Iterations.Count > 0)
            {
                // The G statistics quoted come from the last significant Grubbs step; only the
                // Grubbs runner fills Iterations.
                var lastOutlierIter = colRes.Iterations.Last(it => it.IsOutlier);
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" (G = {lastOutlierIter.GrubbsStatistic:F3}, G_crit = {lastOutlierIter.CriticalValue:F3}");
                if (!double.IsNaN(lastOutlierIter.PValue))
                    sb.Append(System.Globalization.CultureInfo.InvariantCulture, $", p = {lastOutlierIter.PValue:F4}");
                sb.Append(")");
            }
            sb.Append(".");
        }
        colRes.APAText = sb.ToString();
    }

    // --- Clean data ---

    private void GenerateCleanData(double[] data, GrubbsColumnResult colRes)
    {
        // A HashSet makes each row check a set lookup; the remaining values keep their original
        // order.
        var outSet = new HashSet<int>(colRes.OutlierIndices);
        colRes.CleanData = data.Where((v, i) => !outSet.Contains(i)).ToArray();
    }

    // --- Reproduction code ---

    private void GenerateReproductionCode(GrubbsColumnResult colRes, GrubbsOutlierTestParameter param)
    {
        // Fixed R and Python templates. Only the column name and MaxOutliersESD are filled in; the
        // data itself is not included.
        colRes.RCode = "# R Reproduction Code\n" +
            "library(outliers)\n" +
            "library(EnvStats)\n" +
            $"# x <- data${colRes.ColumnName}\n" +
            "grubbs.test(x, type = 10)   # Grubbs\n" +
            $"rosnerTest(x, k = {param.MaxOutliersESD})   # Gen. ESD\n" +
            "dixon.test(x)               # Dixon Q\n" +
            "# Hampel: abs(x - median(x)) / mad(x) > 3\n" +
            "# IQR: boxplot(x)$out\n";
        colRes.PythonCode = "# Python Reproduction Code\n" +
            "import numpy as np\n" +
            "from scipy import stats\n" +
            "# x = np.array([...])\n" +
            "z = np.abs(stats.zscore(x))\n" +
            "outliers_z = np.where(z > 3)[0]\n" +
            "# Modified Z-Score (Iglewicz-Hoaglin)\n" +
            "median = np.median(x)\n" +
            "mad = np.median(np.abs(x - median))\n" +
            "modified_z = 0.6745 * (x - median) / mad\n" +
            "outliers_mz = np.where(np.abs(modified_z) > 3.5)[0]\n" +
            "# IQR method\n" +
            "Q1, Q3 = np.percentile(x, [25, 75])\n" +
            "IQR = Q3 - Q1\n" +
            "outliers_iqr = np.where((x < Q1 - 1.5*IQR) | (x > Q3 + 1.5*IQR))[0]\n";
    }

    // --- Interpretation ---

    private void GenerateInterpretation(GrubbsColumnResult colRes, GrubbsOutlierTestParameter param)
    {
        // Builds a plain-language summary from the count, the proportion thresholds, the mean
        // change and the Shapiro results.
        var sb = new System.Text.StringBuilder();
        string methodName = colRes.MethodName ?? param.Method.ToString();

        if (colRes.OutlierCount == 0)
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"The {methodName} test found no statistically significant outliers in {colRes.ColumnName} (N = {colRes.N}).");
            sb.AppendLine("The data appears clean and suitable for parametric analysis.");
        }
        else
        {
            // Same 5% and 10% cut-offs as the proportion check in the assumption summary.
            double pctOut = 100.0 * colRes.OutlierCount / colRes.N;
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"The {methodName} test identified {colRes.OutlierCount} outlier(s) in {colRes.ColumnName} ({pctOut:F1}% of N = {colRes.N}).");

            if (pctOut > 10)
                sb.AppendLine("WARNING: High outlier proportion (>10%) — data quality or distributional assumptions should be reviewed.");
            else if (pctOut > 5)
                sb.AppendLine("Moderate outlier proportion (>5%) — consider robust statistical methods.");

            if (colRes.BeforeStats != null && colRes.AfterStats != null)
            {
                // Change relative to the absolute mean before removal. Example 10 → 9.5 gives
                // −5.0%.
                double pctChange = 100.0 * (colRes.AfterStats.Mean - colRes.BeforeStats.Mean) / Math.Abs(colRes.BeforeStats.Mean);
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Removing outliers changes the mean by {pctChange:F1}% ({colRes.BeforeStats.Mean:F3} → {colRes.AfterStats.Mean:F3}).");
            }

            // The normality note is added only when the p-value crosses from below 0.05 to 0.05 or
            // above.
            if (!double.IsNaN(colRes.ShapiroBefore_P) && !double.IsNaN(colRes.ShapiroAfter_P) &&
                colRes.ShapiroBefore_P < 0.05 && colRes.ShapiroAfter_P >= 0.05)
            {
                sb.AppendLine("Normality improves after outlier removal (Shapiro-Wilk p becomes non-significant).");
            }
        }

        // TrimEnd drops the trailing newline that the last AppendLine left.
        colRes.InterpretationText = sb.ToString().TrimEnd();
    }

    // --- Shared helpers ---

    private static double MedianOf(double[] data)
    {
        // Sorts a copy, so the caller's array keeps its order.
        var sorted = data.OrderBy(v => v).ToArray();
        int n = sorted.Length;
        return n % 2 == 0
            ? (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0
            : sorted[n / 2];
    }

    /// <summary>
    /// Returns the unscaled MAD; callers multiply by 1.4826 or 0.6745 themselves as their formula
    /// needs.
    /// </summary>
    private static double MADOf(double[] data)
    {
        double median = MedianOf(data);
        var absDev = data.Select(v => Math.Abs(v - median)).OrderBy(v => v).ToArray();
        int n = absDev.Length;
        return n % 2 == 0
            ? (absDev[n / 2 - 1] + absDev[n / 2]) / 2.0
            : absDev[n / 2];
    }
}
