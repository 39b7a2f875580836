/*
 * Runs a Bland-Altman method-comparison analysis on the first two numeric columns of a parameter
 * object and fills one result object with bias, limits of agreement, their confidence intervals,
 * correlation, ICC, a proportional-bias regression and a normality test on the differences.
 * PerformBlandAltman cleans the paired data once, computes these core figures inline, then calls
 * private helpers chosen by parameter flags. Each helper reads arrays or sums already computed and
 * writes its own fields on the result. Every optional helper runs inside its own try/catch that
 * logs a warning, so a failure leaves that part unset while the rest is still returned. The
 * text-producing helpers run last because they read fields set by earlier steps, such as the
 * outlier list, the Breusch-Pagan p-value and CCC.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using MathNet.Numerics.Distributions;
using Dortetro.Analysis.Utilities;
using Dortetro.Analysis.NormalDistributionTests;

namespace Dortetro.Analysis.BlandAltman;

/// <summary>
/// Holds no per-call state apart from the static logger, so each call to PerformBlandAltman works
/// only on its own arrays and its own result object.
/// </summary>
public class BlandAltmanManager
{
    /// <summary>
    /// Shared by all instances; each exception caught in an optional step is written here as a
    /// warning instead of being rethrown.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger<BlandAltmanManager> _logger =
        Dortetro.Analysis.Logging.LogHost.For<BlandAltmanManager>();

    /// <summary>
    /// Treats the first two columns as methods A and B; a third or later column leaves the core
    /// figures unchanged and only feeds the pairwise comparison step. Throws
    /// AnalysisValidationException when fewer than two columns are given or fewer than three
    /// complete pairs remain.
    /// </summary>
    public BlandAltmanResult PerformBlandAltman(BlandAltmanParameter parameter)
    {
        var result = new BlandAltmanResult();

        // A null column list and a list with one column are rejected here; lists with more than
        // two columns pass.
        if (parameter.DataColumns == null || parameter.DataColumns.Count < 2)
            throw new AnalysisValidationException("Bland-Altman requires exactly 2 numerical columns (Method A and Method B).");

        double[] rawA = parameter.DataColumns[0].ToArray();
        double[] rawB = parameter.DataColumns[1].ToArray();

        // ─── Listwise deletion ───
        var validPairs = new List<(double a, double b)>();
        // Pairs are matched by index up to the shorter column, so extra rows in the longer column
        // are dropped, and a pair is kept only when neither value is NaN. Example: A = [1, NaN, 3,
        // 4] and B = [2, 5, NaN] keeps only (1, 2), which then fails the three-pair check.
        for (int i = 0; i < Math.Min(rawA.Length, rawB.Length); i++)
        {
            if (!double.IsNaN(rawA[i]) && !double.IsNaN(rawB[i]))
                validPairs.Add((rawA[i], rawB[i]));
        }

        int n = validPairs.Count;
        // At least three pairs are needed because the SD divides by n - 1, tCrit uses n - 1
        // degrees of freedom and the Pearson t uses n - 2.
        if (n < 3)
            throw new AnalysisValidationException("Bland-Altman requires at least 3 valid paired observations.");

        // ─── Core computations ───
        double[] a = validPairs.Select(p => p.a).ToArray();
        double[] b = validPairs.Select(p => p.b).ToArray();

        // means and diffs stay in the order of the valid pairs for the rest of the method; outlier
        // indices, the regressions and the plot data rely on means[i] and diffs[i] belonging to
        // the same pair, which is why helpers clone before sorting.
        double[] means = new double[n];
        double[] diffs = new double[n];

        for (int i = 0; i < n; i++)
        {
            means[i] = (a[i] + b[i]) / 2.0;
            // The mode is chosen per pair: ratio mode applies only when b is non-zero, and a pair
            // with b = 0 falls through to percentage or plain difference. Example: a = 12, b = 10
            // gives 1.2 in ratio mode; a = 110, b = 90 gives mean 100 and 20 in percentage mode;
            // plain mode gives a - b, here 2 and 20.
            if (parameter.UseRatio && b[i] != 0)
                diffs[i] = a[i] / b[i];
            else if (parameter.UsePercentage)
                diffs[i] = 100.0 * (a[i] - b[i]) / means[i];
            else
                diffs[i] = a[i] - b[i];
        }

        // ─── Z-multiplier for limits of agreement ───
        double confPct = parameter.ConfidenceLevel;
        // A confidence level outside the open range 0 to 100 falls back to 95.
        if (confPct <= 0 || confPct >= 100) confPct = 95.0;
        // Two-sided normal quantile: for 95 the argument is 1 - 0.05 / 2 = 0.975, giving z of
        // about 1.96; 90 gives 0.95 and about 1.645.
        double z = Normal.InvCDF(0, 1, 1 - (1 - confPct / 100.0) / 2.0);
        // Stored before any helper runs because ComputeMultipleMethodComparisons reads this value
        // from the result to build its pairwise limits.
        result.ZMultiplier = z;

        double meanDiff = diffs.Average();
        // Sample SD with n - 1 in the denominator; the limits below are the bias plus and minus z
        // times this SD.
        double sdDiff = Math.Sqrt(diffs.Sum(d => (d - meanDiff) * (d - meanDiff)) / (n - 1));
        double seBias = sdDiff / Math.Sqrt(n);

        double upperLoA = meanDiff + z * sdDiff;
        double lowerLoA = meanDiff - z * sdDiff;

        // ─── CI for Bias (Bland & Altman 1999) ───
        double tCrit = StudentT.InvCDF(0, 1, n - 1, 1 - parameter.Alpha / 2.0);
        // tCrit comes from parameter.Alpha, not ConfidenceLevel, so the bias and limit intervals
        // follow Alpha while the limits follow ConfidenceLevel. seLoA above is sdDiff times
        // sqrt(1/n + z^2 / (2(n - 1))); for n = 50 and z = 1.96 that is sdDiff times sqrt(0.02 +
        // 0.0392), about 0.243 sdDiff.
        double biasCiLower = meanDiff - tCrit * seBias;
        double biasCiUpper = meanDiff + tCrit * seBias;

        // ─── CI for Limits of Agreement (Bland & Altman 1999) ───
        double seLoA = sdDiff * Math.Sqrt(1.0 / n + (z * z) / (2.0 * (n - 1)));

        // The same tCrit and seLoA serve both limits, so the two limit intervals have equal width.
        result.SEOfLoA = seLoA;
        double upperLoACiLower = upperLoA - tCrit * seLoA;
        double upperLoACiUpper = upperLoA + tCrit * seLoA;
        double lowerLoACiLower = lowerLoA - tCrit * seLoA;
        double lowerLoACiUpper = lowerLoA + tCrit * seLoA;

        // ─── Paired t-test for bias ───
        double biasT = meanDiff / seBias;
        // One-sample t of the differences against zero, passed with n - 1 degrees of freedom to
        // PValueHelpers.TwoSidedStudentT.
        double biasPValue = PValueHelpers.TwoSidedStudentT(biasT, n - 1);

        // ─── Pearson correlation between means and diffs ───
        double meanA = a.Average();
        // The sums ssA, ssB and ssAB built in this loop are reused by ComputeCCC, which takes them
        // as arguments instead of recomputing them.
        double meanB = b.Average();
        double ssA = 0, ssB = 0, ssAB = 0;
        for (int i = 0; i < n; i++)
        {
            double dA = a[i] - meanA, dB2 = b[i] - meanB;
            ssA += dA * dA;
            ssB += dB2 * dB2;
            ssAB += dA * dB2;
        }
        // This r correlates the A values with the B values; when either column is constant, ssA *
        // ssB is zero and the ratio is not a finite number.
        double pearsonR = ssAB / Math.Sqrt(ssA * ssB);
        // t statistic for r on n - 2 degrees of freedom: r = 0.6 and n = 27 give 0.6 * sqrt(25 /
        // 0.64) = 3.75.
        double pearsonT = pearsonR * Math.Sqrt((n - 2.0) / (1.0 - pearsonR * pearsonR));
        double pearsonP = PValueHelpers.TwoSidedStudentT(pearsonT, n - 2);

        // ─── ICC (two-way mixed, absolute agreement) ───
        double msW = 0, msB2 = 0, msE = 0;
        // The ICC uses a two-column layout: msB2 is the mean square between pair means, msW the
        // mean square between the two column means and msE the residual mean square on n - 1
        // degrees of freedom.
        double grandMean = (meanA + meanB) / 2.0;
        for (int i = 0; i < n; i++)
        {
            double mi = (a[i] + b[i]) / 2.0;
            msB2 += (mi - grandMean) * (mi - grandMean);
        }
        // Multiplying by 2 scales the spread of pair means to a mean square for two ratings per
        // pair.
        msB2 = msB2 * 2.0 / (n - 1);
        // msW is not part of the ICC ratio below; it is passed on to ComputeExtendedICC.
        msW = n * ((meanA - grandMean) * (meanA - grandMean) + (meanB - grandMean) * (meanB - grandMean));
        msE = 0;
        for (int i = 0; i < n; i++)
        {
            double mi = (a[i] + b[i]) / 2.0;
            // Each term is a value minus its pair mean minus its column mean plus the grand mean,
            // the two-way residual. Example: A = [1, 2, 3], B = [2, 3, 4] gives grand mean 2.5,
            // msB2 = 2 and every residual 0, so msE = 0 and the ICC is 1 even though B is always
            // one higher.
            msE += (a[i] - mi - meanA + grandMean) * (a[i] - mi - meanA + grandMean)
                 + (b[i] - mi - meanB + grandMean) * (b[i] - mi - meanB + grandMean);
        }
        msE /= (n - 1);
        double icc = (msB2 - msE) / (msB2 + msE);
        // NaN arises when msB2 + msE is zero, for instance when all pair means and residuals are
        // equal; it is reported as 0.
        if (double.IsNaN(icc)) icc = 0;

        // ─── Proportional bias (linear regression of diff on mean) ───
        double propBiasSlope = 0, propBiasIntercept = 0, propBiasR2 = 0, propBiasSE = 0, propBiasT = 0, propBiasP = 1.0;
        // Ordinary least squares of the differences on the pair means. When the test is off the
        // defaults above stay (slope 0, p = 1), so for any Alpha up to 1 the text steps report no
        // proportional bias.
        if (parameter.ProportionalBiasTest)
        {
            double meanOfMeans = means.Average();
            double sxx = 0, sxy = 0;
            for (int i = 0; i < n; i++)
            {
                double di = means[i] - meanOfMeans;
                sxx += di * di;
                sxy += di * (diffs[i] - meanDiff);
            }
            // Equal pair means make sxx zero; the slope is then 0 instead of a division by zero.
            propBiasSlope = sxx > 0 ? sxy / sxx : 0;
            // The fitted line passes through the point (mean of means, mean difference).
            propBiasIntercept = meanDiff - propBiasSlope * meanOfMeans;

            double ssRes = 0;
            for (int i = 0; i < n; i++)
            {
                double yhat = propBiasIntercept + propBiasSlope * means[i];
                ssRes += (diffs[i] - yhat) * (diffs[i] - yhat);
            }
            double ssTot = diffs.Sum(d => (d - meanDiff) * (d - meanDiff));
            propBiasR2 = ssTot > 0 ? 1.0 - ssRes / ssTot : 0;

            // Residual variance on n - 2 degrees of freedom; at the minimum n = 3 it has one
            // degree of freedom.
            double mse = ssRes / (n - 2);
            propBiasSE = sxx > 0 ? Math.Sqrt(mse / sxx) : 0;
            propBiasT = propBiasSE > 0 ? propBiasSlope / propBiasSE : 0;
            // n is at least 3 here, so the t branch is always taken.
            propBiasP = n > 2 ? PValueHelpers.TwoSidedStudentT(propBiasT, n - 2) : 1.0;
        }

        // ─── Shapiro-Wilk on diffs ───
        double shapiroW = 0, shapiroP = 1.0;
        // If the Shapiro-Wilk call throws, W stays 0 and p stays 1, so the assumption summary and
        // interpretation treat the differences as normal.
        try
        {
            var sw = ShapiroWilkComputation.Compute(diffs);
            shapiroW = sw.W;
            shapiroP = sw.PValue;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Shapiro-Wilk test failed"); }

        // ─── Populate result ───
        result.MethodAName = parameter.DataColumnNames?.Count > 0 ? parameter.DataColumnNames[0] : "Method A";
        // Names fall back to fixed labels when the name list is null or too short.
        result.MethodBName = parameter.DataColumnNames?.Count > 1 ? parameter.DataColumnNames[1] : "Method B";
        result.N = n;
        result.MeanDifference = meanDiff;
        result.SDDifference = sdDiff;
        result.SEBias = seBias;
        result.UpperLoA = upperLoA;
        result.LowerLoA = lowerLoA;
        result.BiasCI_Lower = biasCiLower;
        result.BiasCI_Upper = biasCiUpper;
        result.UpperLoA_CI_Lower = upperLoACiLower;
        result.UpperLoA_CI_Upper = upperLoACiUpper;
        result.LowerLoA_CI_Lower = lowerLoACiLower;
        result.LowerLoA_CI_Upper = lowerLoACiUpper;
        result.BiasT = biasT;
        result.BiasPValue = biasPValue;
        result.PearsonR = pearsonR;
        result.PearsonP = pearsonP;
        result.ICC = icc;
        result.PropBiasSlope = propBiasSlope;
        result.PropBiasSlopeSE = propBiasSE;
        result.PropBiasIntercept = propBiasIntercept;
        result.PropBiasR2 = propBiasR2;
        result.PropBiasT = propBiasT;
        result.PropBiasPValue = propBiasP;
        result.ShapiroW = shapiroW;
        result.ShapiroP = shapiroP;
        // These are the same array instances the later helpers receive; helpers that need sorted
        // data clone first, so the stored arrays keep pair order.
        result.Means = means;
        result.Differences = diffs;
        result.MethodA = a;
        result.MethodB = b;
        result.IsPercentage = parameter.UsePercentage;
        result.IsRatio = parameter.UseRatio;

        // ─── Optional: Deming regression ───
        if (parameter.IncludeDeming)
        {
            try
            {
                var demingMgr = new DemingRegressionManager();
                result.DemingResult = demingMgr.PerformDeming(a, b, parameter.DemingLambda, parameter.Alpha);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Deming regression failed"); }
        }

        // ─── Optional: Passing-Bablok regression ───
        if (parameter.IncludePassingBablok && n >= 10)
        {
            // Needs at least 10 pairs; with fewer, no Passing-Bablok result is assigned and
            // nothing is logged.
            try { ComputePassingBablok(a, b, n, parameter.Alpha, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Passing-Bablok regression failed"); }
        }

        // ─── Optional: Lin's CCC ───
        if (parameter.ComputeCCC)
        {
            // Passes the sums of squares from the Pearson step so CCC uses the same centred data.
            try { ComputeCCC(a, b, n, meanA, meanB, ssA, ssB, ssAB, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Lin's CCC computation failed"); }
        }

        // ─── Optional: Non-parametric Limits of Agreement ───
        if (parameter.ComputeNonParametricLoA)
        {
            // Receives the cleaned confidence level, so an out-of-range setting yields 95%
            // percentile limits here too.
            try { ComputeNonParametricLoA(diffs, n, confPct, parameter.BootstrapCount, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Non-parametric LoA computation failed"); }
        }

        // ─── Optional: Repeatability coefficients ───
        // Within-subject SD = SD_d / sqrt(2), RC = 2.77 * within-subject SD, LCoV
        if (parameter.ShowRepeatability)
        {
            // Only the SD of the differences and the two column means are needed.
            try { ComputeRepeatability(sdDiff, meanA, meanB, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Repeatability coefficients computation failed"); }
        }

        // ─── Optional: Multiple-method pairwise comparisons (3+ columns) ───
        if (parameter.DataColumns.Count > 2)
        {
            // Repeats listwise deletion for each column pair, so it reads the raw columns from the
            // parameter rather than the cleaned arrays.
            try { ComputeMultipleMethodComparisons(parameter, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Multiple-method pairwise comparisons failed"); }
        }

        // ─── Optional: Bootstrap CIs for Bias and LoAs ───
        if (parameter.ComputeBootstrapCI && n >= 10)
        {
            // Needs at least 10 pairs and reuses z so the resampled limits are built like the main
            // limits.
            try { ComputeBootstrapCI(diffs, n, z, parameter.BootstrapCount, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Bootstrap CI computation failed"); }
        }

        // ─── Optional: Breusch-Pagan heteroscedasticity test ───
        if (parameter.TestHeteroscedasticity)
        {
            try { ComputeBreuschPagan(means, diffs, n, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Breusch-Pagan heteroscedasticity test failed"); }
        }

        // ─── Optional: Outlier detection ───
        if (parameter.DetectOutliers)
        {
            // Must run before GenerateAssumptionSummary and GenerateOmnibusSummary, which read the
            // outlier list it creates.
            try { DetectOutliers(means, diffs, n, meanDiff, sdDiff, z, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Outlier detection failed"); }
        }

        // ─── Optional: Sample size estimation ───
        if (parameter.ShowSampleSize)
        {
            // The estimate is built from sdDiff and Alpha.
            try { ComputeSampleSizeEstimation(sdDiff, seLoA, z, parameter.Alpha, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Sample size estimation failed"); }
        }

        // ─── Optional: Extended ICC ───
        if (parameter.ShowExtendedICC)
        {
            // Receives msW as msR and msB2 as msC.
            try { ComputeExtendedICC(msW, msB2, msE, n, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Extended ICC computation failed"); }
        }

        // ─── Optional: Tolerance interval ───
        if (parameter.ShowToleranceInterval)
        {
            try { ComputeToleranceInterval(diffs, n, meanDiff, sdDiff, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Tolerance interval computation failed"); }
        }

        // ─── Assumption check summary ───
        if (parameter.ShowAssumptionSummary)
        {
            // Placed after the optional tests because it reads their outputs: Breusch-Pagan p,
            // proportional-bias p, Shapiro p and the outlier list.
            try { GenerateAssumptionSummary(result, n); }
            catch (Exception ex) { _logger.LogWarning(ex, "Assumption summary generation failed"); }
        }

        // ─── APA interpretation text (always) ───
        try { GenerateAPAText(result, parameter); }
        catch (Exception ex) { _logger.LogWarning(ex, "APA text generation failed"); }

        // ─── Omnibus summary & interpretation traceability ───
        if (parameter.ShowOmnibusSummary)
        {
            // Reads CCC and the outlier list, so it comes after those steps.
            try { GenerateOmnibusSummary(result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Omnibus summary generation failed"); }
        }

        // ─── Diagnostic plot data ───
        try { GenerateDiagnosticPlotData(diffs, n, result); }
        catch (Exception ex) { _logger.LogWarning(ex, "Diagnostic plot data generation failed"); }

        // ─── Reproduction code (R + Python) ───
        if (parameter.ShowReproductionCode)
        {
            // Builds code text from names and flags only; no statistics are recomputed.
            try { GenerateReproductionCode(result, parameter); }
            catch (Exception ex) { _logger.LogWarning(ex, "Reproduction code generation failed"); }
        }

        // ─── Interpretation details ───
        try { GenerateInterpretation(result, parameter); }
        catch (Exception ex) { _logger.LogWarning(ex, "Interpretation generation failed"); }

        // ─── Mountain plot data ───
        if (parameter.ShowMountainPlot)
        {
            // Each sorted difference gets a folded cumulative fraction that rises to 0.5 at the
            // middle and falls again. Example with n = 4: fractions 0.125, 0.375, 0.625, 0.875
            // fold to 0.125, 0.375, 0.375, 0.125.
            double[] sorted = diffs.OrderBy(d => d).ToArray();
            result.MountainPlotData = [];
            for (int i = 0; i < n; i++)
            {
                // Adding 0.5 keeps every fraction strictly between 0 and 1.
                double frac = (i + 0.5) / n;
                double fe = frac <= 0.5 ? frac : 1.0 - frac;
                result.MountainPlotData.Add((sorted[i], fe));
            }
        }

        // Returned even when optional steps failed; fields of those steps keep the values the
        // result object started with.
        return result;
    }

    // ═══════════════════════════════════════════════════════════
    // Passing-Bablok Regression (with CI for slope and intercept)
    // ═══════════════════════════════════════════════════════════
    private void ComputePassingBablok(double[] x, double[] y, int n, double alpha, BlandAltmanResult result)
    {
        // Slopes are formed for every pair of points, n(n - 1)/2 in all, which is 45 for n = 10.
        // Pairs whose x values differ by at most 1e-15 give no slope.
        var slopes = new List<double>();
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                double dx = x[j] - x[i];
                if (Math.Abs(dx) > 1e-15)
                    slopes.Add((y[j] - y[i]) / dx);
            }

        // Fewer than three usable slopes leaves the result without a Passing-Bablok entry.
        if (slopes.Count < 3) return;

        slopes.Sort();
        // negCount counts slopes below -1; the median index is shifted up by this count.
        int negCount = slopes.Count(s => s < -1.0);
        int nSlopes = slopes.Count;

        // Passing-Bablok slope = median of the slopes shifted up by Negcount positions.
        int kIdx = nSlopes / 2 + negCount;
        double slope;
        // Example: nSlopes = 45 is odd and negCount = 3, so kIdx = 25 and the slope is slopes[25];
        // with nSlopes = 44 it is the average of slopes[24] and slopes[25]. The clamps keep both
        // indices in range when negCount is large.
        if (nSlopes % 2 == 0)
            slope = (slopes[Math.Max(0, kIdx - 1)] + slopes[Math.Min(nSlopes - 1, kIdx)]) / 2.0;
        else
            slope = slopes[Math.Min(nSlopes - 1, kIdx)];

        // Intercept = median of (y_i - slope * x_i)
        double[] ordered = new double[n];
        for (int i = 0; i < n; i++) ordered[i] = y[i] - slope * x[i];
        Array.Sort(ordered);
        // The intercept is the median of y - slope * x: the middle element for odd n, the mean of
        // the two middle elements for even n.
        double intercept = n % 2 == 0 ? (ordered[n / 2 - 1] + ordered[n / 2]) / 2.0 : ordered[n / 2];

        // ── Confidence intervals ──
        double q = Normal.InvCDF(0, 1, 1 - alpha / 2.0);
        // cN = q * sqrt(n(n - 1)(2n + 5) / 18). Example: n = 10 and alpha = 0.05 give 1.96 *
        // sqrt(125), about 21.9; with 45 slopes, (45 - 21.9) / 2 rounds to 12, so mIdx = 11 +
        // negCount and pIdx = 33 + negCount.
        double cN = q * Math.Sqrt(n * (n - 1.0) * (2.0 * n + 5) / 18.0);

        int mIdx = (int)Math.Round((nSlopes - cN) / 2.0) - 1 + negCount;
        int pIdx = nSlopes - (int)Math.Round((nSlopes - cN) / 2.0) + negCount;
        // Both indices are clamped into the slope list, so a large negCount or few slopes pins
        // them to the first or last slope.
        mIdx = Math.Max(0, Math.Min(nSlopes - 1, mIdx));
        pIdx = Math.Max(0, Math.Min(nSlopes - 1, pIdx));
        double slopeCiL = slopes[mIdx];
        double slopeCiU = slopes[pIdx];

        // The intercept interval is a normal approximation: the intercept plus and minus q times
        // the SD of the y - slope * x values divided by sqrt(n).
        double interceptCiL = intercept - q * StdDev(ordered) / Math.Sqrt(n);
        double interceptCiU = intercept + q * StdDev(ordered) / Math.Sqrt(n);

        // CUSUM test for linearity
        double[] residuals = new double[n];
        // Residuals from the fitted line. The sort that follows reorders them by ascending x,
        // using a copy of x as keys so the caller's A array, also stored in the result, keeps its
        // order.
        for (int i = 0; i < n; i++) residuals[i] = y[i] - intercept - slope * x[i];
        // The CUSUM runs over residuals ordered by x; a residual of exactly 0 counts
        // as -1.
        Array.Sort((double[])x.Clone(), residuals);

        // Signed CUSUM
        double cusum = 0;
        double maxCusum = 0;
        for (int i = 0; i < n; i++)
        {
            // Adds +1 for each positive residual and -1 otherwise, tracking the largest absolute
            // running sum. Example with n = 16: linearity is accepted while maxCusum is at most 4.
            cusum += residuals[i] > 0 ? 1 : -1;
            maxCusum = Math.Max(maxCusum, Math.Abs(cusum));
        }
        // Critical value ≈ sqrt(n)
        bool linearityHolds = maxCusum <= Math.Sqrt(n);

        // The result is assigned only at the end, so an exception part-way leaves no partial
        // Passing-Bablok entry.
        result.PassingBablok = new PassingBablokResult
        {
            Slope = slope,
            Intercept = intercept,
            SlopeCILower = slopeCiL,
            SlopeCIUpper = slopeCiU,
            InterceptCILower = interceptCiL,
            InterceptCIUpper = interceptCiU,
            CUSUMStat = maxCusum,
            LinearityHolds = linearityHolds
        };
    }

    // ═══════════════════════════════════════════════════════════
    // Lin's Concordance Correlation Coefficient
    // ═══════════════════════════════════════════════════════════
    private void ComputeCCC(double[] x, double[] y, int n,
        double meanX, double meanY, double ssX, double ssY, double ssXY,
        BlandAltmanResult result)
    {
        // Sample variances and covariance on n - 1, derived from the sums passed in.
        double sx2 = ssX / (n - 1);
        double sy2 = ssY / (n - 1);
        double sxy = ssXY / (n - 1);
        double diffMeans = meanX - meanY;

        // Example: sx2 = sy2 = 4, sxy = 3.6 and means differing by 1 give 7.2 / 9 = 0.8, while r
        // is 0.9; the squared mean gap lowers CCC but not r.
        double ccc = (2.0 * sxy) / (sx2 + sy2 + diffMeans * diffMeans);
        result.CCC = ccc;

        // Precision = Pearson r; Accuracy-bias = CCC / r
        double pearsonR = sx2 > 0 && sy2 > 0 ? sxy / Math.Sqrt(sx2 * sy2) : double.NaN;
        result.CCC_Precision = pearsonR;
        // Accuracy is CCC divided by r, about 0.889 in the example above; an r within 1e-15 of
        // zero gives 0.
        result.CCC_Accuracy = Math.Abs(pearsonR) > 1e-15 ? ccc / pearsonR : 0;

        // CI for CCC using Fisher's z-transform
        if (n > 3)
        {
            // Fisher z with standard error 1 / sqrt(n - 3); the critical value is fixed at the
            // 0.975 quantile, so this interval is 95% whatever Alpha is. The back-transform
            // (e^{2z} - 1) / (e^{2z} + 1) is tanh.
            double z = 0.5 * Math.Log((1 + ccc) / (1 - ccc));
            double seZ = 1.0 / Math.Sqrt(n - 3);
            double zCrit = Normal.InvCDF(0, 1, 0.975);
            double zLow = z - zCrit * seZ;
            double zUp = z + zCrit * seZ;
            result.CCC_CILower = (Math.Exp(2 * zLow) - 1) / (Math.Exp(2 * zLow) + 1);
            result.CCC_CIUpper = (Math.Exp(2 * zUp) - 1) / (Math.Exp(2 * zUp) + 1);
        }
    }

    // ═══════════════════════════════════════════════════════════
    // Non-parametric Limits of Agreement (Bootstrap + rank-based)
    // Reference: Bland & Altman (1999)
    // ═══════════════════════════════════════════════════════════
    private void ComputeNonParametricLoA(double[] diffs, int n, double confPct, int bootstrapN, BlandAltmanResult result)
    {
        // Percentile positions from the confidence level: 95 gives 0.025 and 0.975.
        double alpha = 1.0 - confPct / 100.0;
        double lowerPctile = alpha / 2.0;
        double upperPctile = 1.0 - alpha / 2.0;

        // Sorted on a copy so diffs keeps pair order.
        double[] sorted = (double[])diffs.Clone();
        Array.Sort(sorted);

        // Percentile-based limits (rank-based)
        result.NonParamLowerLoA = Percentile(sorted, lowerPctile);
        result.NonParamUpperLoA = Percentile(sorted, upperPctile);

        // Bootstrap CI for non-parametric limits
        if (bootstrapN > 0 && n >= 10)
        {
            // The fixed seed 42 makes the resampling repeat exactly between runs.
            var rng = new Random(42);
            var bootLower = new double[bootstrapN];
            var bootUpper = new double[bootstrapN];
            var bootSample = new double[n];

            for (int b = 0; b < bootstrapN; b++)
            {
                // Each bootstrap sample draws n differences with replacement and is sorted in
                // place because Percentile expects sorted input.
                for (int i = 0; i < n; i++)
                    bootSample[i] = diffs[rng.Next(n)];
                Array.Sort(bootSample);
                bootLower[b] = Percentile(bootSample, lowerPctile);
                bootUpper[b] = Percentile(bootSample, upperPctile);
            }

            Array.Sort(bootLower);
            Array.Sort(bootUpper);
            // The CI positions are fixed at 2.5% and 97.5% of the sorted bootstrap values,
            // independent of confPct. Example: 1000 draws give indices 25 and 975.
            int ciLo = (int)(0.025 * bootstrapN);
            int ciHi = (int)(0.975 * bootstrapN);
            ciLo = Math.Max(0, Math.Min(bootstrapN - 1, ciLo));
            ciHi = Math.Max(0, Math.Min(bootstrapN - 1, ciHi));

            result.NonParamLowerLoA_CILower = bootLower[ciLo];
            result.NonParamLowerLoA_CIUpper = bootLower[ciHi];
            result.NonParamUpperLoA_CILower = bootUpper[ciLo];
            result.NonParamUpperLoA_CIUpper = bootUpper[ciHi];
        }
    }

    private static double Percentile(double[] sorted, double p)
    {
        // Linear interpolation between neighbouring ranks of a sorted, non-empty array. Example:
        // 11 values and p = 0.025 give idx 0.25, so the result is 0.75 * sorted[0] + 0.25 *
        // sorted[1]; p = 1 lands on the last element, where hi is clamped to lo.
        double idx = p * (sorted.Length - 1);
        int lo = (int)Math.Floor(idx);
        int hi = Math.Min(sorted.Length - 1, lo + 1);
        double frac = idx - lo;
        return sorted[lo] * (1.0 - frac) + sorted[hi] * frac;
    }

    // ═══════════════════════════════════════════════════════════
    // Repeatability Coefficients (within-subject reliability)
    // Reference: Bland & Altman (1999) "Measuring agreement in method
    // comparison studies"
    // ═══════════════════════════════════════════════════════════
    private void ComputeRepeatability(double sdDiff, double meanA, double meanB, BlandAltmanResult result)
    {
        // Within-subject SD = SD_d / sqrt(2)
        double withinSubjectSD = sdDiff / Math.Sqrt(2.0);
        // Example: sdDiff = 2 gives a within-subject SD of about 1.414 and a coefficient of 2.77 *
        // 1.414, about 3.92.
        result.WithinSubjectSD = withinSubjectSD;

        // Repeatability coefficient = 1.96 * sqrt(2) * within-subject SD = 2.77 * within-subject SD
        double repeatabilityCoeff = 2.77 * withinSubjectSD;
        result.RepeatabilityCoeff = repeatabilityCoeff;

        // Smallest Real Difference = same as Repeatability Coefficient (Bland & Altman 1999)
        result.SmallestRealDifference = repeatabilityCoeff;

        // Coefficient of Variation — overall mean across both methods
        double overallMean = (meanA + meanB) / 2.0;
        // Expressed as a percentage of the mean of both methods; a mean of zero or below gives
        // NaN.
        double lcov = overallMean > 0 ? 100.0 * withinSubjectSD / overallMean : double.NaN;
        result.CoefficientOfVariation = lcov;
    }

    // ═══════════════════════════════════════════════════════════
    // Multiple-Method Pairwise Comparisons (3+ columns)
    // For 3+ methods, run all pairwise BA comparisons and report per-pair stats.
    // ═══════════════════════════════════════════════════════════
    private void ComputeMultipleMethodComparisons(BlandAltmanParameter param, BlandAltmanResult result)
    {
        int K = param.DataColumns.Count;
        // Replaces any earlier list; pairs are visited with i < j, so K columns give at most K(K -
        // 1)/2 entries, and the first two columns appear again as a pair.
        result.PairwiseMethodResults = new List<PairwiseBAEntry>();

        for (int i = 0; i < K; i++)
        {
            for (int j = i + 1; j < K; j++)
            {
                var colA = param.DataColumns[i];
                var colB = param.DataColumns[j];

                // Listwise deletion
                var pairs = new List<(double a, double b)>();
                // Deletion is per column pair, so each entry can rest on a different number of
                // rows than the main analysis.
                int N = Math.Min(colA.Count, colB.Count);
                for (int k = 0; k < N; k++)
                {
                    if (!double.IsNaN(colA[k]) && !double.IsNaN(colB[k]))
                        pairs.Add((colA[k], colB[k]));
                }
                // A pair with fewer than three complete rows is skipped and gets no entry.
                if (pairs.Count < 3) continue;

                double[] xs = pairs.Select(p => p.a).ToArray();
                double[] ys = pairs.Select(p => p.b).ToArray();
                double[] ds = new double[pairs.Count];
                // Always plain differences; ratio and percentage modes are not applied here.
                for(int idx=0; idx<pairs.Count; idx++) ds[idx] = xs[idx] - ys[idx];

                double bias = ds.Average();
                double sdDiff = Math.Sqrt(ds.Sum(d => (d - bias) * (d - bias)) / (ds.Length - 1));

                // Pairwise Pearson r and CCC (Lin)
                double mxx = xs.Average(), mxy = ys.Average();
                double ssxx = 0, ssyy = 0, ssxy = 0;
                for (int k = 0; k < pairs.Count; k++)
                {
                    ssxx += (xs[k] - mxx) * (xs[k] - mxx);
                    ssyy += (ys[k] - mxy) * (ys[k] - mxy);
                    ssxy += (xs[k] - mxx) * (ys[k] - mxy);
                }
                double sx2 = ssxx / (pairs.Count - 1);
                double sy2 = ssyy / (pairs.Count - 1);
                double sxy2 = ssxy / (pairs.Count - 1);
                double dM = mxx - mxy;
                double ccc = (2 * sxy2) / (sx2 + sy2 + dM * dM);

                string nameA = param.DataColumnNames?.Count > i ? param.DataColumnNames[i] : $"Method {i + 1}";
                string nameB = param.DataColumnNames?.Count > j ? param.DataColumnNames[j] : $"Method {j + 1}";
                // The limits use the z from the main analysis. The ICC field is 2 ssxy / (ssxx +
                // ssyy), and 0 when both columns are constant.
                result.PairwiseMethodResults.Add(new PairwiseBAEntry
                {
                    MethodA = nameA,
                    MethodB = nameB,
                    Bias = bias,
                    SDDiff = sdDiff,
                    UpperLoA = bias + result.ZMultiplier * sdDiff,
                    LowerLoA = bias - result.ZMultiplier * sdDiff,
                    ICC = (ssxx + ssyy) > 0 ? 2.0 * ssxy / (ssxx + ssyy) : 0,
                    CCC = ccc
                });
            }
        }
    }

    // ═══════════════════════════════════════════════════════════
    // Bootstrap Confidence Intervals for Bias & LoA
    // Bootstrap resamples the differences with replacement B times and computes
    // bias (mean diff) and LoAs (bias ± z*sd) for each sample, then takes 2.5/97.5 percentiles.
    // ═══════════════════════════════════════════════════════════
    private void ComputeBootstrapCI(double[] diffs, int n, double zMult, int B, BlandAltmanResult result)
    {
        // Each array slot is written by exactly one loop iteration, so the parallel loop needs no
        // locking.
        var bootBias = new double[B];
        var bootUpper = new double[B];
        var bootLower = new double[B];

        Parallel.For(0, B, b =>
        {
            // Seeding with 42 + b gives each replicate its own fixed stream, so results do not
            // depend on thread scheduling.
            var rng = new Random(42 + b);
            var sample = new double[n];
            for (int i = 0; i < n; i++) sample[i] = diffs[rng.Next(n)];

            double m = sample.Average();
            // n is at least 10 here, so n - 1 is positive.
            double sd = Math.Sqrt(sample.Sum(d => (d - m) * (d - m)) / (n - 1));
            bootBias[b] = m;
            bootUpper[b] = m + zMult * sd;
            bootLower[b] = m - zMult * sd;
        });

        // Each array is sorted before being passed to BootstrapUtils.PercentileCI with 0.05.
        Array.Sort(bootBias); Array.Sort(bootUpper); Array.Sort(bootLower);
        (result.BootstrapBias_CILower, result.BootstrapBias_CIUpper) = BootstrapUtils.PercentileCI(bootBias, 0.05);
        (result.BootstrapUpperLoA_CILower, result.BootstrapUpperLoA_CIUpper) = BootstrapUtils.PercentileCI(bootUpper, 0.05);
        (result.BootstrapLowerLoA_CILower, result.BootstrapLowerLoA_CIUpper) = BootstrapUtils.PercentileCI(bootLower, 0.05);
    }

    // ═══════════════════════════════════════════════════════════
    // Breusch-Pagan Test for Heteroscedasticity
    // The check: dependent y = (diff - mean(diff))^2, predictor x = mean.
    // The LM statistic follows χ²(1) under the null, computed as n · R²
    // on that regression.
    // Reference: Breusch & Pagan (1979).
    // ═══════════════════════════════════════════════════════════
    private void ComputeBreuschPagan(double[] means, double[] diffs, int n, BlandAltmanResult result)
    {
        // Auxiliary regression: y = (diff - mean(diff))² regressed on x = mean.
        double mu = diffs.Average();
        // Squared deviations of the differences from their mean are the response of the auxiliary
        // regression.
        var d2 = new double[n];
        for (int i = 0; i < n; i++) d2[i] = (diffs[i] - mu) * (diffs[i] - mu);
        double meanD2 = d2.Average();

        double meanOfMeans = means.Average();
        double sxx = 0, sxy = 0;
        for (int i = 0; i < n; i++)
        {
            double dm = means[i] - meanOfMeans;
            sxx += dm * dm;
            sxy += dm * (d2[i] - meanD2);
        }

        // Equal pair means give sxx = 0 and slope 0; then every fitted value is meanD2, ssRes
        // equals ssTot and R² is 0.
        double slope = sxx > 0 ? sxy / sxx : 0;
        double intercept = meanD2 - slope * meanOfMeans;

        // R² for the aux regression
        double ssRes = 0, ssTot = 0;
        for (int i = 0; i < n; i++)
        {
            double yhat = intercept + slope * means[i];
            ssRes += (d2[i] - yhat) * (d2[i] - yhat);
            ssTot += (d2[i] - meanD2) * (d2[i] - meanD2);
        }
        double r2 = ssTot > 0 ? 1.0 - ssRes / ssTot : 0;

        // LM = n R². Example: n = 40 and R² = 0.1 give 4.0, whose chi-square(1) upper tail is
        // about 0.046.
        double lm = n * r2;
        result.BreuschPaganStat = lm;

        // Under H0 the LM statistic is χ²(1).
        try
        {
            var chi = new MathNet.Numerics.Distributions.ChiSquared(1);
            // If this throws, BreuschPaganStat is already set and BreuschPaganP keeps its previous
            // value.
            result.BreuschPaganP = 1.0 - chi.CumulativeDistribution(lm);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Breusch-Pagan p-value computation failed"); }
    }

    // ═══════════════════════════════════════════════════════════
    // Outlier Detection (z-scores |z| > 3)
    // ═══════════════════════════════════════════════════════════
    private void DetectOutliers(double[] means, double[] diffs, int n, double meanDiff, double sdDiff, double zMult, BlandAltmanResult result)
    {
        // A fresh list is assigned even when no outlier is found, which lets the summaries tell
        // that detection ran.
        result.Outliers = [];
        double threeSD = 3.0 * sdDiff;

        for (int i = 0; i < n; i++)
        {
            // z uses the full-sample bias and SD. Example: bias 1, SD 2 and difference 8 give z =
            // 3.5, which is flagged.
            double z = Math.Abs(diffs[i] - meanDiff) / sdDiff;
            if (z > 3.0)
            {
                // Index is 1-based within the valid pairs after listwise deletion, so it can
                // differ from the raw row number when rows were dropped.
                result.Outliers.Add(new OutlierEntry
                {
                    Index = i + 1,
                    MeanValue = means[i],
                    Difference = diffs[i],
                    ZScore = z
                });
            }
        }

        // Compute limits without outliers
        if (result.Outliers.Count > 0)
        {
            var cleanDiffs = new List<double>();
            for (int i = 0; i < n; i++)
            {
                // Keeps exactly the pairs not flagged above, since at most 3 SD is the complement
                // of z > 3.
                if (Math.Abs(diffs[i] - meanDiff) <= threeSD)
                    cleanDiffs.Add(diffs[i]);
            }
            // The reduced limits need at least three remaining differences; otherwise they are not
            // set.
            if (cleanDiffs.Count >= 3)
            {
                double cleanMean = cleanDiffs.Average();
                double cleanSD = Math.Sqrt(cleanDiffs.Sum(d => (d - cleanMean) * (d - cleanMean)) / (cleanDiffs.Count - 1));
                result.LoAWithoutOutliers_Upper = cleanMean + zMult * cleanSD;
                result.LoAWithoutOutliers_Lower = cleanMean - zMult * cleanSD;
            }
        }
    }

    // ═══════════════════════════════════════════════════════════
    // Sample Size Estimation (simple width-based)
    // Required n such that the half-width of the LoA CI ≤ some desired precision.
    // Precision = 0.5 SD_d
    // n = 3 · z_{α/2}² · SD_d² / precision²
    // ═══════════════════════════════════════════════════════════
    private void ComputeSampleSizeEstimation(double sdDiff, double seLoA, double z, double alpha, BlandAltmanResult result)
    {
        // Desired precision: 0.5 * SD_d
        double precision = 0.5 * sdDiff;
        // A zero SD gives no estimate.
        if (precision <= 0) return;

        double zAlpha = Normal.InvCDF(0, 1, 1 - alpha / 2.0);
        // Because precision is 0.5 sdDiff, sdDiff cancels and requiredN = 12 z². Alpha 0.05 gives
        // 12 * 3.84, about 46.1, rounded up to 47.
        double requiredN = (zAlpha * zAlpha) * 3.0 * sdDiff * sdDiff / (precision * precision);
        result.NNeededForWidth = (int)Math.Ceiling(requiredN);
    }

    // ═══════════════════════════════════════════════════════════
    // Extended ICC (with CI)
    // ═══════════════════════════════════════════════════════════
    private void ComputeExtendedICC(double msR, double msC, double msE, int n, BlandAltmanResult result)
    {
        // Agreement form (msR - msE) / (msR + msE + 2(msC - msE)/n), with 2 the number of columns;
        // a non-positive denominator gives 0 and the result is clamped to -1 through 1.
        double denom = msR + msE + 2.0 * (msC - msE) / n;
        double icc = denom > 0 ? (msR - msE) / denom : 0;
        result.ICC_Agreement = Math.Max(-1, Math.Min(1, icc));

        // CI using F-distribution (Shrout & Fleiss 1979)
        if (n > 2 && msE > 0)
        {
            // F = msR / msE with n - 1 degrees of freedom on both sides; F is divided by the 0.975
            // and 0.025 F quantiles and each bound is mapped through (F - 1) / (F + 1), then
            // clamped to -1 and 1.
            double F = msR / msE;
            double dfR = n - 1, dfE = n - 1;
            try
            {
                var fDist = new FisherSnedecor(dfR, dfE);
                double FLow = F / fDist.InverseCumulativeDistribution(0.975);
                double FUp = F / fDist.InverseCumulativeDistribution(0.025);
                result.ICC_CILower = Math.Max(-1, (FLow - 1) / (FLow + 1));
                result.ICC_CIUpper = Math.Min(1, (FUp - 1) / (FUp + 1));
            }
            catch (Exception ex) { _logger.LogWarning(ex, "ICC confidence interval computation failed"); }
        }
    }

    // ═══════════════════════════════════════════════════════════
    // Tolerance Interval
    // ═══════════════════════════════════════════════════════════
    private void ComputeToleranceInterval(double[] diffs, int n, double mean, double sd, BlandAltmanResult result)
    {
        // Default: 95% confidence of covering 95% of population
        double beta = 0.95;
        // Beta is the covered proportion and gamma the confidence; both are fixed here rather than
        // read from the parameter.
        double gamma = 0.95;

        result.ToleranceBeta = beta;
        result.ToleranceGamma = gamma;

        // Two-sided normal quantile for the tolerance factor k2
        double zBeta = Normal.InvCDF(0, 1, 0.5 * (1 + beta));

        try
        {
            // k2 = z_beta * sqrt((n - 1)(1 + 1/n) / d), with d the chi-square quantile at 1 -
            // gamma on n - 1 df. Example: n = 30 gives about 1.96 * sqrt(29.97 / 17.71), roughly
            // 2.55, wider than the 1.96 of the limits.
            double d = new ChiSquared(n - 1).InverseCumulativeDistribution(1 - gamma);
            double k2 = zBeta * Math.Sqrt((n - 1.0) * (1.0 + 1.0 / n) / d);
            result.ToleranceUpper = mean + k2 * sd;
            result.ToleranceLower = mean - k2 * sd;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Tolerance interval computation failed"); }
    }

    // ═══════════════════════════════════════════════════════════
    // Assumption Summary Table
    // ═══════════════════════════════════════════════════════════
    private static void GenerateAssumptionSummary(BlandAltmanResult result, int n)
    {
        result.AssumptionSummary = [];

        // Normality of differences
        {
            // Three bands: p of at least 0.05 passes, 0.01 up to 0.05 warns, below 0.01 fails.
            // Example: p = 0.03 gives WARN.
            string s = result.ShapiroP >= 0.05 ? "PASS" : (result.ShapiroP >= 0.01 ? "WARN" : "FAIL");
            result.AssumptionSummary.Add(("Normality of Differences", s, $"Shapiro-Wilk p = {result.ShapiroP:F4}"));
        }

        // Homoscedasticity
        if (!double.IsNaN(result.BreuschPaganP))
        {
            // The row is added only when the Breusch-Pagan p is a number.
            string s = result.BreuschPaganP >= 0.05 ? "PASS" : "WARN";
            result.AssumptionSummary.Add(("Homoscedasticity", s, $"Breusch-Pagan p = {result.BreuschPaganP:F4}"));
        }

        // Proportional bias
        {
            // With the proportional-bias test off, p is 1 and this row passes.
            string s = result.PropBiasPValue >= 0.05 ? "PASS" : "WARN";
            result.AssumptionSummary.Add(("No Proportional Bias", s, $"Slope p = {result.PropBiasPValue:F4}"));
        }

        // Outliers
        int nOutliers = result.Outliers?.Count ?? 0;
        {
            // 0 outliers pass, 1 or 2 warn, 3 or more fail; a null list, when detection did not
            // run, counts as 0.
            string s = nOutliers == 0 ? "PASS" : (nOutliers <= 2 ? "WARN" : "FAIL");
            result.AssumptionSummary.Add(("Outliers (|z| > 3)", s, $"{nOutliers} outlier(s) detected"));
        }

        // Sample size
        {
            // n of 100 or more passes, 30 to 99 warns, under 30 fails; n = 50 gives WARN.
            string s = n >= 100 ? "PASS" : (n >= 30 ? "WARN" : "FAIL");
            result.AssumptionSummary.Add(("Sample Size", s, $"N = {n} (recommend ≥ 30)"));
        }
    }

    // ═══════════════════════════════════════════════════════════
    // APA interpretation text generation
    // ═══════════════════════════════════════════════════════════
    private static void GenerateAPAText(BlandAltmanResult result, BlandAltmanParameter param)
    {
        const string pctSym = "%";
        const string dot = ".";
        // The percent sign is appended to the bias and the upper limit only in percentage mode.
        var suffix = result.IsPercentage ? pctSym : string.Empty;

        var sb = new StringBuilder();

        // The invariant culture keeps a decimal point in the numbers whatever the system locale
        // is.
        sb.Append(CultureInfo.InvariantCulture,
            $"Bland-Altman analysis (N = {result.N}) showed a mean difference of ");
        sb.Append(CultureInfo.InvariantCulture,
            $"{result.MeanDifference:F2}{suffix} ");
        sb.Append(CultureInfo.InvariantCulture,
            $"(95% CI [{result.BiasCI_Lower:F2}, {result.BiasCI_Upper:F2}])");

        // Bias p is printed with four decimals when below Alpha and with two otherwise, the same
        // rule GenerateInterpretation uses.
        if (result.BiasPValue < param.Alpha)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $", indicating significant bias (t = {result.BiasT:F2}, p = {result.BiasPValue:F4})");
        }
        else
        {
            sb.Append(CultureInfo.InvariantCulture,
                $", indicating no significant bias (p = {result.BiasPValue:F2})");
        }

        sb.Append(CultureInfo.InvariantCulture,
            $". Limits of agreement ranged from {result.LowerLoA:F2} to {result.UpperLoA:F2}{suffix}");
        sb.Append(CultureInfo.InvariantCulture,
            $", ICC = {result.ICC:F3}");

        // CCC is mentioned only when it holds a number.
        if (!double.IsNaN(result.CCC))
        {
            sb.Append(CultureInfo.InvariantCulture,
                $", CCC = {result.CCC:F3}");
        }

        sb.Append(dot);

        // Compared with the parameter's Alpha; with the test off p is 1 and nothing is added.
        if (result.PropBiasPValue < param.Alpha)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $" Proportional bias was detected (slope = {result.PropBiasSlope:F3}, p = {result.PropBiasPValue:F4}).");
        }

        result.APAText = sb.ToString();
    }

    // ═══════════════════════════════════════════════════════════
    // Omnibus summary
    // ═══════════════════════════════════════════════════════════
    private static void GenerateOmnibusSummary(BlandAltmanResult result)
    {
        result.OmnibusSummary = [];
        // N is formatted with the invariant culture; the other values use four decimals.
        result.OmnibusSummary.Add(("N", result.N.ToString(CultureInfo.InvariantCulture)));
        result.OmnibusSummary.Add(("Bias", $"{result.MeanDifference:F4}"));
        result.OmnibusSummary.Add(("SD", $"{result.SDDifference:F4}"));
        result.OmnibusSummary.Add(("Lower LoA", $"{result.LowerLoA:F4}"));
        result.OmnibusSummary.Add(("Upper LoA", $"{result.UpperLoA:F4}"));
        result.OmnibusSummary.Add(("Bias p", $"{result.BiasPValue:F4}"));
        result.OmnibusSummary.Add(("Pearson r", $"{result.PearsonR:F4}"));
        result.OmnibusSummary.Add(("ICC", $"{result.ICC:F4}"));
        if (!double.IsNaN(result.CCC)) result.OmnibusSummary.Add(("CCC", $"{result.CCC:F4}"));
        result.OmnibusSummary.Add(("Shapiro p", $"{result.ShapiroP:F4}"));
        // The outlier row appears only when DetectOutliers has created the list.
        if (result.Outliers != null)
            result.OmnibusSummary.Add(("Outliers", result.Outliers.Count.ToString(CultureInfo.InvariantCulture)));
    }

    // ═══════════════════════════════════════════════════════════
    // Diagnostic plot data
    // ═══════════════════════════════════════════════════════════
    private static void GenerateDiagnosticPlotData(double[] diffs, int n, BlandAltmanResult result)
    {
        // Sort diffs for Q-Q
        double[] sortedDiffs = (double[])diffs.Clone();
        // A sorted copy keeps diffs in pair order.
        Array.Sort(sortedDiffs);
        result.QQObserved = sortedDiffs;

        result.QQExpected = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Expected normal quantiles at (i + 0.5) / n; n = 4 uses 0.125, 0.375, 0.625 and
            // 0.875.
            double p = (i + 0.5) / n;
            result.QQExpected[i] = Normal.InvCDF(0, 1, p);
        }

        // Histogram: Sturges-style binning
        int binCount = (int)Math.Ceiling(Math.Log(n, 2)) + 1;
        // The bin count is ceil(log2 n) + 1 with a floor of 5. Example: n = 20 gives 6 bins; n = 8
        // gives 4, raised to 5.
        if (binCount < 5) binCount = 5;
        double bMin = sortedDiffs[0];
        double bMax = sortedDiffs[n - 1];
        double binWidth = (bMax - bMin) / binCount;
        // When all differences are equal the width would be 0, so 1 is used and every value falls
        // in the first bin.
        if (binWidth <= 0) binWidth = 1.0;

        result.HistogramBinWidth = binWidth;
        result.HistogramMin = bMin;
        result.HistogramBins = new int[binCount];
        for (int i = 0; i < n; i++)
        {
            int b = (int)((sortedDiffs[i] - bMin) / binWidth);
            // The maximum value maps exactly to index binCount, so it is moved into the last bin.
            if (b >= binCount) b = binCount - 1;
            result.HistogramBins[b]++;
        }
    }

    // ═══════════════════════════════════════════════════════════
    // Reproduction code (R/Python)
    // ═══════════════════════════════════════════════════════════
    private static void GenerateReproductionCode(BlandAltmanResult result, BlandAltmanParameter param)
    {
        // The fallback names apply only when a method name is null.
        string nameA = result.MethodAName ?? "Method_A";
        string nameB = result.MethodBName ?? "Method_B";

        // The column names go into a commented read line; the Passing-Bablok and Deming lines
        // follow the option flags, whether or not those steps succeeded.
        result.RCode =
            "# R Reproduction Code for Bland-Altman\n" +
            "library(blandr)\n" +
            "library(irr)\n" +
            "# data <- read.csv('data.csv')\n" +
            $"# a <- data${nameA}; b <- data${nameB}\n" +
            "ba <- blandr.statistics(a, b)\n" +
            "blandr.draw(a, b, ciDisplay = TRUE)\n" +
            "icc(cbind(a, b), model = 'twoway', type = 'agreement')\n" +
            (param.IncludePassingBablok ? "library(mcr)\nreg <- mcreg(a, b, method.reg = 'PaBa')\nprintSummary(reg)\n" : "") +
            (param.IncludeDeming ? "dem <- mcreg(a, b, method.reg = 'Deming')\nprintSummary(dem)\n" : "");

        // The Python text does not depend on names or flags.
        result.PythonCode =
            "# Python Reproduction Code for Bland-Altman\n" +
            "import numpy as np\n" +
            "import pyCompare\n" +
            "import pingouin as pg\n" +
            "# a, b = np.array([...]), np.array([...])\n" +
            "pyCompare.blandAltman(a, b, title='Bland-Altman')\n" +
            "icc = pg.intraclass_corr(data=df, targets='subject', raters='method', ratings='value')\n" +
            "print(icc)\n";
    }

    // ═══════════════════════════════════════════════════════════
    // Interpretation
    // ═══════════════════════════════════════════════════════════
    private static void GenerateInterpretation(BlandAltmanResult result, BlandAltmanParameter param)
    {
        var sb = new StringBuilder();

        // Same Alpha-based test and p formatting as the APA text.
        if (result.BiasPValue < param.Alpha)
            sb.AppendLine(CultureInfo.InvariantCulture, $"Systematic bias detected: the mean difference ({result.MeanDifference:F3}) is significantly different from zero (p = {result.BiasPValue:F4}).");
        else
            sb.AppendLine(CultureInfo.InvariantCulture, $"No systematic bias: the mean difference ({result.MeanDifference:F3}) is not significantly different from zero (p = {result.BiasPValue:F2}).");

        // The spread is upper minus lower limit, that is 2 z sdDiff. Example: z = 1.96 and sdDiff
        // = 5 give 19.6 units.
        double spread = result.UpperLoA - result.LowerLoA;
        sb.AppendLine(CultureInfo.InvariantCulture, $"The limits of agreement span {spread:F3} units ({result.LowerLoA:F3} to {result.UpperLoA:F3}).");

        if (result.PropBiasPValue < param.Alpha)
            sb.AppendLine("Proportional bias is present — the difference between methods changes with measurement magnitude.");

        // The normality and heteroscedasticity lines use a fixed 0.05, not Alpha.
        if (result.ShapiroP < 0.05)
            sb.AppendLine("Differences are NOT normally distributed — consider non-parametric LoA or percentage mode.");

        if (!double.IsNaN(result.BreuschPaganP) && result.BreuschPaganP < 0.05)
            sb.AppendLine("Heteroscedasticity detected — variability changes with magnitude. Consider percentage or log-transformed analysis.");

        if (!double.IsNaN(result.CCC))
        {
            // At least 0.99 is almost perfect, 0.95 substantial, 0.9 moderate, anything lower
            // poor. Example: 0.97 is substantial.
            string grade = result.CCC >= 0.99 ? "almost perfect" : (result.CCC >= 0.95 ? "substantial" : (result.CCC >= 0.9 ? "moderate" : "poor"));
            sb.AppendLine(CultureInfo.InvariantCulture, $"Lin's CCC = {result.CCC:F3} ({grade} concordance).");
        }

        // Clinical acceptance band
        bool bothSet = param.AcceptableLimitUpper != 0 || param.AcceptableLimitLower != 0;
        // If either asymmetric limit is non-zero, both are used as given; otherwise a positive
        // AcceptableLimit gives a symmetric band. Example: AcceptableLimit = 5 with both others
        // zero gives -5 to 5; AcceptableLimitUpper = 10 alone gives 0 to 10.
        double upper = bothSet ? param.AcceptableLimitUpper : (param.AcceptableLimit > 0 ? param.AcceptableLimit : double.NaN);
        double lower = bothSet ? param.AcceptableLimitLower : (param.AcceptableLimit > 0 ? -param.AcceptableLimit : double.NaN);

        // A band is applied only when both ends are numbers and upper exceeds lower; otherwise the
        // acceptance fields are left as they were and no verdict is written.
        if (!double.IsNaN(upper) && !double.IsNaN(lower) && upper > lower)
        {
            result.HasClinicalAcceptance = true;
            result.ClinicalAcceptanceUpper = upper;
            result.ClinicalAcceptanceLower = lower;
            result.LoAWithinAcceptance = result.UpperLoA <= upper && result.LowerLoA >= lower;
            // This stricter check compares the outer CI ends of the limits with the band; the
            // written verdict uses only the limits themselves.
            result.LoACIWithinAcceptance = result.UpperLoA_CI_Upper <= upper && result.LowerLoA_CI_Lower >= lower;

            if (result.LoAWithinAcceptance)
                sb.AppendLine("Methods can be used interchangeably (LoA within acceptable limits).");
            else
                sb.AppendLine("Methods CANNOT be used interchangeably (LoA exceed acceptable limits).");
        }

        // TrimEnd drops the final line break.
        result.InterpretationText = sb.ToString().TrimEnd();
    }

    // ─── Helper ───
    private static double StdDev(double[] arr)
    {
        double m = arr.Average();
        // Sample SD with n - 1; used for the Passing-Bablok intercept interval.
        return Math.Sqrt(arr.Sum(x => (x - m) * (x - m)) / (arr.Length - 1));
    }
}
