/*
 * Runs a one-sample or two-group location test chosen from the boolean flags on TTestParameter and
 * puts it in one TTestResult together with a set of optional extras. PerformTTest first picks one
 * branch: one-sample, pooled or Welch unpaired, Mann-Whitney, ratio-paired, paired t or paired
 * Wilcoxon, and hands the core statistics to TTestComputation, MannWhitneyComputation or
 * WilcoxonSignedRankComputation. It then runs the F, normality, variance, Bayesian, permutation,
 * Yuen, Cliff's delta, influence, power and text steps in a fixed order. Later steps read fields
 * written by earlier ones, for example CohensD before power and PostHocPower before warnings and
 * the summary, so the order matters. Paired branches with unequal lengths clear parameter.Paired
 * and make a recursive call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using Dortetro.Analysis.Enums;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.TTest;

/// <summary>
/// Has no instance state; its only field is the static logger. PerformTTest does write to its
/// argument: the paired branches clear parameter.Paired before rerouting, so concurrent calls on
/// one parameter object would see that flag change.
/// </summary>
public class TTestManager
{
    // Non-critical catches below record a debug log; caller-visible behaviour is unchanged.
    private static readonly ILogger<TTestManager> _logger = LogHost.For<TTestManager>();

    /// <summary>
    /// Performs a statistical TTest based on the user-specified parameter.
    /// The method determines which type of TTest is appropriate based on the properties of the given parameter.
    /// The result of the calculation includes:
    /// - Size of the two samples (sample size).
    /// - Critical T-value for the hypothesis test.
    /// - Probability value (p-value) of the hypothesis test.
    /// - Result of the hypothesis test.
    /// </summary>
    /// <param name="parameter">Parameter class for the TTest, defining the type and assumptions of the test.</param>
    /// <returns>A result object containing all essential outcomes of the calculation.</returns>
    public TTestResult PerformTTest(TTestParameter parameter)
    {
        // A new result object for each call. The recursive calls in the paired branches build and
        // return their own result instead.
        TTestResult tTestResult = new TTestResult();
        // Defaults to exact. Only the rank-based branches (Wilcoxon and Mann-Whitney) overwrite
        // this with what their computation reports.
        tTestResult.IsExact = true;

        // One-sample parametric branch, computed inline rather than delegated. Example: Data1 =
        // {2, 4, 6} and ReferenceValue = 3 give mean 4, squared deviations 4 + 0 + 4 = 8, SD =
        // sqrt(8/2) = 2, SE = 2/sqrt(3) ≈ 1.155 and t ≈ 0.866 on 2 degrees of freedom. With a
        // single value the SD is 0/0, which is NaN in double arithmetic, so t and p are NaN as
        // well.
        if (parameter.OneSample && parameter.AssumeNormalDistribution)
        {
            #region Perform one sample T test
            // Perform one sample T test
            // Array
            double[] values = parameter.Data1;

            // Value that should equal the mean
            double compareValue = parameter.ReferenceValue;
            int n = values.Length;

            // Calc mean
            double mean = values.Average();

            // Std deviation
            double sampleStdDev = System.Math.Sqrt(values.Sum(x => (x - mean) * (x - mean)) / (n - 1));
            double stdErrMean = sampleStdDev / System.Math.Sqrt(n);

            // T value
            double tValue = (mean - compareValue) / stdErrMean;

            // Degrees of freedom
            int df = n - 1;

            // A standard Student t (location 0, scale 1) serves both the p-value and the critical
            // value of the interval.
            var t = new StudentT(0, 1, df);

            double pValue;
            // Only TwoTailed doubles the upper tail of |t|. Every other HypothesisType value is
            // treated as the upper one-sided alternative, mean above ReferenceValue, so a negative
            // t gives a p above 0.5.
            if (parameter.HypothesisType == HypothesisType.TwoTailed)
            {
                // 2-tailed test
                pValue = 2 * (1 - t.CumulativeDistribution(System.Math.Abs(tValue)));
            }
            else
            {
                // 1-tailed test (up)
                pValue = 1 - t.CumulativeDistribution(tValue);
            }


            // ConfidenceLevel is a percentage: 95 gives alpha = 0.05 and a critical value at the
            // 0.975 quantile. The interval is two-sided whatever HypothesisType is, and this alpha
            // is separate from parameter.Alpha, which drives the reject decision.
            double alpha = 1 - parameter.ConfidenceLevel / 100;

            // Critical t-value calculation via InverseCumulativeDistribution
            double tCritical = t.InverseCumulativeDistribution(1 - alpha / 2);

            // Assignment of results
            tTestResult.TStat = tValue;
            tTestResult.PValue = pValue;
            // Rejection compares p with parameter.Alpha, not with the alpha derived from
            // ConfidenceLevel above.
            tTestResult.RejectHypothesis = pValue < parameter.Alpha;
            // The interval is centred on the sample mean itself, not on the difference between the
            // mean and ReferenceValue.
            tTestResult.ConfidenceIntervalLowerBound = mean - tCritical * stdErrMean;
            tTestResult.ConfidenceIntervalUpperBound = mean + tCritical * stdErrMean;
            #endregion
        }
        else if (parameter.OneSample && !parameter.AssumeNormalDistribution)
        {
            #region Wilcoxon Signed Rank (proper exact/approximate method)
            // Non-normal one-sample case. The signed-rank test runs as a paired test of each value
            // minus ReferenceValue against an all-zero array of the same length, so the paired
            // differences equal those shifted values.
            var differences = parameter.Data1.Select(x => x - parameter.ReferenceValue).ToArray();
            // Differences are compared against a zero baseline
            var zeroBaseline = new double[parameter.Data1.Length];
            bool isTwoSided = parameter.HypothesisType == HypothesisType.TwoTailed;
            var wl = WilcoxonSignedRankComputation.Compute(
                differences, zeroBaseline, isTwoSided, parameter.Alpha);
            // The Wilcoxon computation decides whether the p-value is exact or approximate, and
            // that flag is passed through. In this branch TStat carries W, not a t value.
            tTestResult.IsExact = wl.IsExact;
            tTestResult.TStat = wl.W;
            tTestResult.PValue = wl.PValue;
            tTestResult.RejectHypothesis = wl.Significant;
            #endregion
        }

        // SwapDirection reverses the roles of the samples only in the core test branches that use
        // these arrays, which flips the sign of differences and statistics. Descriptive stats, the
        // F-test, effect sizes, TOST, Bayesian, permutation, Yuen and Cliff's delta below all read
        // Data1 and Data2 in their given order.
        double[] data1Swapped = parameter.SwapDirection ? parameter.Data2 : parameter.Data1;
        double[] data2Swapped = parameter.SwapDirection ? parameter.Data1 : parameter.Data2;
        // Same rule as in the one-sample branch: any value other than TwoTailed is passed on as
        // one-tailed.
        bool isTwoTailed = parameter.HypothesisType == HypothesisType.TwoTailed;
        // Converted to a fraction here (95 → 0.95) because the two-sample computations take a
        // proportion.
        double confLevel = parameter.ConfidenceLevel / 100;

        // Unpaired t-Test assuming equal variances
        if (!parameter.OneSample && !parameter.Paired && parameter.AssumeNormalDistribution && parameter.AssumeEqualVariances)
        {
            // Pooled-variance Student test: the third argument, true, asks TwoSample to assume
            // equal variances. The two unpaired-normal blocks are mutually exclusive on
            // AssumeEqualVariances, so exactly one of them runs for unpaired normal data.
            var output = TTestComputation.TwoSample(data1Swapped, data2Swapped, true, isTwoTailed, parameter.Alpha, confLevel);

            tTestResult.ConfidenceIntervalLowerBound = output.CILower;
            tTestResult.ConfidenceIntervalUpperBound = output.CIUpper;
            tTestResult.TStat = output.Statistic;
            tTestResult.PValue = output.PValue;
            tTestResult.RejectHypothesis = output.Significant;
        }

        // Unpaired t-Test not assuming equal variances
        if (!parameter.OneSample && !parameter.Paired && parameter.AssumeNormalDistribution && !parameter.AssumeEqualVariances)
        {
            // Same call with equal variances off. The returned degrees of freedom are stored as
            // WelchDF, while the shared DegreesOfFreedom set near the end stays n1 + n2 − 2.
            var output = TTestComputation.TwoSample(data1Swapped, data2Swapped, false, isTwoTailed, parameter.Alpha, confLevel);

            tTestResult.ConfidenceIntervalLowerBound = output.CILower;
            tTestResult.ConfidenceIntervalUpperBound = output.CIUpper;
            tTestResult.TStat = output.Statistic;
            tTestResult.PValue = output.PValue;
            tTestResult.RejectHypothesis = output.Significant;
            // Welch-specific T-test values
            tTestResult.WelchTValue = output.Statistic;
            tTestResult.WelchPValue = output.PValue;
            tTestResult.WelchDF = output.DegreesOfFreedom;
        }

        // Mann-Whitney-U Test
        if (!parameter.OneSample && !parameter.Paired && !parameter.AssumeNormalDistribution)
        {
            // Mann-Whitney branch for unpaired non-normal data. U, its p-value and the exactness
            // flag come from MannWhitneyComputation, and the same p-value is copied into both
            // MannWhitneyP and MannWhitneyPApprox.
            var mwOut = MannWhitneyComputation.Compute(
                data1Swapped, data2Swapped, isTwoTailed, parameter.Alpha);

            tTestResult.IsExact = mwOut.IsExact;
            tTestResult.TStat = mwOut.U;
            tTestResult.PValue = mwOut.PValue;
            tTestResult.RejectHypothesis = mwOut.Significant;
            tTestResult.MannWhitneyU = mwOut.U;
            tTestResult.MannWhitneyP = mwOut.PValue;
            tTestResult.MannWhitneyPApprox = mwOut.PValue;

            // Descriptive differences between medians
            var sortedS1 = data1Swapped.OrderBy(x => x).ToArray();
            var sortedS2 = data2Swapped.OrderBy(x => x).ToArray();
            // Difference of the two sample medians, first minus second after any swap. MedianOf
            // needs sorted input, hence the OrderBy copies, which also leave the caller's arrays
            // untouched.
            tTestResult.DiffBetweenMedians = MedianOf(sortedS1) - MedianOf(sortedS2);

            // Hodges-Lehmann estimator: median of pairwise differences
            var pairDiffs = new List<double>(data1Swapped.Length * data2Swapped.Length);
            // Builds every one of the n1·n2 cross-sample differences, so memory and time grow with
            // the product. For example, 3 and 4 values give 12 differences, and the estimate is
            // the mean of the 6th and 7th after sorting.
            for (int i = 0; i < data1Swapped.Length; i++)
            {
                for (int j = 0; j < data2Swapped.Length; j++)
                {
                    pairDiffs.Add(data1Swapped[i] - data2Swapped[j]);
                }
            }
            // MedianOf assumes ascending order, so this sort has to come before it.
            pairDiffs.Sort();
            tTestResult.HodgesLehmann = MedianOf(pairDiffs.ToArray());
        }

        // Ratio paired t-Test
        if (!parameter.OneSample && parameter.Paired && parameter.AssumeNormalDistribution && parameter.RatioPaired)
        {
            // Log-ratios require positive control and experimental values.
            // Skip pairs where either value is zero or negative.
            double[] logRatioSource1 = parameter.SwapDirection ? parameter.Data2 : parameter.Data1;
            // Ratios are taken as second over first after any swap, so a value that doubles from
            // Data1 to Data2 gives a log-ratio of +ln 2.
            double[] logRatioSource2 = parameter.SwapDirection ? parameter.Data1 : parameter.Data2;
            // Pairs are matched by index and only up to the shorter array; any extra values in the
            // longer array are ignored.
            int pairCount            = Math.Min(logRatioSource1.Length, logRatioSource2.Length);
            var validLogRatios       = new List<double>(pairCount);
            for (int i = 0; i < pairCount; i++)
            {
                // Example: Data1 = {1, 2, 0} and Data2 = {2, 4, 5} drop the third pair because of
                // the zero. That leaves log(2/1) and log(4/2), both ln 2, and a warning that 1
                // pair was excluded with n = 2.
                if (logRatioSource1[i] <= 0 || logRatioSource2[i] <= 0) continue;
                validLogRatios.Add(Math.Log(logRatioSource2[i] / logRatioSource1[i]));
            }
            int validPairs = validLogRatios.Count;
            if (validPairs < pairCount)
            {
                // ??= keeps any warnings already attached to this result and creates the list only
                // when none exists.
                tTestResult.ValidationWarnings ??= new List<string>();
                tTestResult.ValidationWarnings.Add(
                    $"Ratio paired t-test: {pairCount - validPairs} pair(s) with " +
                    $"zero/negative values excluded (log-ratio undefined); n = {validPairs}.");
            }

            // With fewer than two usable ratios there is no variance to estimate, so the branch
            // returns early with NaN statistics and DegreesOfFreedom clamped to at least 0. The
            // early return skips every later step, including effect sizes, the F-test, descriptive
            // statistics and ComputeValidationWarnings.
            if (validPairs < 2)
            {
                tTestResult.ValidationWarnings ??= new List<string>();
                tTestResult.ValidationWarnings.Add(
                    "Ratio paired t-test not computable: fewer than 2 pairs with positive values in both samples.");
                tTestResult.TStatistic           = double.NaN;
                tTestResult.DegreesOfFreedom     = Math.Max(0, validPairs - 1);
                tTestResult.PValue               = double.NaN;
                tTestResult.RejectHypothesis     = false;
                tTestResult.ConfidenceIntervalLowerBound = double.NaN;
                tTestResult.ConfidenceIntervalUpperBound = double.NaN;
                return tTestResult;
            }

            double[] logRatios = validLogRatios.ToArray();

            double meanLR = logRatios.Average();
            // Sample variance of the log-ratios with divisor n − 1, so at least two ratios are
            // needed, as checked above.
            double varLR  = logRatios.Sum(v => (v - meanLR) * (v - meanLR)) / (validPairs - 1);
            double sdLR   = Math.Sqrt(varLR);
            double seLR   = sdLR / Math.Sqrt(validPairs);

            // Near-zero standard error: log-ratios are (nearly) identical.
            // All ratios equal → t is effectively zero (no evidence of difference).
            //   Identical pairs (SE relative to mean ~ 0) → t ≈ 0, p ≈ 1.
            double tVal;
            // Three cases. A usable standard error gives the ordinary t. A standard error at or
            // below 1e-15 with a mean log-ratio within 1e-12 of zero means all ratios equal 1, so
            // t is set to 0. Identical ratios away from 1 leave t as NaN. In the example above
            // both log-ratios are ln 2, so SE is 0, the mean is about 0.693 and t is NaN.
            if (seLR > 1e-15)
                tVal = meanLR / seLR;
            else if (Math.Abs(meanLR) <= 1e-12)
                tVal = 0.0;
            else
                tVal = double.NaN;

            int df = validPairs - 1;
            double pVal;
            try
            {
                // Two-sided values are capped at 1. The one-sided case uses the upper tail, that
                // is, the alternative that the second sample is larger relative to the first. Any
                // exception from the helpers becomes a NaN p-value and a debug log entry.
                pVal = parameter.HypothesisType == HypothesisType.TwoTailed
                    ? Math.Min(1.0, PValueHelpers.TwoSidedStudentT(tVal, df))
                    : PValueHelpers.UpperTailStudentT(tVal, df);
            }
            catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to compute p-value from Student-t distribution"); pVal = double.NaN; }

            // The interval level comes from ConfidenceLevel. If InvCDF throws, tCritical stays 0
            // and both bounds collapse onto the geometric mean.
            double alphaRT   = 1 - parameter.ConfidenceLevel / 100;
            double tCritical = 0;
            try { tCritical = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, df, 1 - alphaRT / 2); }
            catch (Exception fe) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, fe, "Failed to compute critical t-value for CI"); }

            // The interval is built on the log scale and exponentiated, so it bounds the ratio,
            // not the difference, and is asymmetric around it. Example: ratios 2 and 8 have a mean
            // log of (0.693 + 2.079)/2 ≈ 1.386 and a geometric mean of e^1.386 = 4.
            double geoMean    = Math.Exp(meanLR);
            double ciLower    = Math.Exp(meanLR - tCritical * seLR);
            double ciUpper    = Math.Exp(meanLR + tCritical * seLR);

            // Effect-size r² = t²/(t²+df)
            double r2 = (tVal * tVal) / (tVal * tVal + df);

            // Example of the r² above: t = 2 with df = 4 gives 4 / (4 + 4) = 0.5, and a NaN t
            // makes r² NaN. TStatistic and DegreesOfFreedom are set here because the shared block
            // near the end skips the ratio-paired case.
            tTestResult.TStatistic     = tVal;
            tTestResult.DegreesOfFreedom = df;
            tTestResult.PValue         = pVal;
            // A NaN p-value compares false, so an undefined p does not reject.
            tTestResult.RejectHypothesis = pVal < parameter.Alpha;
            tTestResult.ConfidenceIntervalLowerBound = ciLower;
            tTestResult.ConfidenceIntervalUpperBound = ciUpper;
            tTestResult.RatioPairedGeoMean           = geoMean;
            tTestResult.RatioPairedR2                = r2;
            tTestResult.RatioPairedSDLogRatios       = sdLR;
            tTestResult.RatioPairedSELogRatios       = seLR;
        }

        // Paired t-Test
        else if (!parameter.OneSample && parameter.Paired && parameter.AssumeNormalDistribution)
        {
            if (parameter.Data1.Length != parameter.Data2.Length)
            {
                // Paired is cleared on the caller's object for the recursive call, which routes the
                // same parameter into the unpaired branches, and is restored afterwards. The warning
                // is added to the result of that call.
                parameter.Paired = false;
                // Paired is false and the other flags are unchanged, so the recursive call lands
                // in one of the unpaired normal branches and runs every optional step itself. The
                // tTestResult built so far in this call is discarded.
                TTestResult unpairedResult = PerformTTest(parameter); // unpaired t-test calculation
                parameter.Paired = true;
                unpairedResult.ValidationWarnings ??= new List<string>();
                unpairedResult.ValidationWarnings.Add(
                    $"Paired test not possible (n₁={parameter.Data1.Length} ≠ n₂={parameter.Data2.Length}). Switched to unpaired t-Test.");
                // Returning here skips the rest of this call, so the optional steps are not run
                // twice.
                return unpairedResult;
            }

            double[] pairedData1 = parameter.SwapDirection ? parameter.Data2 : parameter.Data1;
            double[] pairedData2 = parameter.SwapDirection ? parameter.Data1 : parameter.Data2;
            // The paired computation gets the confidence level as a fraction, like the unpaired
            // ones.
            var output = TTestComputation.Paired(pairedData1, pairedData2, isTwoTailed, parameter.Alpha, parameter.ConfidenceLevel / 100);

            tTestResult.ConfidenceIntervalLowerBound = output.CILower;
            tTestResult.ConfidenceIntervalUpperBound = output.CIUpper;
            tTestResult.TStat = output.Statistic;
            tTestResult.PValue = output.PValue;
            tTestResult.RejectHypothesis = output.Significant;
            // Spearman correlation is added to paired t results as well as to Wilcoxon results. It
            // is skipped inside for fewer than 3 pairs.
            ComputeSpearmanCorrelation(pairedData1, pairedData2, tTestResult);
            try
            {
                // A companion signed-rank test on the same pairs. It fills only the Wilcoxon
                // fields, not TStat or PValue, and an exception leaves those fields unset by this
                // call, with no log entry.
                var wOut = WilcoxonSignedRankComputation.Compute(
                    pairedData1, pairedData2, isTwoTailed, parameter.Alpha);
                tTestResult.WilcoxonW = wOut.W;
                tTestResult.WilcoxonP = wOut.PValue;
                tTestResult.WilcoxonPApprox = wOut.PValue;
            }
            catch { }
        }

        // Wilcoxon signed-rank test for paired samples — with correct exact/approx
        if (!parameter.OneSample && parameter.Paired && !parameter.AssumeNormalDistribution)
        {
            // With unequal lengths, Paired is cleared and the call recurses into the Mann-Whitney
            // branch. Unlike the parametric paired branch, Paired is not set back, so the caller's
            // parameter leaves with Paired false. The result returned is the one built by the
            // recursive call.
            if (parameter.Data1.Length != parameter.Data2.Length)
            {
                parameter.Paired = false;
                tTestResult.ValidationWarnings ??= new List<string>();
                tTestResult.ValidationWarnings.Add(
                    $"Paired test not possible (n₁={parameter.Data1.Length} ≠ n₂={parameter.Data2.Length}). Switched to unpaired Mann-Whitney-U-Test.");
                return PerformTTest(parameter); // Mann-Whitney unpaired test
            }

            double[] wilcoxonData1 = parameter.SwapDirection ? parameter.Data2 : parameter.Data1;
            double[] wilcoxonData2 = parameter.SwapDirection ? parameter.Data1 : parameter.Data2;

            // W, p, exactness and significance come from WilcoxonSignedRankComputation, and the
            // p-value is copied into both WilcoxonP and WilcoxonPApprox.
            var wilOut = WilcoxonSignedRankComputation.Compute(
                wilcoxonData1, wilcoxonData2, isTwoTailed, parameter.Alpha);

            tTestResult.IsExact = wilOut.IsExact;
            tTestResult.TStat = wilOut.W;
            tTestResult.PValue = wilOut.PValue;
            tTestResult.RejectHypothesis = wilOut.Significant;
            tTestResult.WilcoxonW = wilOut.W;
            tTestResult.WilcoxonP = wilOut.PValue;
            tTestResult.WilcoxonPApprox = wilOut.PValue;

            // Differences diffs for subsequent tests
            int minLen = Math.Min(wilcoxonData1.Length, wilcoxonData2.Length);
            // Differences are first minus second after any swap. The lengths are equal here, so
            // minLen is just n.
            var diffs = new double[minLen];

            for (int i = 0; i < minLen; i++)
            {
                diffs[i] = wilcoxonData1[i] - wilcoxonData2[i];
            }

            // Cloned so that diffs keeps its pair order for the Pratt, Hodges-Lehmann and AIC
            // steps, while diffsSorted feeds the median and its interval, which need ascending
            // order.
            var diffsSorted = (double[])diffs.Clone();
            Array.Sort(diffsSorted);
            tTestResult.MedianOfDifferences = MedianOf(diffsSorted);

            // DiffBetweenMedians = median(Data1) - median(Data2)
            var sortedWil1 = wilcoxonData1.OrderBy(x => x).ToArray();
            var sortedWil2 = wilcoxonData2.OrderBy(x => x).ToArray();
            // The median of differences and the difference of medians generally differ. For pairs
            // (1,0), (2,5) and (9,3), the differences 1, −3 and 6 have median 1, while the sample
            // medians 2 and 3 differ by −1.
            tTestResult.DiffBetweenMedians = MedianOf(sortedWil1) - MedianOf(sortedWil2);

            // Pratt's Wilcoxon Signed Rank test
            if (parameter.UsePrattMethod)
            {
                // The Pratt variant keeps zero differences in the ranking. It is computed
                // alongside the main result and stored only in the separate Pratt fields.
                ComputePrattWilcoxon(diffs, parameter, tTestResult);
            }

            // Confidence Interval for MoD
            if (parameter.ComputeCIMedianOfDifferences)
            {
                // Receives the sorted copy and, when it falls back to the normal approximation,
                // reads the MedianOfDifferences set above, so it has to run after that assignment.
                ComputeMedianOfDifferencesCI(diffsSorted, parameter.ConfidenceLevel / 100, tTestResult);
            }

            // CI for Difference Between Medians
            if (parameter.ComputeCIDiffBetweenMedians)
            {
                // The estimate and interval are built from Walsh averages of the paired
                // differences and written to both the Hodges-Lehmann and the DiffBetweenMedians
                // interval fields.
                ComputeHodgesLehmann(diffs, parameter.ConfidenceLevel / 100, tTestResult);
            }

            // Model Comparison via AIC
            if (parameter.ComputeModelComparisonAIC)
            {
                // Compares a normal fit with a Laplace fit to the paired differences; it returns
                // without output for fewer than 3 pairs.
                ComputeModelComparisonAIC(wilcoxonData1, wilcoxonData2, diffs, tTestResult);
            }

            // Spearman rank correlation for paired data
            ComputeSpearmanCorrelation(wilcoxonData1, wilcoxonData2, tTestResult);
        }

        // F-Test for equality of variances
        if (parameter.PerformFTest)
        {
            // Computed on the unswapped samples and for whichever test branch ran.
            // Statistics.Variance is the sample variance with divisor n − 1.
            var variance1 = MathNet.Numerics.Statistics.Statistics.Variance(parameter.Data1);
            var variance2 = MathNet.Numerics.Statistics.Statistics.Variance(parameter.Data2);
            var df1 = parameter.Data1.Length - 1;
            var df2 = parameter.Data2.Length - 1;
            double fStat;
            int dfNum, dfDen;
            // The larger variance goes in the numerator so that F ≥ 1. The upper tail is then
            // doubled for a two-sided p and capped at 1. Example: variances 8 and 2 give F = 4,
            // with Data1's degrees of freedom in the numerator.
            if (variance1 >= variance2)
            {
                fStat = variance1 / variance2;
                dfNum = df1; dfDen = df2;
            }
            else
            {
                fStat = variance2 / variance1;
                dfNum = df2; dfDen = df1;
            }
            var pLower = 1 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(dfNum, dfDen, fStat);
            tTestResult.FPValue = Math.Min(1.0, pLower * 2.0);
            tTestResult.FTestStatistic = fStat;

            // Confidence interval for F-value (left-bounded at 0)
            double fAlpha = (1 - parameter.ConfidenceLevel / 100);
            // The interval uses Data1 and Data2 in their given order (df1, df2 and var1/var2), not
            // the larger-over-smaller statistic above. With var1 = 2 and var2 = 8 it brackets
            // 0.25, even though FTestStatistic is 4.
            var fDist = new MathNet.Numerics.Distributions.FisherSnedecor(df1, df2);
            double fLower = fDist.InverseCumulativeDistribution(fAlpha / 2);
            double fUpper = fDist.InverseCumulativeDistribution(1 - fAlpha / 2);
            double fHat = variance1 / variance2;
            tTestResult.FConfidenceInterval = new[] { fHat / fUpper, fHat / fLower };
        }

        // Effect size calculation
        ComputeEffectSizes(parameter, tTestResult);

        // TOST equivalence test
        if (parameter.PerformTOST)
        {
            // TOST runs only when PerformTOST is set, and it returns early for a margin of zero or
            // less.
            ComputeTOST(parameter, tTestResult);
        }

        // Post-hoc power analysis
        ComputePowerAnalysis(parameter, tTestResult);

        // Normality tests (for residuals)
        if (parameter.PerformNormalDistributionTests)
        {
            // Normality is checked on residuals rather than raw values, so a location difference
            // between groups does not show up as non-normality.
            var normParam = new NormalDistributionTests.NormalDistributionTestParameter();
            normParam.Alpha = parameter.Alpha;

            // Calculate residuals depending on test type (one-sample, paired or unpaired):
            // a one-sample test's residuals are its values less their mean.
            if (parameter.OneSample)
            {
                // A one-sample run wraps Data1 in a one-group jagged array, so the N-group
                // overload centres it on its own mean.
                normParam.Residuals = GetResidualsUnpaired([parameter.Data1]);
            }
            else if (!parameter.Paired)
            {
                normParam.Residuals = GetResidualsUnpaired(parameter.Data1, parameter.Data2);
            }
            else
            {
                // Paired residuals are the sorted pairwise differences, not centred; unequal
                // lengths give an empty array.
                normParam.Residuals = GetResidualsPaired(parameter.Data1, parameter.Data2);
            }

            var normResult = new NormalDistributionTests.NormalDistributionTestResult();
            // The result object is created here and filled in place by the computation.
            NormalDistributionTests.NormalDistributionTestComputation.Compute(normParam, normResult, _logger);
            tTestResult.NormalDistributionTestResult = normResult;
            tTestResult.Residuals = normParam.Residuals;
            
        }
        // Variance tests (only for two unpaired samples)
        if (parameter.PerformVarianceTests && !parameter.Paired && !parameter.OneSample)
        {
            // Only for two unpaired groups; the variance-test manager gets the raw samples and
            // Alpha.
            var varSamples = new double[][] { parameter.Data1, parameter.Data2 };
            var varParam = new VarianceTests.VarianceTestParameter(parameter.Alpha, varSamples);
            var varManager = new VarianceTests.VarianceTestManager();
            tTestResult.VarianceTestResult = varManager.PerformVarianceTest(varParam);
        }

        // Populate group statistics for descriptive display
        if (parameter.Data1 != null && parameter.Data1.Length > 0)
        {
            // Descriptives use the unswapped Data1. The level of the mean interval comes from
            // Alpha, or 0.05 when Alpha ≤ 0, not from ConfidenceLevel: Alpha = 0.05 gives the
            // 0.975 t quantile on N1 − 1 degrees of freedom.
            tTestResult.N1 = parameter.Data1.Length;
            tTestResult.Mean1 = parameter.Data1.Average();
            tTestResult.SD1 = parameter.Data1.StandardDeviation();
            tTestResult.SE1 = tTestResult.SD1 / Math.Sqrt(tTestResult.N1);
            var s1Sorted = parameter.Data1.OrderBy(x => x).ToArray();
            // An even N averages the two middle values: {4, 1, 3, 2} sorts to {1, 2, 3, 4} and
            // gives (2 + 3)/2 = 2.5.
            tTestResult.Median1 = tTestResult.N1 % 2 == 0
                ? (s1Sorted[tTestResult.N1 / 2 - 1] + s1Sorted[tTestResult.N1 / 2]) / 2
                : s1Sorted[tTestResult.N1 / 2];
            tTestResult.Min1 = parameter.Data1.Min();
            tTestResult.Max1 = parameter.Data1.Max();
            double alpha1 = parameter.Alpha > 0 ? parameter.Alpha : 0.05;
            double tCrit1 = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, tTestResult.N1 - 1, 1 - alpha1 / 2);
            tTestResult.MeanCILower1 = tTestResult.Mean1 - tCrit1 * tTestResult.SE1;
            tTestResult.MeanCIUpper1 = tTestResult.Mean1 + tCrit1 * tTestResult.SE1;
        }
        if (parameter.Data2 != null && parameter.Data2.Length > 0)
        {
            // Same as for group 1, skipped when Data2 is null or empty.
            tTestResult.N2 = parameter.Data2.Length;
            tTestResult.Mean2 = parameter.Data2.Average();
            tTestResult.SD2 = parameter.Data2.StandardDeviation();
            tTestResult.SE2 = tTestResult.SD2 / Math.Sqrt(tTestResult.N2);
            var s2Sorted = parameter.Data2.OrderBy(x => x).ToArray();
            tTestResult.Median2 = tTestResult.N2 % 2 == 0
                ? (s2Sorted[tTestResult.N2 / 2 - 1] + s2Sorted[tTestResult.N2 / 2]) / 2
                : s2Sorted[tTestResult.N2 / 2];
            tTestResult.Min2 = parameter.Data2.Min();
            tTestResult.Max2 = parameter.Data2.Max();
            double alpha2 = parameter.Alpha > 0 ? parameter.Alpha : 0.05;
            double tCrit2 = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, tTestResult.N2 - 1, 1 - alpha2 / 2);
            tTestResult.MeanCILower2 = tTestResult.Mean2 - tCrit2 * tTestResult.SE2;
            tTestResult.MeanCIUpper2 = tTestResult.Mean2 + tCrit2 * tTestResult.SE2;
        }

        // Set shared fields used by both unpaired and paired paths (the ratio paired path sets its own)
        if (!(!parameter.OneSample && parameter.Paired && parameter.AssumeNormalDistribution && parameter.RatioPaired))
        {
            // Copies TStat into TStatistic for every branch except ratio-paired, which set both
            // itself. DegreesOfFreedom here is the pooled n1 + n2 − 2 for Welch too, and the same
            // count-based value for the rank tests.
            tTestResult.TStatistic = tTestResult.TStat;
            tTestResult.DegreesOfFreedom = parameter.OneSample
                ? parameter.Data1.Length - 1
                : parameter.Paired
                    ? parameter.Data1.Length - 1
                    : parameter.Data1.Length + parameter.Data2.Length - 2;
        }

        // Bayesian t-test
        if (parameter.PerformBayesian && !parameter.OneSample && parameter.Data1 != null && parameter.Data2 != null)
        {
            try
            {
                // Uses the TStat left by the selected branch, so after a Mann-Whitney or Wilcoxon
                // branch it holds U or W, not t. The degrees of freedom are n1 + n2 − 2 whether or
                // not the data are paired.
                int n1 = parameter.Data1.Length;
                int n2 = parameter.Data2.Length;
                double tBayes = tTestResult.TStat;
                int dfBayes = n1 + n2 - 2;

                // Bayes Factor in favour of the alternative — numerical integration over the prior scale
                double n1n2 = n1 * n2 / (double)(n1 + n2);
                double priorScale = System.Math.Sqrt(2) / 2; // √2/2
                const int gaussQuadratureID = 10000;

                double numerator = 0;
                for (int gaussQuadratureSequence = 0; gaussQuadratureSequence < gaussQuadratureID; gaussQuadratureSequence++)
                {
                    // Averages over 10000 midpoints u = (k + 0.5)/10000 of [0, 1]. tan(πu/2) maps
                    // each midpoint onto [0, ∞), and the result is scaled by √2/2 and then
                    // squared. For k = 0 the value before squaring is about tan(0.0000785)·0.707 ≈
                    // 5.6e-5.
                    double theta = System.Math.Tan(System.Math.PI * (gaussQuadratureSequence + 0.5) / gaussQuadratureID / 2.0) * priorScale;
                    theta *= theta;

                    // gTheta and dTheta change with θ. nTheta depends only on t and the degrees of
                    // freedom, so it is the same at every node.
                    double gTheta = System.Math.Pow(1 + n1n2 * theta, -0.5);
                    double dTheta = System.Math.Pow(1 + tBayes * tBayes / (dfBayes * (1 + n1n2 * theta)), -(dfBayes + 1) / 2.0);
                    double nTheta = System.Math.Pow(1 + tBayes * tBayes / dfBayes, -(dfBayes + 1) / 2.0);

                    numerator += gTheta * dTheta / nTheta;
                }
                double bf10 = numerator / gaussQuadratureID;
                // Overflow or an undefined t is reported as NaN rather than infinity, so consumers
                // see a single undefined marker.
                if (double.IsNaN(bf10) || double.IsInfinity(bf10))
                    bf10 = double.NaN;

                tTestResult.BayesFactor10 = bf10;

                // Posterior mean for the location difference
                double sampleMean1 = parameter.Data1.Average();
                double sampleMean2 = parameter.Data2.Average();
                double sampleVar1 = parameter.Data1.Sum(x => (x - sampleMean1) * (x - sampleMean1)) / (n1 - 1);
                double sampleVar2 = parameter.Data2.Sum(x => (x - sampleMean2) * (x - sampleMean2)) / (n2 - 1);
                // The posterior mean and SD are the raw mean difference and its pooled standard
                // error; no shrinkage is applied here.
                double posteriorMean = sampleMean1 - sampleMean2;

                // Posterior SD (pooled standard error of the mean difference)
                double posteriorSD = System.Math.Sqrt(((n1 - 1) * sampleVar1 + (n2 - 1) * sampleVar2) / dfBayes * (1.0 / n1 + 1.0 / n2));

                tTestResult.PosteriorMean = posteriorMean;
                tTestResult.PosteriorSD = posteriorSD;

                // 95% Bayesian Credible Interval
                var zDist = new MathNet.Numerics.Distributions.Normal();
                // The credible interval uses a fixed normal 0.975 quantile (about 1.96), so it is
                // 95% whatever ConfidenceLevel is.
                double z975 = zDist.InverseCumulativeDistribution(0.975);
                tTestResult.CredibleIntervalLower = posteriorMean - z975 * posteriorSD;
                tTestResult.CredibleIntervalUpper = posteriorMean + z975 * posteriorSD;

                // P(Diff > 0)
                var zDistEx = new MathNet.Numerics.Distributions.Normal(posteriorMean, posteriorSD);
                // This is the mass above zero of a normal centred on the difference with the
                // pooled SE: a difference of 1 with SE 1 gives about 0.84.
                tTestResult.PosteriorProbGt0 = 1 - zDistEx.CumulativeDistribution(0);
            }
            catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to compute Bayesian posterior"); }
        }

        // Permutation t-test
        if (parameter.PerformPermutation && !parameter.OneSample && parameter.Data1 != null && parameter.Data2 != null)
        {
            try
            {
                // Fixed seed 42, so the same data and PermutationN give the same p-value on every
                // call.
                var rng = new Random(42);
                int n1 = parameter.Data1.Length;
                int n2 = parameter.Data2.Length;
                int totalN = n1 + n2;
                var combined = parameter.Data1.Concat(parameter.Data2).ToArray();
                double observedDiff = parameter.Data1.Average() - parameter.Data2.Average();
                // A PermutationN of zero or less falls back to 10000 shuffles.
                int nPerm = parameter.PermutationN > 0 ? parameter.PermutationN : 10000;
                int extremeCount = 0;
                for (int b = 0; b < nPerm; b++)
                {
                    // Fisher-Yates shuffle
                    double[] shuffled = (double[])combined.Clone();
                    for (int i = totalN - 1; i > 0; i--)
                    {
                        int j = rng.Next(i + 1);
                        (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
                    }
                    // The first n1 shuffled values form the pseudo first group. Each shuffle works
                    // on a clone, so combined is never reordered.
                    double permDiff = shuffled.Take(n1).Average() - shuffled.Skip(n1).Average();
                    // Two-sided count on the absolute mean difference; equal magnitudes count as
                    // extreme. p is extremeCount / nPerm, so 0 extreme shuffles out of 10000 gives
                    // exactly 0.
                    if (Math.Abs(permDiff) >= Math.Abs(observedDiff)) extremeCount++;
                }
                tTestResult.PermutationPValue = (double)extremeCount / nPerm;
                tTestResult.PermutationCount = nPerm;
            }
            catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to compute permutation t-test"); }
        }

        // Yuen's t-test for trimmed means
        if (parameter.PerformYuen && !parameter.OneSample && parameter.Data1 != null && parameter.Data2 != null)
        {
            try
            {
                // A TrimPercentage of zero or less means 20%. Example: 20% of n = 10 trims
                // floor(2) = 2 values from each end, leaving 6 for the trimmed mean.
                double trimProportion = (parameter.TrimPercentage > 0 ? parameter.TrimPercentage : 20) / 100.0;
                // Copy data before in-place trimming (do not mutate parameter.Data1/Data2).
                var sorted1 = parameter.Data1.OrderBy(x => x).ToArray();
                var sorted2 = parameter.Data2.OrderBy(x => x).ToArray();
                int n1 = sorted1.Length, n2 = sorted2.Length;
                int trimCount1 = (int)Math.Floor(trimProportion * n1);
                int trimCount2 = (int)Math.Floor(trimProportion * n2);
                int trimmedN1 = n1 - 2 * trimCount1;
                int trimmedN2 = n2 - 2 * trimCount2;

                // Trimmed means
                double tMean1 = sorted1.Skip(trimCount1).Take(trimmedN1).Average();
                double tMean2 = sorted2.Skip(trimCount2).Take(trimmedN2).Average();

                // Winsorised variances: replace trimmed values with adjacent retained ones,
                // then compute sample variance using the original n.
                var winsorised1 = (double[])sorted1.Clone();
                // Winsorising: in the example the 2 lowest values become sorted1[2] and the 2
                // highest become sorted1[7]. The variance then divides by n − 1 of the full
                // sample.
                for (int i = 0; i < trimCount1; i++) winsorised1[i] = sorted1[trimCount1];
                for (int i = n1 - trimCount1; i < n1; i++) winsorised1[i] = sorted1[n1 - trimCount1 - 1];
                double wMean1 = winsorised1.Average();
                double wVar1 = winsorised1.Sum(x => (x - wMean1) * (x - wMean1)) / (n1 - 1);

                var winsorised2 = (double[])sorted2.Clone();
                for (int i = 0; i < trimCount2; i++) winsorised2[i] = sorted2[trimCount2];
                for (int i = n2 - trimCount2; i < n2; i++) winsorised2[i] = sorted2[n2 - trimCount2 - 1];
                double wMean2 = winsorised2.Average();
                double wVar2 = winsorised2.Sum(x => (x - wMean2) * (x - wMean2)) / (n2 - 1);

                // Yuen's t formula
                double q1 = (n1 - 1) * wVar1 / (trimmedN1 * (trimmedN1 - 1.0));
                double q2 = (n2 - 1) * wVar2 / (trimmedN2 * (trimmedN2 - 1.0));
                // Each q is the squared standard error of a trimmed mean, (n − 1)·winsorised
                // variance / (h(h − 1)) with h the retained count, so h must be at least 2 for a
                // finite value.
                double yuenDenominator = Math.Sqrt(q1 + q2);
                double yuenT = (tMean1 - tMean2) / yuenDenominator;

                // Welch-Satterthwaite degrees of freedom (Yuen's procedure)
                double yuenSegment1 = (q1 + q2) * (q1 + q2);
                double yuenSegment2 = q1 * q1 / (trimmedN1 - 1.0) + q2 * q2 / (trimmedN2 - 1.0);
                // The degrees of freedom stay fractional and go straight to the two-sided t
                // helper, so Yuen's p is two-sided regardless of HypothesisType.
                double dfY = yuenSegment1 / yuenSegment2;

                double yuenP = PValueHelpers.TwoSidedStudentT(yuenT, dfY);
                tTestResult.YuenT = yuenT;
                tTestResult.YuenDF = dfY;
                tTestResult.YuenP = yuenP;
                tTestResult.TrimmedMean1 = tMean1;
                tTestResult.TrimmedMean2 = tMean2;
            }
            catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to compute Yuen's trimmed means t-test"); }
        }

        // Cliff's delta and Common Language Effect Size (CLES) — two-sample only
        if (!parameter.OneSample && parameter.Data1 != null && parameter.Data2 != null)
        {
            try
            {
                // Runs for every two-sample call, with no flag, on the unswapped samples. Example:
                // Data1 = {1, 2} and Data2 = {2} give one "less" and one tie, so delta = (0 − 1)/2
                // = −0.5 and CLES = (0 + 0.5·1)/2 = 0.25, with ties counting half.
                int nA = parameter.Data1.Length;
                int nB = parameter.Data2.Length;
                int countGreater = 0, countLess = 0;
                for (int i = 0; i < nA; i++)
                    for (int j = 0; j < nB; j++)
                    {
                        if (parameter.Data1[i] > parameter.Data2[j]) countGreater++;
                        else if (parameter.Data1[i] < parameter.Data2[j]) countLess++;
                    }
                double total = (double)nA * nB;
                tTestResult.CliffsDelta = (countGreater - countLess) / total;
                tTestResult.CLES = (countGreater + 0.5 * (total - countGreater - countLess)) / total;

                double cliffDelta = tTestResult.CliffsDelta;
                // prob is the upper normal quantile for ConfidenceLevel: 95 gives 0.975 and z ≈
                // 1.96. The SE reduces to sqrt((1 − δ²)/(n1·n2 − 1)), so 10 by 10 values with δ =
                // 0 give sqrt(1/99) ≈ 0.1. The bounds are clamped to [−1, 1].
                double prob = 1 - (1 - parameter.ConfidenceLevel / 100) / 2;
                double zScore = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, prob);
                double term = total - ((double)(countGreater - countLess) * (countGreater - countLess) / total);
                double denom = total - 1;
                double se = Math.Sqrt(term / denom / total);

                tTestResult.CliffsDeltaCILower = Math.Max(-1.0, cliffDelta - zScore * se);
                tTestResult.CliffsDeltaCIUpper = Math.Min(1.0, cliffDelta + zScore * se);
            }
            catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to compute Cliff's delta and CLES"); }
        }

        // Influence diagnostics (leave-one-out)
        if (parameter.ShowInfluenceDiagnostics && parameter.Data1 != null)
        {
            try
            {
                // Wrapped in its own try so that a failure here leaves the rest of the result
                // intact. It also runs for one-sample data, using Data1 only.
                ComputeInfluenceDiagnostics(parameter, tTestResult);
            }
            catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to compute influence diagnostics"); }
        }

        // Minimum detectable effect (power = 0.80)
        try
        {
            // Always attempted, including after rank-based branches; it uses only the sample
            // sizes, not the observed effect.
            ComputeMinDetectableEffect(parameter, tTestResult);
        }
        catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to compute minimum detectable effect"); }

        // Validation warnings
        ComputeValidationWarnings(parameter, tTestResult);

        // Assumption summary (omnibus check)
        if (parameter.ShowOmnibusSummary)
        {
            // Runs after the warnings, power and normality/variance steps because it reads
            // PostHocPower, APrioriN, NormalDistributionTestResult and VarianceTestResult.
            ComputeAssumptionSummary(parameter, tTestResult);
        }

        // APA-style reporting text
        if (parameter.ShowAPAFormat)
        {
            // The text uses TStat, DegreesOfFreedom and effect sizes already on the result, so it
            // has to come after all of them.
            ComputeAPAText(parameter, tTestResult);
        }

        // Reproduction code (R / Python)
        if (parameter.ShowReproductionCode)
        {
            // Produces template code with placeholder data vectors; the actual values are not
            // embedded.
            GenerateReproductionCode(parameter, tTestResult);
        }

        return tTestResult;
    }

    /// <summary>
    /// Public facade for power computation from Cohen's d.
    /// Used by the UI ViewModel for sample-size sensitivity calculations.
    /// </summary>
    public double ComputePowerForESPublic(double d, int nTotal, double alpha, bool paired)
        => ComputePowerForES(d, nTotal, alpha, paired);

    /// <summary>
    /// Computes statistical power for a given Cohen's d and sample size.
    /// Two-tailed test, equal group sizes.
    /// </summary>
    private double ComputePowerForES(double d, int nTotal, double alpha, bool paired)
    {
        // n1 is half of nTotal rounded down for both designs. Unpaired n2 takes the remainder, so
        // nTotal = 11 gives 5 and 6, while a paired design uses 5 pairs.
        int n1 = paired ? nTotal / 2 : nTotal / 2;
        int n2 = paired ? nTotal / 2 : nTotal - n1;
        // Fewer than 2 per group leaves no positive degrees of freedom, so NaN is returned.
        if (n1 < 2 || n2 < 2) return double.NaN;
        
        int dfTest = paired ? n1 - 1 : n1 + n2 - 2;
        double factor = paired
            ? d * Math.Sqrt(n1)
            : d * Math.Sqrt((double)n1 * n2 / (n1 + n2));
        var t = new MathNet.Numerics.Distributions.StudentT(0, 1, dfTest);
        double tCrit = t.InverseCumulativeDistribution(1 - alpha / 2);
        // Power uses a Student t with location factor and scale 1: the mass beyond +tCrit plus the
        // mass below −tCrit, clamped to [0, 1]. Example: d = 0.5 with 20 and 20 gives factor
        // 0.5·sqrt(10) ≈ 1.58 on 38 df.
        var tNcp = new MathNet.Numerics.Distributions.StudentT(factor, 1, dfTest);
        double power = (1 - tNcp.CumulativeDistribution(tCrit)) + tNcp.CumulativeDistribution(-tCrit);
        return Math.Max(0, Math.Min(1, power));
    }

    /// <summary>
    /// GetResidualDataPaired - differences between paired observations
    /// </summary>
    public double[] GetResidualsPaired(double[] sample1, double[] sample2)
    {
        // Unequal lengths return an empty array rather than throwing, and PerformTTest stores
        // whatever comes back as Residuals.
        if (sample1.Length != sample2.Length)
        {
            return new double[0];
        }

        // Zip pairs values by index. The raw differences are returned sorted and not centred, so
        // their mean is the mean difference.
        double[] residuals = sample1.Zip(sample2, (x, y) => x - y).ToArray();
        Array.Sort(residuals);
        return residuals;
    }

    /// <summary>
    /// Residuals for 2-sample unpaired tests - Centered residuals of both samples.
    /// Residuals: (x - mean(Var1)) for Var1, (x - mean(Var2)) for Var2.
    /// Returns sorted combined array.
    /// For N-sample Games-Howell (>2 categories) use the overload with double[][].
    /// </summary>
    public double[] GetResidualsUnpaired(double[] sample1, double[] sample2)
    {
        // Each sample is centred on its own mean so that a shift between groups does not appear in
        // the residuals. Example: {1, 3} and {10, 14} give −1, 1, −2 and 2, returned as −2, −1, 1,
        // 2.
        double mean1 = sample1.Average();
        double mean2 = sample2.Average();
        double[] residuals1 = sample1.Select(x => x - mean1).ToArray();
        double[] residuals2 = sample2.Select(x => x - mean2).ToArray();
        
        // Combine and sort
        double[] combined = residuals1.Concat(residuals2).ToArray();
        Array.Sort(combined);
        return combined;
    }

    /// <summary>
    /// Residuals for N-sample tests — Games-Howell for unequal variances (Python-compatible).
    /// All centered residuals across all groups, concatenated and sorted.
    /// </summary>
    public double[] GetResidualsUnpaired(double[][] samples)
    {
        var allResiduals = new List<double>();
        for (int s = 0; s < samples.Length; s++)
        {
            // The same centring for any number of groups; an empty group makes Average throw.
            var grp = samples[s].ToList();
            double mean = grp.Average();
            grp = grp.Select(x => x - mean).ToList();  // centeredGrp
            allResiduals.AddRange(grp);
        }
        double[] combined = allResiduals.ToArray();
        Array.Sort(combined);
        return combined;
    }

    /// <summary>
    /// Computes Cohen's d, Hedges' g, Glass' δ with confidence intervals.
    /// </summary>
    private void ComputeEffectSizes(TTestParameter param, TTestResult tTestResult)
    {
        // Any exception is logged at debug level and leaves the effect-size fields unset by this
        // call. The branch is chosen from param.TestType, not from the
        // OneSample/Paired/AssumeNormalDistribution flags that PerformTTest routes on, so both
        // have to agree for the matching effect size to appear.
        try
        {
            // One-sample Cohen's d: (mean − reference) / SD
            if (param.TestType == TTestTypes.OneSampleT)
            {
                double[] x = param.Data1;
                int nOne = x.Length;
                double mOne = x.Average();
                double sdOne = Math.Sqrt(x.Sum(v => (v - mOne) * (v - mOne)) / (nOne - 1));
                // A zero SD (all values equal) skips the one-sample d, and either way the method
                // returns here. The interval uses a normal z from Alpha, not ConfidenceLevel, with
                // SE sqrt(1/n + d²/(2n)): n = 10 and d = 0.5 give sqrt(0.1 + 0.0125) ≈ 0.335.
                if (sdOne > 0)
                {
                    double zOne = new MathNet.Numerics.Distributions.Normal().InverseCumulativeDistribution(1 - param.Alpha / 2);
                    double dOne = (mOne - param.ReferenceValue) / sdOne;
                    double seOne = Math.Sqrt(1.0 / nOne + dOne * dOne / (2 * nOne));
                    tTestResult.CohensD = dOne;
                    tTestResult.CohensDCILower = dOne - zOne * seOne;
                    tTestResult.CohensDCIUpper = dOne + zOne * seOne;
                }
                return;
            }

            double[] s1 = param.Data1;
            double[] s2 = param.Data2;
            int n1 = s1.Length;
            int n2 = s2.Length;
            
            double mean1 = s1.Average();
            double mean2 = s2.Average();
            double meanDiff = mean1 - mean2;
            
            // sd1 and sd2 hold sample variances with divisor n − 1, not standard deviations;
            // sdSecond is the square root of the second one.
            double sd1 = s1.Sum(x => (x - mean1) * (x - mean1)) / (n1 - 1);
            double sd2 = s2.Sum(x => (x - mean2) * (x - mean2)) / (n2 - 1);
            
            double sdSecond = Math.Sqrt(sd2);

            double alpha = param.Alpha;
            double zCrit = new MathNet.Numerics.Distributions.Normal().InverseCumulativeDistribution(1 - alpha / 2);

            // Cohen's d — for unpaired, Welch and paired t-tests
            if (param.TestType == TTestTypes.TTestUnpaired || param.TestType == TTestTypes.Welch || param.TestType == TTestTypes.TTestPaired)
            {
                double effectSD;
                // Paired d is the mean difference over the SD of the differences, which the APA
                // text labels dz. Pairs are indexed up to n1, so Data2 must be at least as long as
                // Data1.
                if (param.Paired)
                {
                    // Paired: use SD of differences
                    double[] diffs = new double[n1];
                    for (int i = 0; i < n1; i++) diffs[i] = s1[i] - s2[i];
                    double meanD = diffs.Average();
                    effectSD = Math.Sqrt(diffs.Sum(x => (x - meanD) * (x - meanD)) / (n1 - 1));
                    // meanDiff for paired Cohen's d = diff/sdDiff
                    meanDiff = meanD;
                }
                else
                {
                    // Unpaired: pooled SD
                    effectSD = Math.Sqrt(((n1 - 1) * sd1 + (n2 - 1) * sd2) / (n1 + n2 - 2));
                }
                if (effectSD > 0)
                {
                    double d = meanDiff / effectSD;
                    // Large-sample SE of d. For unpaired groups of 20 and 20 with d = 0.5 it is
                    // sqrt(40/400 + 0.25/80) ≈ sqrt(0.103) ≈ 0.32.
                    double seD = param.Paired
                        ? Math.Sqrt(1.0 / n1 + d * d / (2 * n1))
                        : Math.Sqrt((n1 + n2) / (double)(n1 * n2) + d * d / (2 * (n1 + n2)));
                    tTestResult.CohensD = d;
                    tTestResult.CohensDCILower = d - zCrit * seD;
                    tTestResult.CohensDCIUpper = d + zCrit * seD;

                    // Hedges' g
                    double dfEffect = param.Paired ? n1 - 1 : n1 + n2 - 2;
                    // Small-sample correction 1 − 3/(4·df − 1). With df = 18 this is 1 − 3/71 ≈
                    // 0.958, so d = 0.5 becomes g ≈ 0.479, and the SE is scaled by the same
                    // factor.
                    double correction = 1 - (3.0 / (4 * dfEffect - 1));
                    double g = d * correction;
                    double seG = seD * correction;
                    tTestResult.HedgesG = g;
                    tTestResult.HedgesGCILower = g - zCrit * seG;
                    tTestResult.HedgesGCIUpper = g + zCrit * seG;

                    // Glass' Δ (only for unpaired with control)
                    if (!param.Paired && sdSecond > 0)
                    {
                        // Glass's delta standardises by the second group's SD only, so it needs a
                        // second sample that is not constant.
                        double delta = meanDiff / sdSecond;
                        double seDelta = Math.Sqrt(1.0 / n1 + 1.0 / n2 + delta * delta / (2 * (n2 - 1)));
                        tTestResult.GlassDelta = delta;
                        tTestResult.GlassDeltaCILower = delta - zCrit * seDelta;
                        tTestResult.GlassDeltaCIUpper = delta + zCrit * seDelta;
                    }
                }
            }
            else if (param.TestType == TTestTypes.MannWhitney)
            {
                // Rank-biserial r ∈ [−1, 1] with a Fisher z' confidence interval

                // Rank-biserial r from the Mann-Whitney U1 statistic
                double uForR = MannWhitneyComputation.Compute(param.Data1, param.Data2, true, param.Alpha).U1;
                // Rank-biserial r from U1 of a two-sided computation: U1 = 12 with n1·n2 = 16
                // gives r = 24/16 − 1 = 0.5.
                double rBis = (2.0 * uForR) / ((double)n1 * n2) - 1.0;

                // Fisher z' transformation: z' = 0.5 * ln((1 + r) / (1 - r))
                int dfMw = n1 + n2;
                // Clamping 1 ± r at 1e-15 keeps the log finite at r = ±1. Example: r = 0.5 gives
                // z' = 0.5·ln(1.5/0.5) ≈ 0.549; the SE uses n1 + n2 − 3, floored at 1.
                double zPrime = 0.5 * Math.Log(Math.Max(1.0 + rBis, 1e-15) / Math.Max(1.0 - rBis, 1e-15));
                double seZPrime = 1.0 / Math.Sqrt(Math.Max(dfMw - 3, 1));
                double zPrimeLower = zPrime - zCrit * seZPrime;
                double zPrimeUpper = zPrime + zCrit * seZPrime;

                // Back-transform to r via inverse Fisher: r = (e^(2z') - 1) / (e^(2z') + 1)
                double rrLower = (Math.Exp(2 * zPrimeLower) - 1.0) / (Math.Exp(2 * zPrimeLower) + 1.0);
                double rrUpper = (Math.Exp(2 * zPrimeUpper) - 1.0) / (Math.Exp(2 * zPrimeUpper) + 1.0);

                tTestResult.RankBiserialR = rBis;
                tTestResult.RankBiserialRCILower = rrLower;
                tTestResult.RankBiserialRCIUpper = rrUpper;
            }
            else if (param.TestType == TTestTypes.WilcoxonSR)
            {
                // Wilcoxon effect size r = z / sqrt(n) with a Fisher z' CI.
                // Use the Fisher z' transformation: z' = 0.5 * ln((1 + r) / (1 - r))
                double pValue = Math.Max(tTestResult.PValue, 1e-300);
                // z is recovered from the p-value already on the result, treating it as two-sided:
                // p = 0.05 gives z = −InvCDF(0.025) ≈ 1.96, and with n1 = 16 that makes r = 0.49.
                // The floor of 1e-300 keeps InvCDF away from 0.
                double zScore = -new MathNet.Numerics.Distributions.Normal().InverseCumulativeDistribution(pValue / 2);
                // A p above 0.5 flips z to negative, which makes r negative.
                if (tTestResult.PValue > 0.5) zScore = -zScore;
                double wilR = zScore / Math.Sqrt(n1);

                // The transform uses |r|. For a negative r the bounds are mirrored so the interval
                // sits on the negative side, and Min/Max put them in order.
                double zPrime = 0.5 * Math.Log((1.0 + Math.Abs(wilR)) / Math.Max(1.0 - Math.Abs(wilR), 1e-15));
                double seZPrime = 1.0 / Math.Sqrt(Math.Max(n1 - 3, 1));
                double zPrimeLower = zPrime - zCrit * seZPrime;
                double zPrimeUpper = zPrime + zCrit * seZPrime;

                // Back-transform: r = (e^(2z') - 1) / (e^(2z') + 1)
                double rrLower = (Math.Exp(2 * zPrimeLower) - 1.0) / (Math.Exp(2 * zPrimeLower) + 1.0);
                double rrUpper = (Math.Exp(2 * zPrimeUpper) - 1.0) / (Math.Exp(2 * zPrimeUpper) + 1.0);

                if (wilR < 0) { rrLower = -rrUpper; rrUpper = -(Math.Exp(2 * zPrimeLower) - 1.0) / (Math.Exp(2 * zPrimeLower) + 1.0); }

                tTestResult.WilcoxonR = wilR;
                tTestResult.WilcoxonRCILower = Math.Min(rrLower, rrUpper);
                tTestResult.WilcoxonRCIUpper = Math.Max(rrLower, rrUpper);
            }
        }
        catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Effect-size computation skipped (non-critical)"); }
    }

    /// <summary>
    /// Post-hoc power analysis via the noncentral F distribution (df₁=1).
    /// </summary>
    private void ComputePowerAnalysis(TTestParameter param, TTestResult tTestResult)
    {
        try
        {
            // Only the t-based test types get a power analysis; rank tests return here.
            if (param.TestType != TTestTypes.TTestUnpaired &&
                param.TestType != TTestTypes.Welch &&
                param.TestType != TTestTypes.TTestPaired &&
                param.TestType != TTestTypes.OneSampleT) return;

            double d = Math.Abs(tTestResult.CohensD);
            // Needs a defined, nonzero CohensD from ComputeEffectSizes, so this has to run after
            // that method.
            if (double.IsNaN(d) || d == 0) return;

            double alpha = param.Alpha;
            bool twoTailed = param.HypothesisType == HypothesisType.TwoTailed;
            // Two-tailed power splits Alpha between the tails, for example 0.05 → 0.025 per tail.
            double alphaOneSide = twoTailed ? alpha / 2 : alpha;

            int n1 = param.Data1?.Length ?? 0;
            int n2 = param.Data2?.Length ?? 0;

            double ncp, df;  // noncentrality parameter, degrees of freedom
            // One-sample and paired designs use ncp = d·sqrt(n1). Unpaired designs use
            // d·sqrt(n1·n2/(n1 + n2)), so d = 0.5 with 20 and 20 gives 0.5·sqrt(10) ≈ 1.58 on 38
            // df.
            if (param.OneSample || param.Paired)
            {
                ncp = d * Math.Sqrt(n1);
                df = n1 - 1;
            }
            else
            {
                ncp = d * Math.Sqrt((double)n1 * n2 / (n1 + n2));
                df = n1 + n2 - 2;
            }

            // Post-hoc power
            tTestResult.PostHocPower = ComputePower(df, ncp, alphaOneSide, twoTailed);

            // A priori sample size
            tTestResult.APrioriN = FindRequiredN(d, alpha, 0.80, param.OneSample || param.Paired, twoTailed);
            // Sample sizes for 80% and 90% power at the observed d. Unpaired values are per group,
            // and −1 means no n up to 10000 reached the target.
            tTestResult.APrioriN90 = FindRequiredN(d, alpha, 0.90, param.OneSample || param.Paired, twoTailed);
        }
        catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Power-analysis computation skipped (non-critical)"); }
    }

    private static double ComputePower(double df, double ncp, double alphaOneSide, bool twoTailed)
    {
        var tCrit = new MathNet.Numerics.Distributions.StudentT(0, 1, df);
        // tc is the t critical value for the per-tail alpha. Squared, it is compared with a
        // noncentral F having 1 and df degrees of freedom and noncentrality ncp². Power is the
        // upper tail beyond tc², clamped to [0, 1].
        double tc = tCrit.InverseCumulativeDistribution(1 - alphaOneSide);

        double power;
        if (twoTailed)
        {
            double cSq = tc * tc, uSq = ncp * ncp;
            power = 1.0 - StatisticalUtils.NonCentralFCdf(cSq, 1.0, df, uSq);
        }
        else
        {
            double cSq = tc * tc, uSq = ncp * ncp;
            power = 1.0 - StatisticalUtils.NonCentralFCdf(cSq, 1.0, df, uSq);
        }
        return Math.Min(Math.Max(power, 0), 1);
    }

    /// <summary>
    /// Finds the minimum N for a desired power level.
    /// </summary>
    private static int FindRequiredN(double d, double alpha, double targetPower, bool oneSampleOrPaired, bool twoTailed)
    {
        double alphaOneSide = twoTailed ? alpha / 2 : alpha;

        // Linear search from 3 to 10000 that returns the first n reaching targetPower, or −1 if
        // none does. Unpaired designs assume two equal groups of n, so ncp = d·sqrt(n/2) and df =
        // 2n − 2.
        for (int n = 3; n <= 10000; n++)
        {
            double ncp, df;
            if (oneSampleOrPaired)
            {
                ncp = d * Math.Sqrt(n);
                df = n - 1;
            }
            else
            {
                ncp = d * Math.Sqrt(n / 2.0);
                df = 2 * n - 2;
            }

            double power = ComputePower(df, ncp, alphaOneSide, twoTailed);
            if (power >= targetPower) return n;
        }
        return -1;
    }

    /// <summary>
    /// Two One-Sided Tests (TOST) for equivalence testing.
    /// </summary>
    private void ComputeTOST(TTestParameter param, TTestResult tTestResult)
    {
        try
        {
            double delta = param.TOSTMargin;
            // A margin of zero or less disables TOST, and no result fields are set.
            if (delta <= 0) return;

            double[] s1 = param.Data1;
            double[] s2 = param.Data2;
            double meanDiff, pooledSe;
            int df;

            // The standard error and df follow the same design as the main test, but on unswapped
            // data, chosen by the OneSample, Paired and AssumeEqualVariances flags.
            if (param.OneSample)
            {
                int n = s1.Length;
                double mean = s1.Average();
                double sd = Math.Sqrt(s1.Sum(x => (x - mean) * (x - mean)) / (n - 1));
                meanDiff = mean - param.ReferenceValue;
                pooledSe = sd / Math.Sqrt(n);
                df = n - 1;
            }
            else if (param.Paired)
            {
                int n = s1.Length;
                double[] diffs = new double[n];
                for (int i = 0; i < n; i++) diffs[i] = s1[i] - s2[i];
                double meanD = diffs.Average();
                double sdD = Math.Sqrt(diffs.Sum(x => (x - meanD) * (x - meanD)) / (n - 1));
                meanDiff = meanD;
                pooledSe = sdD / Math.Sqrt(n);
                df = n - 1;
            }
            else if (param.AssumeEqualVariances)
            {
                int n1 = s1.Length, n2 = s2.Length;
                double m1 = s1.Average(), m2 = s2.Average();
                double v1 = s1.Sum(x => (x - m1) * (x - m1)) / (n1 - 1);
                double v2 = s2.Sum(x => (x - m2) * (x - m2)) / (n2 - 1);
                double sp = Math.Sqrt(((n1 - 1) * v1 + (n2 - 1) * v2) / (n1 + n2 - 2));
                meanDiff = m1 - m2;
                pooledSe = sp * Math.Sqrt(1.0 / n1 + 1.0 / n2);
                df = n1 + n2 - 2;
            }
            else
            {
                // Welch
                int n1 = s1.Length, n2 = s2.Length;
                double m1 = s1.Average(), m2 = s2.Average();
                double v1 = s1.Sum(x => (x - m1) * (x - m1)) / (n1 - 1);
                double v2 = s2.Sum(x => (x - m2) * (x - m2)) / (n2 - 1);
                meanDiff = m1 - m2;
                pooledSe = Math.Sqrt(v1 / n1 + v2 / n2);
                var numerator = Math.Pow(v1 / n1 + v2 / n2, 2);
                var denomP1 = Math.Pow(v1 / n1, 2) / (n1 - 1);
                var denomP2 = Math.Pow(v2 / n2, 2) / (n2 - 1);
                // The Welch–Satterthwaite df is floored to an int, and the StudentT below is built
                // from that integer.
                df = (int)Math.Floor(numerator / (denomP1 + denomP2));
            }

            // A zero SE (constant data) or a df of zero or less skips TOST.
            if (pooledSe <= 0 || df <= 0) return;

            var dfInt = df;
            var t = new MathNet.Numerics.Distributions.StudentT(0, 1, dfInt);

            // H01: μdiff ≥ δ  →  one-sided test against +δ
            double t1 = (meanDiff - delta) / pooledSe;
            // Example: mean difference 0.2, margin 1 and SE 0.4 give t1 = (0.2 − 1)/0.4 = −2, read
            // in the lower tail, and t2 = (0.2 + 1)/0.4 = 3, read in the upper tail. The TOST p is
            // the larger of the two one-sided p-values.
            double p1 = t.CumulativeDistribution(t1);

            // H02: μdiff ≤ −δ  →  one-sided test against −δ
            double t2 = (meanDiff + delta) / pooledSe;
            double p2 = 1 - t.CumulativeDistribution(t2);

            double tost_p = Math.Max(p1, p2);

            // 90% CI for TOST
            double p_ = param.Alpha;
            // The quantile at 1 − Alpha gives a two-sided interval at level 1 − 2·Alpha. Alpha =
            // 0.05 yields the 90% interval the fields are named for; a different Alpha changes
            // that level.
            double tCrit90 = t.InverseCumulativeDistribution(1 - p_);
            double ci90Lower = meanDiff - tCrit90 * pooledSe;
            double ci90Upper = meanDiff + tCrit90 * pooledSe;

            tTestResult.TOST_T1 = t1;
            tTestResult.TOST_P1 = p1;
            tTestResult.TOST_T2 = t2;
            tTestResult.TOST_P2 = p2;
            tTestResult.TOST_PValue = tost_p;
            // Equivalence is declared when both one-sided tests reject, that is, when the larger p
            // is below Alpha.
            tTestResult.TOST_Equivalent = tost_p < param.Alpha;
            tTestResult.TOST_Margin = delta;
            tTestResult.TOST_90CILower = ci90Lower;
            tTestResult.TOST_90CIUpper = ci90Upper;
        }
        catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "TOST computation skipped (non-critical)"); }
    }

    /// <summary>
    /// Computes influence diagnostics: Cook's distance for each observation.
    /// </summary>
    private void ComputeInfluenceDiagnostics(TTestParameter param, TTestResult tTestResult)
    {
        // Each sample needs more than 2 values. The second sample is skipped for one-sample runs
        // or when Data2 is null or too short.
        if (param.Data1 != null && param.Data1.Length > 2)
        {
            ComputeCooksD(param.Data1, out var cooks, out var influential);
            tTestResult.CooksD1 = cooks;
            tTestResult.InfluentialIndices1 = influential;
        }
        if (!param.OneSample && param.Data2 is { Length: > 2 })
        {
            ComputeCooksD(param.Data2, out var cooks, out var influential);
            tTestResult.CooksD2 = cooks;
            tTestResult.InfluentialIndices2 = influential;
        }
    }

    /// <summary>
    /// Minimum detectable effect (Cohen's d) at power = 0.80 using numerical search.
    /// </summary>
    private void ComputeMinDetectableEffect(TTestParameter param, TTestResult tTestResult)
    {
        bool oneSampleOrPaired = param.OneSample || param.Paired;
        bool twoTailed = param.HypothesisType == HypothesisType.TwoTailed;
        int n1 = param.Data1?.Length ?? 0;
        int n2 = param.Data2?.Length ?? 0;
        // Fewer than 3 values in Data1 skip the search entirely.
        if (n1 < 3) return;

        double alphaOneSide = twoTailed ? param.Alpha / 2 : param.Alpha;
        // Bisection on d over [0.001, 5]; 100 halvings shrink the bracket below double precision.
        // If even d = 5 stays under 0.80 power, the result converges to 5; if d = 0.001 already
        // reaches it, it converges to 0.001.
        double low = 0.001, high = 5.0;

        // Binary search for Cohen's d where power = 0.80
        for (int iter = 0; iter < 100; iter++)
        {
            double mid = (low + high) / 2;
            double ncp, df;
            if (oneSampleOrPaired)
            {
                ncp = mid * Math.Sqrt(n1);
                df = n1 - 1;
            }
            else
            {
                // Unpaired designs use the actual n1 and n2 here, unlike FindRequiredN, which
                // assumes equal groups.
                ncp = mid * Math.Sqrt((double)n1 * n2 / (n1 + n2));
                df = n1 + n2 - 2;
            }
            double power = ComputePower(df, ncp, alphaOneSide, twoTailed);
            if (power < 0.80) low = mid;
            else high = mid;
        }
        tTestResult.MinDetectableEffect = (low + high) / 2;
    }

    /// <summary>
    /// Validation warnings for the t-test computation.
    /// </summary>
    private void ComputeValidationWarnings(TTestParameter param, TTestResult tTestResult)
    {
        var warnings = new List<string>();
        int n1 = param.Data1?.Length ?? 0;
        int n2 = param.Data2?.Length ?? 0;

        // The size checks look at n1 and, for two-sample runs, n2. Only the stronger of the two
        // size warnings is added.
        if (n1 < 5 || (!param.OneSample && n2 < 5))
            warnings.Add("Very small sample size (n < 5). Results may be unreliable.");
        else if (n1 < 10 || (!param.OneSample && n2 < 10))
            warnings.Add("Small sample size (n < 10). Consider non-parametric alternatives.");

        // Unequal group sizes (for unpaired tests)
        if (!param.OneSample && !param.Paired && n1 > 0 && n2 > 0)
        {
            // Ratio of the larger group to the smaller one: 40 and 12 give 3.3, above the limit of
            // 3.
            double ratio = (double)Math.Max(n1, n2) / Math.Min(n1, n2);
            if (ratio > 3)
                warnings.Add($"Highly unbalanced design (ratio {ratio:F1}:1). Welch's test recommended.");
        }

        // F-test significant → variance assumption may be violated
        if (param.PerformFTest && tTestResult.FPValue < param.Alpha && param.AssumeEqualVariances)
            warnings.Add("F-test rejects equal variances. Consider switching to Welch's test.");

        // Low power warning
        if (!double.IsNaN(tTestResult.PostHocPower) && tTestResult.PostHocPower < 0.50)
            warnings.Add($"Very low post-hoc power ({tTestResult.PostHocPower:P0}). Non-significant result may be due to insufficient sample size.");

        // Normality violation
        if (tTestResult.NormalDistributionTestResult != null)
        {
            // Normality counts as rejected only when a positive Shapiro-Wilk statistic was
            // recorded and its p is below Alpha. The warning is added only when the normal-theory
            // path was chosen.
            bool normalityRejected = false;
            if (tTestResult.NormalDistributionTestResult.ShapiroWilksTestStatistic > 0 &&
                tTestResult.NormalDistributionTestResult.ShapiroWilksPValue < param.Alpha)
                normalityRejected = true;
            if (normalityRejected && param.AssumeNormalDistribution)
                warnings.Add($"Shapiro-Wilk rejects normality. Consider a non-parametric alternative (Mann-Whitney/Wilcoxon).");
        }

        // Warnings added earlier in this call are kept ahead of these.
        if (tTestResult.ValidationWarnings != null) warnings.InsertRange(0, tTestResult.ValidationWarnings);
        // The combined list replaces the earlier reference, so the result ends up with a single
        // list.
        tTestResult.ValidationWarnings = warnings;
    }

    /// <summary>
    /// Assumption summary for omnibus check.
    /// </summary>
    private void ComputeAssumptionSummary(TTestParameter param, TTestResult tTestResult)
    {
        // Each entry is (check name, status, recommendation). The status strings "Pass", "Warning"
        // and "Fail" are compared literally below.
        var summary = new List<(string, string, string)>();

        // Normality check
        if (tTestResult.NormalDistributionTestResult != null)
        {
            double nPValue = tTestResult.NormalDistributionTestResult.ShapiroWilksPValue;
            if (nPValue > 0)
            {
                // Three bands: p ≥ Alpha passes, Alpha/5 ≤ p < Alpha warns, and anything lower
                // fails. Alpha = 0.05 gives the warning band [0.01, 0.05). A p-value of zero or
                // less produces no Shapiro-Wilk entry.
                string status = nPValue >= param.Alpha ? "Pass" : (nPValue >= param.Alpha / 5 ? "Warning" : "Fail");
                string rec = status == "Pass" ? "Normality assumption met." : "Consider non-parametric test (Mann-Whitney / Wilcoxon).";
                summary.Add(("Normality (Shapiro-Wilk)", status, rec));
            }
        }

        // Equal variance check (unpaired only)
        if (tTestResult.VarianceTestResult != null && !param.Paired && !param.OneSample)
        {
            bool passed = true;
            // A Levene p of zero or less leaves passed true, so the check reports Pass.
            if (tTestResult.VarianceTestResult.LevenePValue > 0)
                passed = tTestResult.VarianceTestResult.LevenePValue >= param.Alpha;
            string status = passed ? "Pass" : "Fail";
            string rec = passed ? "Equal variance assumption met." : "Use Welch's t-test (does not assume equal variances).";
            summary.Add(("Equal Variances (Levene)", status, rec));
        }

        // Sample size check
        int n1 = param.Data1?.Length ?? 0;
        int n2 = param.Data2?.Length ?? 0;
        int minN = param.OneSample ? n1 : Math.Min(n1, n2);
        // Bands on the smaller group: 30 or more passes, 10 to 29 warns, and below 10 fails.
        string sampleStatus = minN >= 30 ? "Pass" : (minN >= 10 ? "Warning" : "Fail");
        string sampleRec = sampleStatus == "Pass" ? "Adequate sample size for CLT." :
                           (sampleStatus == "Warning" ? "Moderate sample — verify normality." : "Small sample — rely on normality tests, consider nonparametric.");
        summary.Add(("Sample Size", sampleStatus, sampleRec));

        // Power check
        if (!double.IsNaN(tTestResult.PostHocPower))
        {
            string powerStatus = tTestResult.PostHocPower >= 0.80 ? "Pass" : (tTestResult.PostHocPower >= 0.50 ? "Warning" : "Fail");
            // An APrioriN of zero or less (search failed) is shown as ">10000". Invariant culture
            // keeps the percent and number format independent of the machine's locale.
            string powerRec = powerStatus == "Pass" ? "Adequate power to detect the observed effect." :
                              string.Create(CultureInfo.InvariantCulture, $"Low power ({tTestResult.PostHocPower:P0}). Increase sample size to n ≈ {(tTestResult.APrioriN > 0 ? tTestResult.APrioriN.ToString(CultureInfo.InvariantCulture) : ">10000")} per group for 80% power.");
            summary.Add(("Statistical Power", powerStatus, powerRec));
        }

        tTestResult.AssumptionSummary = summary;
    }

    /// <summary>
    /// APA-style reporting text (APA 7 format).
    /// </summary>
    private void ComputeAPAText(TTestParameter param, TTestResult tTestResult)
    {
        // RoundTo sets the decimals for statistics, and effect sizes get two more, so RoundTo = 2
        // prints t to 2 places and d to 4.
        int d = (int)param.RoundTo;
        switch (param.TestType)
        {
            case TTestTypes.OneSampleT:
                tTestResult.APAText = $"t({tTestResult.DegreesOfFreedom}) = {Fmt(tTestResult.TStat, d)}, {ApaPStatement(tTestResult.PValue)}" +
                                     (!double.IsNaN(tTestResult.CohensD) ? $", d = {Fmt(tTestResult.CohensD, d + 2)}" : "");
                break;
            case TTestTypes.TTestUnpaired:
                tTestResult.APAText = $"t({tTestResult.DegreesOfFreedom}) = {Fmt(tTestResult.TStat, d)}, {ApaPStatement(tTestResult.PValue)}" +
                                     (!double.IsNaN(tTestResult.CohensD) ? $", d = {Fmt(tTestResult.CohensD, d + 2)}" : "");
                break;
            case TTestTypes.Welch:
                // Welch reports its fractional df from WelchDF to one decimal, rather than the
                // integer DegreesOfFreedom.
                tTestResult.APAText = $"t({Fmt(tTestResult.WelchDF, 1)}) = {Fmt(tTestResult.TStat, d)}, {ApaPStatement(tTestResult.PValue)}" +
                                     (!double.IsNaN(tTestResult.CohensD) ? $", d = {Fmt(tTestResult.CohensD, d + 2)}" : "");
                break;
            case TTestTypes.TTestPaired:
                tTestResult.APAText = $"t({tTestResult.DegreesOfFreedom}) = {Fmt(tTestResult.TStat, d)}, {ApaPStatement(tTestResult.PValue)}" +
                                     (!double.IsNaN(tTestResult.CohensD) ? $", dz = {Fmt(tTestResult.CohensD, d + 2)}" : "");
                break;
            case TTestTypes.MannWhitney:
                tTestResult.APAText = $"U = {Fmt(tTestResult.MannWhitneyU, d)}, {ApaPStatement(tTestResult.PValue)}" +
                                     (!double.IsNaN(tTestResult.RankBiserialR) ? $", r = {Fmt(tTestResult.RankBiserialR, d + 2)}" : "");
                break;
            // The Wilcoxon text appends r, Hodges-Lehmann and the median of differences, each only
            // when it is not NaN.
            case TTestTypes.WilcoxonSR:
                tTestResult.APAText = $"W = {Fmt(tTestResult.WilcoxonW, d)}, {ApaPStatement(tTestResult.PValue)}" +
                                     (!double.IsNaN(tTestResult.WilcoxonR) ? $", r = {Fmt(tTestResult.WilcoxonR, d + 2)}" : "") +
                                     (!double.IsNaN(tTestResult.HodgesLehmann) ? $", Hodges-Lehmann = {Fmt(tTestResult.HodgesLehmann, d)}" : "") +
                                     (!double.IsNaN(tTestResult.MedianOfDifferences) ? $", Mdn_diff = {Fmt(tTestResult.MedianOfDifferences, d)}" : "");
                break;
            default:
                tTestResult.APAText = $"t({tTestResult.DegreesOfFreedom}) = {Fmt(tTestResult.TStat, d)}, {ApaPStatement(tTestResult.PValue)}";
                break;
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a period in the APA text on any locale.
    /// </summary>
    private static string Fmt(double value, int decimals) =>
        value.ToString($"F{decimals}", CultureInfo.InvariantCulture);

    private static string ApaPStatement(double p)
    {
        // A p below .001 is reported as a bound. Otherwise it gets three decimals with the leading
        // zero dropped, so 0.0423 becomes "p = .042" and 1 prints as "p = 1.000". NaN fails the
        // first test and prints as "p = NaN".
        if (p < 0.001) return "p < .001";
        string s = p.ToString("F3", CultureInfo.InvariantCulture);
        return "p = " + (s.StartsWith("0.", StringComparison.Ordinal) ? s[1..] : s);
    }

    /// <summary>
    /// Reproduction R / Python code based on the selected settings.
    /// </summary>
    private void GenerateReproductionCode(TTestParameter param, TTestResult tTestResult)
    {
        // The names default to sample1 and sample2 and appear only inside comments of the
        // generated code.
        string name1 = param.Data1Name ?? "sample1";
        string name2 = param.Data2Name ?? "sample2";
        var rCode = new StringBuilder();
        var pyCode = new StringBuilder();

        // The branch order mirrors the test selection. The rank-test snippets are fixed to
        // two-sided whatever HypothesisType is, and the Python snippets leave out the confidence
        // level.
        if (param.OneSample)
        {
            rCode.AppendLine("# One-sample t-test");
            rCode.AppendLine(CultureInfo.InvariantCulture, $"# x <- c(...)  # {name1}");
            // ConfidenceLevel is written as a fraction (95 → 0.95) with invariant formatting.
            rCode.AppendLine(CultureInfo.InvariantCulture, $"t.test(x, mu = {param.ReferenceValue}, alternative = \"{(param.HypothesisType == HypothesisType.TwoTailed ? "two.sided" : "greater")}\", conf.level = {param.ConfidenceLevel / 100})");
            pyCode.AppendLine("# One-sample t-test");
            pyCode.AppendLine("from scipy import stats");
            pyCode.AppendLine(CultureInfo.InvariantCulture, $"# x = [...]  # {name1}");
            pyCode.AppendLine(CultureInfo.InvariantCulture, $"stats.ttest_1samp(x, popmean={param.ReferenceValue})");
        }
        else if (param.Paired && param.AssumeNormalDistribution)
        {
            rCode.AppendLine("# Paired t-test");
            rCode.AppendLine(CultureInfo.InvariantCulture, $"# x <- c(...)  # {name1}");
            rCode.AppendLine(CultureInfo.InvariantCulture, $"# y <- c(...)  # {name2}");
            rCode.AppendLine(CultureInfo.InvariantCulture, $"t.test(x, y, paired = TRUE, conf.level = {param.ConfidenceLevel / 100})");
            pyCode.AppendLine("# Paired t-test");
            pyCode.AppendLine("from scipy import stats");
            pyCode.AppendLine(CultureInfo.InvariantCulture, $"# x = [...]  # {name1}");
            pyCode.AppendLine(CultureInfo.InvariantCulture, $"# y = [...]  # {name2}");
            pyCode.AppendLine("stats.ttest_rel(x, y)");
        }
        else if (!param.AssumeNormalDistribution && param.Paired)
        {
            rCode.AppendLine("# Wilcoxon signed-rank test");
            rCode.AppendLine("wilcox.test(x, y, paired = TRUE, alternative = \"two.sided\")");
            pyCode.AppendLine("# Wilcoxon signed-rank test");
            pyCode.AppendLine("from scipy import stats");
            pyCode.AppendLine("stats.wilcoxon(x, y, alternative='two-sided')");
        }
        else if (!param.AssumeNormalDistribution && !param.Paired)
        {
            rCode.AppendLine("# Mann-Whitney U test");
            rCode.AppendLine($"wilcox.test(x, y, alternative = \"two.sided\")");
            pyCode.AppendLine("# Mann-Whitney U test");
            pyCode.AppendLine("from scipy import stats");
            pyCode.AppendLine("stats.mannwhitneyu(x, y, alternative='two-sided')");
        }
        else if (param.AssumeEqualVariances)
        {
            rCode.AppendLine("# Two-sample t-test (equal variances)");
            rCode.AppendLine(CultureInfo.InvariantCulture, $"t.test(x, y, var.equal = TRUE, conf.level = {param.ConfidenceLevel / 100})");
            pyCode.AppendLine("# Two-sample t-test (equal variances)");
            pyCode.AppendLine("from scipy import stats");
            pyCode.AppendLine("stats.ttest_ind(x, y, equal_var=True)");
        }
        else
        {
            rCode.AppendLine("# Welch's t-test");
            rCode.AppendLine(CultureInfo.InvariantCulture, $"t.test(x, y, var.equal = FALSE, conf.level = {param.ConfidenceLevel / 100})");
            pyCode.AppendLine("# Welch's t-test");
            pyCode.AppendLine("from scipy import stats");
            pyCode.AppendLine("stats.ttest_ind(x, y, equal_var=False)");
        }

        // The Bayesian snippet is added to the R code only.
        if (param.PerformBayesian)
        {
            rCode.AppendLine();
            rCode.AppendLine("# Bayesian t-test");
            rCode.AppendLine("library(BayesFactor)");
            rCode.AppendLine("ttestBF(x, y)");
        }

        tTestResult.RCode = rCode.ToString();
        tTestResult.PythonCode = pyCode.ToString();
    }

    /// <summary>
    /// Pratt's Wilcoxon signed-rank test (single sample / paired differences).
    /// Computes W, p-value, approximate significance, plus ties and zeros.
    /// </summary>
    private void ComputePrattWilcoxon(double[] diffs, TTestParameter param, TTestResult tTestResult)
    {
        int n = diffs.Length;
        // Zeros stay in n and are ranked, but their ranks go into neither sum; the mean and
        // variance below remove the ranks 1 to zeroCount.
        int zeroCount = diffs.Count(d => d == 0);
        tTestResult.PrattZeroCount = zeroCount;

        // Rank absolute differences
        var absDiffs = diffs.Select(Math.Abs).ToArray();
        var sortedIdx = Enumerable.Range(0, n).OrderBy(i => absDiffs[i]).ToArray();
        var ranks = new double[n];

        // Handle ties
        int i2 = 0;
        // Tied absolute values share the mean of their positions, so two ties at positions 3 and 4
        // both get 3.5.
        while (i2 < n)
        {
            int j = i2;
            while (j < n - 1 && absDiffs[sortedIdx[j + 1]] == absDiffs[sortedIdx[j]]) j++;
            double avgRank = (i2 + 1 + j + 1) / 2.0;
            for (int k = i2; k <= j; k++)
                ranks[sortedIdx[k]] = avgRank;
            i2 = j + 1;
        }

        // W+ (sum of ranks with positive differences)
        double wPos = 0, wNeg = 0;
        int nNonZero = 0;
        for (int i = 0; i < n; i++)
        {
            if (diffs[i] > 0) { wPos += ranks[i]; nNonZero++; }
            else if (diffs[i] < 0) { wNeg += ranks[i]; nNonZero++; }
        }
        // Example: diffs {0, 1, −2, 3} rank 1, 2, 3, 4, so W+ = 2 + 4 = 6, W− = 3 and W = 3. With
        // one zero, the mean is (20 − 2)/4 = 4.5 and the variance (180 − 6)/24 = 7.25, so z = (6 −
        // 4.5)/√7.25 ≈ 0.56.
        double W = Math.Min(wPos, wNeg);
        tTestResult.PrattW = W;

        // Normal approximation
        double mW = ((double)n * (n + 1) - (double)zeroCount * (zeroCount + 1)) / 4.0;
        double varW = ((double)n * (n + 1) * (2.0 * n + 1) - (double)zeroCount * (zeroCount + 1) * (2.0 * zeroCount + 1)) / 24.0;

        // Tie correction
        var tieGroups = ranks.Where((r, idx) => diffs[idx] != 0).GroupBy(r => r).Where(g => g.Count() > 1);
        // Tie groups are counted among nonzero differences only, and each group of t ties
        // subtracts t(t² − 1)/48.
        foreach (var tg in tieGroups)
        {
            double ties = tg.Count();
            varW -= ties * (ties * ties - 1) / 48.0;
        }

        // A variance of zero or less, for example when all differences are zero, gives p = 1. The
        // p-value is two-sided normal on W+, regardless of HypothesisType.
        if (varW > 0)
        {
            double z = (wPos - mW) / Math.Sqrt(varW);
            double p = PValueHelpers.TwoSidedNormal(z);
            tTestResult.PrattP = p;
        }
        else
        {
            tTestResult.PrattP = 1.0;
        }
    }

    /// <summary>
    /// Confidence Interval for Median of Differences (Hollander & Wolfe).
    /// </summary>
    private void ComputeMedianOfDifferencesCI(double[] sortedDiffs, double confLevel, TTestResult tTestResult)
    {
        int n = sortedDiffs.Length;
        if (n < 2) return;

        double alpha = 1 - confLevel;
        // Use order statistics based on binomial distribution
        // Simple approach: find k such that P(X <= k-1) ~ alpha/2
        int k = 0;
        // k counts the leading j whose binomial(n, 1/2) CDF is at most α/2; the bounds are the
        // k-th smallest and k-th largest differences. For n = 10 and α = 0.05, P(X ≤ 0) ≈ 0.001,
        // P(X ≤ 1) ≈ 0.011 and P(X ≤ 2) ≈ 0.055, so k = 2 and the interval runs from
        // sortedDiffs[1] to sortedDiffs[8].
        for (int j = 0; j < n; j++)
        {
            double cumProb = 0;
            for (int i = 0; i <= j; i++)
            {
                cumProb += BinomialCoeff(n, i) / Math.Pow(2, n);
            }
            if (cumProb <= alpha / 2) k = j + 1;
            else break;
        }

        // k = 0 happens when even 2^−n exceeds α/2, for example n = 5 gives 1/32 ≈ 0.031 > 0.025.
        // The fallback then uses 1.2533 times the SE of the mean around MedianOfDifferences.
        if (k >= 1 && k <= n)
        {
            tTestResult.MedianOfDiffCILower = sortedDiffs[k - 1];
            tTestResult.MedianOfDiffCIUpper = sortedDiffs[n - k];
        }
        else
        {
            // Fallback: normal approximation
            double se = 1.2533 * sortedDiffs.StandardDeviation() / Math.Sqrt(n);
            double z = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 1 - alpha / 2);
            tTestResult.MedianOfDiffCILower = tTestResult.MedianOfDifferences - z * se;
            tTestResult.MedianOfDiffCIUpper = tTestResult.MedianOfDifferences + z * se;
        }
    }

    private static double BinomialCoeff(int n, int k)
    {
        if (k < 0 || k > n) return 0;
        if (k == 0 || k == n) return 1;
        double result = 1;
        // Multiplicative form in double over the smaller of k and n − k: C(10, 2) = 10/1 · 9/2 =
        // 45.
        for (int i = 0; i < Math.Min(k, n - k); i++)
            result = result * (n - i) / (i + 1);
        return result;
    }

    /// <summary>
    /// Confidence Interval for Difference Between Medians (Hodges-Lehmann).
    /// </summary>
    private void ComputeHodgesLehmann(double[] diffs, double confLevel, TTestResult tTestResult)
    {
        int n = diffs.Length;
        if (n < 2) return;

        // Compute all pairwise averages
        var avgs = new List<double>();
        // Every Walsh average, including each value paired with itself: n values give n(n + 1)/2
        // averages, so n = 3 gives 6.
        for (int i = 0; i < n; i++)
            for (int j = i; j < n; j++)
                avgs.Add((diffs[i] + diffs[j]) / 2.0);
        avgs.Sort();

        // Hodges-Lehmann estimate (median of pairwise means)
        tTestResult.HodgesLehmann = MedianOf(avgs.ToArray());

        // CI: pair order statistics
        double alpha = 1 - confLevel;
        int m = avgs.Count;
        double z = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 1 - alpha / 2);
        // The lower and upper indices sit z·se either side of the centre (m + 1)/2 and are clamped
        // to the list. For n = 3: se = sqrt(3·4·7/24) ≈ 1.87 and z ≈ 1.96, so lower = floor(3.5 −
        // 3.67) − 1 = −2, clamped to 0, and upper = ceil(7.17) − 1 = 7, clamped to 5. The interval
        // spans all six averages.
        double se = Math.Sqrt((double)n * (n + 1) * (2 * n + 1) / 24.0);

        int lower = Math.Max(0, (int)Math.Floor((m + 1) / 2.0 - z * se) - 1);
        int upper = Math.Min(avgs.Count - 1, (int)Math.Ceiling((m + 1) / 2.0 + z * se) - 1);

        // The same bounds are also written to the difference-between-medians fields.
        tTestResult.HodgesLehmannCILower = avgs[lower];
        tTestResult.HodgesLehmannCIUpper = avgs[upper];
        tTestResult.DiffBetweenMediansCILower = avgs[lower];
        tTestResult.DiffBetweenMediansCIUpper = avgs[upper];
    }

    /// <summary>
    /// AIC-based model comparison: parametric (normal) vs nonparametric (distribution-free) model for differences.
    /// </summary>
    private void ComputeModelComparisonAIC(double[] d1, double[] d2, double[] diffs, TTestResult tTestResult)
    {
        int n = diffs.Length;
        if (n < 3) return;

        // Parametric: fit normal to differences, compute log-likelihood
        double mean = diffs.Average();
        // var holds the sum of squares, and sd is the maximum-likelihood SD with divisor n, so the
        // last log-likelihood term equals n/2. The 1e-15 only guards against a zero SD.
        double var = diffs.Sum(d => (d - mean) * (d - mean));
        double sd = Math.Sqrt(var / n);
        double ll_normal = -n / 2.0 * Math.Log(2 * Math.PI)
                         - n * Math.Log(Math.Max(sd, 1e-15))
                         - var / (2.0 * sd * sd + 1e-15);
        double aic_normal = -2 * ll_normal + 2 * 2; // 2 params (mu, sigma)
        tTestResult.AIC_Parametric = aic_normal;

        // Nonparametric: Laplace location model around the median
        double median = MedianOf(diffs.OrderBy(x => x).ToArray());
        // mad is the mean absolute deviation from the median, used as the Laplace scale, and the
        // last term reduces to n. Both AICs count 2 parameters, so the lower value favours that
        // model on fit alone.
        double mad = diffs.Sum(d => Math.Abs(d - median)) / n;
        double ll_nonpar = -n * Math.Log(2 * Math.Max(mad, 1e-15))
                         - diffs.Sum(d => Math.Abs(d - median)) / Math.Max(mad, 1e-15);
        double aic_nonpar = -2 * ll_nonpar + 2 * 2; // 2 params (median, scale)
        tTestResult.AIC_Nonparametric = aic_nonpar;
    }

    /// <summary>
    /// Spearman rank correlation coefficient and exact permutation p-value for paired data.
    /// All permutations are enumerated for small samples; larger samples use the t approximation.
    /// </summary>
    private void ComputeSpearmanCorrelation(double[] x, double[] y, TTestResult tTestResult)
    {
        // Pairs by index up to the shorter array. Fewer than 3 pairs leave the Spearman fields
        // unset.
        int n = Math.Min(x.Length, y.Length);
        if (n < 3) return;

        // Rank both arrays
        var ranksX = ComputeRanks(x.Take(n).ToArray());
        var ranksY = ComputeRanks(y.Take(n).ToArray());
        
        // Pearson correlation on ranks
        double meanX = ranksX.Average();
        double meanY = ranksY.Average();
        double sumXY = 0, sumX2 = 0, sumY2 = 0;
        
        for (int i = 0; i < n; i++)
        {
            double dx = ranksX[i] - meanX;
            double dy = ranksY[i] - meanY;
            sumXY += dx * dy;
            sumX2 += dx * dx;
            sumY2 += dy * dy;
        }
        
        // Pearson correlation on average ranks; a constant series (zero rank variance) gives rho =
        // 0.
        double rho = (sumX2 > 0 && sumY2 > 0) ? sumXY / Math.Sqrt(sumX2 * sumY2) : 0;
        tTestResult.SpearmanR = rho;
        
        // Exact permutation p-value (two-tailed) for permutation tests
        // For n < 10, enumerate all permutations for exact p-value
        if (n < 10)
        {
            // For n < 10, every one of the n! orderings of Y's ranks is tried, up to 362880 at n =
            // 9. The identity ordering is among them, so count ≥ 1 and p > 0. Permuting keeps the
            // sum of squares, so sumPx2 equals sumY2.
            double rhoAbs = Math.Abs(rho);
            int countTwoTailed = 0, countOneTailed = 0, count = 0;
            
            foreach (var perm in Permutations(Enumerable.Range(0, n).ToArray()))
            {
                double sumPxy = 0, sumPx2 = 0, sumPy2 = 0;
                for (int i = 0; i < n; i++)
                {
                    double dx = ranksX[i] - meanX;
                    double dy = ranksY[perm[i]] - meanY;
                    sumPxy += dx * dy;
                    sumPx2 += dy * dy;
                }
                double rhoPerm = (sumX2 > 0 && sumPx2 > 0) ? sumPxy / Math.Sqrt(sumX2 * sumPx2) : 0;
                
                // The 1e-12 tolerance counts permutations that tie the observed value despite
                // rounding. The one-tailed count follows the sign of the observed rho.
                if (Math.Abs(rhoPerm) >= rhoAbs - 1e-12) countTwoTailed++;
                if ((rho >= 0 && rhoPerm >= rho - 1e-12) || (rho < 0 && rhoPerm <= rho + 1e-12)) countOneTailed++;
                count++;
            }
            
            tTestResult.SpearmanP = (double)countTwoTailed / count;
            tTestResult.SpearmanPOneTailed = (double)countOneTailed / count;
        }
        else
        {
            // For large n, use t-distribution approximation
            if (Math.Abs(rho) < 1.0 && n > 2)
            {
                // t = rho·sqrt((n − 2)/(1 − rho²)), so rho = 0.5 at n = 12 gives 0.5·sqrt(10/0.75)
                // ≈ 1.83 on 10 df. |rho| = 1 takes the else branch and reports p = 0 and a
                // one-tailed p of 0.
                double tStat = rho * Math.Sqrt((n - 2) / (1 - rho * rho));
                var t = new MathNet.Numerics.Distributions.StudentT(0, 1, n - 2);
                double p = 1.0 - t.CumulativeDistribution(Math.Abs(tStat));
                tTestResult.SpearmanPOneTailed = p;
                tTestResult.SpearmanP = 2 * p;
            }
            else
            {
                tTestResult.SpearmanP = rho == 0 ? 1.0 : 0.0;
                tTestResult.SpearmanPOneTailed = tTestResult.SpearmanP / 2;
            }
        }
    }
    
    private static double[] ComputeRanks(double[] values)
    {
        int n = values.Length;
        // Average ranks for ties, counted from 1: {5, 3, 5} gives 2.5, 1 and 2.5.
        var indices = Enumerable.Range(0, n).OrderBy(i => values[i]).ToArray();
        var ranks = new double[n];
        int i2 = 0;
        while (i2 < n)
        {
            int j = i2;
            while (j < n - 1 && values[indices[j + 1]] == values[indices[j]]) j++;
            double avgRank = (i2 + 1 + j + 1) / 2.0;
            for (int k = i2; k <= j; k++) ranks[indices[k]] = avgRank;
            i2 = j + 1;
        }
        return ranks;
    }

    private static double MedianOf(double[] sorted)
    {
        int n = sorted.Length;
        // The input must already be sorted ascending. An empty array gives NaN instead of
        // throwing.
        if (n == 0) return double.NaN;
        return n % 2 == 1
            ? sorted[n / 2]
            : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    /// <summary>
    /// Generates all permutations of an array (Heap's algorithm, iterative).
    /// </summary>
    private static IEnumerable<int[]> Permutations(int[] arr)
    {
        int n = arr.Length;
        var c = new int[n];
        // Works on a copy so the caller's array is untouched, and yields a fresh clone at each
        // step so callers may keep earlier permutations. c holds the per-level counters of the
        // iterative Heap scheme; n values yield n! arrays, the first in input order.
        var a = (int[])arr.Clone();
        yield return (int[])a.Clone();
        
        int i = 0;
        while (i < n)
        {
            if (c[i] < i)
            {
                if (i % 2 == 0)
                    (a[0], a[i]) = (a[i], a[0]);
                else
                    (a[c[i]], a[i]) = (a[i], a[c[i]]);
                yield return (int[])a.Clone();
                c[i]++;
                i = 0;
            }
            else
            {
                c[i] = 0;
                i++;
            }
        }
    }

    /// <summary>
    /// Calculates Cook's distance for a mean-only model from leave-one-out means.
    /// Observations above 4/n are flagged as influential.
    /// </summary>
    internal static void ComputeCooksD(double[] data, out double[] cooksD, out List<int> influential)
    {
        int n = data.Length;
        double mean = data.Average();
        // sd holds the sample variance with divisor n − 1, which is the divisor of the distance
        // below.
        double sd = data.Sum(x => (x - mean) * (x - mean)) / (n - 1);

        cooksD = new double[n];
        influential = new List<int>();

        double threshold = 4.0 / n;

        for (int i = 0; i < n; i++)
        {
            // Leave-one-out mean
            double looMean = (mean * n - data[i]) / (n - 1);
            double delta = mean - looMean;
            cooksD[i] = n * delta * delta / sd;

            if (cooksD[i] > threshold)
                influential.Add(i);
        }
    }
}
