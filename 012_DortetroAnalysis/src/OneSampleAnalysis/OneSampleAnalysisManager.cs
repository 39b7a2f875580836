/*
 * Runs a one-sample analysis by packing the parameters into a one-column descriptive-statistics
 * request and copying the first result row into a OneSampleAnalysisResult. Each block of result
 * fields is filled only when its switch is on and the row holds a usable value. The sign test,
 * post-hoc power and Bayes factor are computed here from the raw values and the copied t-test
 * results. Power and the Bayes factor read TPerformed, TStatistic and CohensD, so they must run
 * after the t-test block.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using Dortetro.Analysis.DescriptiveStatistics;

namespace Dortetro.Analysis.OneSampleAnalysis;

public class OneSampleAnalysisManager
{
    public OneSampleAnalysisResult Perform(OneSampleAnalysisParameter parameter)
    {
        // N, ColumnName and ReferenceValue are set before the empty check, so empty input still
        // returns a result with N = 0 and every statistic left at NaN.
        var result = new OneSampleAnalysisResult
        {
            ColumnName = parameter.DataColumnName ?? string.Empty,
            ReferenceValue = parameter.ReferenceValue,
            N = parameter.DataValues?.Length ?? 0
        };

        if (parameter.DataValues == null || parameter.DataValues.Length == 0)
            return result;

        // The single data column is copied into a new list, and a null column name falls back to
        // "Y".
        var descParams = new DescriptiveStatisticsParameter
        {
            TableName = parameter.TableName,
            ColumnReferences = parameter.ColumnReferences,
            Alpha = parameter.Alpha,
            ConfidenceLevel = parameter.ConfidenceLevel,
            ReferenceValue = parameter.ReferenceValue,
            PerformOneSampleT = parameter.PerformOneSampleT,
            PerformWilcoxon = parameter.PerformWilcoxon,
            ComputeEquivalenceTest = parameter.ComputeEquivalenceTest,
            EquivalenceBound = parameter.EquivalenceBound,
            ComputeBootstrapCIs = parameter.ComputeBootstrapCI,
            BootstrapCount = parameter.BootstrapCount,
            ShowRobust = parameter.ShowRobust,
            PerformShapiroWilk = parameter.PerformShapiroWilk,
            PerformAndersonDarling = parameter.PerformAndersonDarling,
            PerformKS = parameter.PerformKS,
            PerformDAgostino = parameter.PerformDAgostino,
            ShowDiagnosticPlotData = parameter.ShowDiagnosticPlotData,
            DataColumns = new List<List<double>> { new List<double>(parameter.DataValues) },
            DataColumnNames = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new[] { parameter.DataColumnName ?? "Y" })
        };

        var manager = new DescriptiveStatisticsManager();
        var descResult = manager.PerformDescriptiveStatistics(descParams);
        // Only the first entry is read because exactly one column was submitted. If there is none,
        // the result keeps only the fields set above.
        var r = descResult?.ResultEntries?.FirstOrDefault();
        if (r == null) return result;

        result.Mean = r.Mean;
        result.SD = r.SD;
        result.SEM = r.SEM;
        result.Median = r.Median;
        result.MeanCILower = r.CILower;
        result.MeanCIUpper = r.CIUpper;
        result.MedianCILower = r.MedianCILo;
        result.MedianCIUpper = r.MedianCIHi;
        result.Min = r.Min;
        result.Max = r.Max;
        result.FirstQuartile = r.FirstQuartile;
        result.ThirdQuartile = r.ThirdQuartile;

        // A degrees-of-freedom value of zero is treated as the t-test not having produced a
        // result, so TPerformed stays false.
        if (parameter.PerformOneSampleT && r.OneSampleTDf > 0)
        {
            result.TPerformed = true;
            result.TStatistic = r.OneSampleT;
            result.TDegreesOfFreedom = r.OneSampleTDf;
            result.TPValue = r.OneSampleTPValue;
            result.CohensD = r.CohensD;
            result.HedgesG = r.HedgesG;
            result.CohensDCILower = r.CohensDCILo;
            result.CohensDCIUpper = r.CohensDCIHi;
        }

        // A NaN p-value in the row marks the Wilcoxon test as not computed. The same NaN check
        // gates the TOST and bootstrap blocks below.
        if (parameter.PerformWilcoxon && !double.IsNaN(r.WilcoxonPValue))
        {
            result.WilcoxonPerformed = true;
            result.WilcoxonW = r.WilcoxonW;
            result.WilcoxonPValue = r.WilcoxonPValue;
        }

        if (parameter.ComputeEquivalenceTest && !double.IsNaN(r.TOSTp))
        {
            result.TostPerformed = true;
            result.TostP = r.TOSTp;
            result.TostConclusion = r.TOSTConclusion ?? string.Empty;
        }

        if (parameter.ComputeBootstrapCI && !double.IsNaN(r.BootstrapCIMeanLo))
        {
            result.BootstrapPerformed = true;
            result.BootstrapDLower = r.BootstrapCIMeanLo;
            result.BootstrapDUpper = r.BootstrapCIMeanHi;
        }

        if (parameter.ShowRobust)
        {
            // RobustPerformed is true if either the Huber or the trimmed mean is a number. All
            // three robust values are copied regardless, NaN included.
            result.RobustPerformed = !double.IsNaN(r.HuberM) || !double.IsNaN(r.TrimmedMean10);
            result.HuberLocation = r.HuberM;
            result.TrimmedMean10 = r.TrimmedMean10;
            result.WinsorizedMean10 = r.WinsorizedMean10;
        }

        // Normality tests
        if (r.ShapiroWilkPerformed)
        {
            result.ShapiroPerformed = true;
            result.ShapiroW = r.ShapiroWilkW;
            result.ShapiroP = r.ShapiroWilkPValue;
            // Passing means p ≥ Alpha, so p = 0.05 with Alpha = 0.05 counts as passed.
            result.ShapiroPassed = r.ShapiroWilkPValue >= parameter.Alpha;
        }

        // Diagnostic plot data (QQ)
        if (parameter.ShowDiagnosticPlotData)
        {
            var qqData = r.QQData;
            if (qqData != null && qqData.Count > 0)
            {
                // A new list is made, so the result does not share the row's list instance.
                result.QQData = new List<(double Theoretical, double Sample)>(r.QQData);
            }
        }

        // Sign test (non-parametric): count proportions above/below reference value
        if (parameter.PerformSignTest)
        {
            // Values equal to the reference count in neither group and so drop out of nTests. For
            // example, {1, 2, 3, 3, 5} with reference 3 gives above 1, below 2, nTests 3.
            int above = parameter.DataValues.Count(v => v > parameter.ReferenceValue);
            int below = parameter.DataValues.Count(v => v < parameter.ReferenceValue);
            int nTests = above + below;
            if (nTests > 0)
            {
                result.SignPerformed = true;
                result.SignPositive = above;
                result.SignNegative = below;
                // Two-sided binomial test: min(above,below) is the smaller count, compute exact binomial p
                int smaller = Math.Min(above, below);
                var binom = new Binomial(0.5, nTests);
                // The two-sided p is twice the lower tail at the smaller count, capped at 1. For
                // example, 9 above and 1 below gives 2 × 11/1024 ≈ 0.0215.
                double sigP = 2.0 * binom.CumulativeDistribution(smaller);
                result.SignPValue = Math.Min(1.0, sigP);
            }
        }

        // Post-hoc power (observed power given observed effect size and N)
        if (parameter.PerformPowerAnalysis && result.TPerformed && !double.IsNaN(result.CohensD))
        {
            int n = result.N;
            int df = result.TDegreesOfFreedom;
            // For example, d = 0.5 with n = 16 gives δ = 2.
            double noncentrality = result.CohensD * Math.Sqrt(n);  // δ = d × √n
            // This is the upper two-sided critical value: Alpha = 0.05 takes the 0.975 quantile of
            // the central t with df degrees of freedom.
            double tCrit = StudentT.InvCDF(0.0, 1.0, df, 1.0 - parameter.Alpha / 2.0);
            // Two-sided power under the shifted t approximation: P = 1 − F(t_crit − δ) + F(−t_crit − δ)
            double pObs = 1.0 - StudentTNoncentralCdf(t_crit: tCrit, df: df, ncp: noncentrality)
                              + StudentTNoncentralCdf(t_crit: -tCrit, df: df, ncp: noncentrality);
            result.PowerPerformed = true;
            // Clamping keeps the approximate power within [0, 1].
            result.Power = Math.Max(0.0, Math.Min(1.0, pObs));
        }

        // Bayes Factor BF₁₀ (JZS prior, Rouder et al. 2009)
        if (parameter.ComputeBayesFactor && result.TPerformed)
        {
            result.BayesPerformed = true;
            // The effect-size prior uses scale 0.707, passed as r.
            result.BayesFactor10 = JzsBf10(
                t: result.TStatistic,
                n: result.N,
                r: 0.707);    // scale of 1/√2 gives default JZS prior
        }

        return result;
    }

    #region Helpers

    /// <summary>
    /// Evaluates the central t CDF at t_crit − ncp, shifting the distribution by the noncentrality
    /// instead of using a true noncentral t.
    /// </summary>
    private static double StudentTNoncentralCdf(double t_crit, int df, double ncp)
    {
        // Approximation for non-central t CDF via the central t shifted by the noncentrality
        return StudentT.CDF(0.0, 1.0, df, t_crit - ncp);
    }

    /// <summary>
    /// Computes BF₁₀ using the Jeffreys-Zellner-Siow (JZS) prior on effect size
    /// (Rouder et al. 2009). Numerical integration over g = u² with u = r / |z| at half-normal quantile grid points.
    /// </summary>
    private static double JzsBf10(double t, int n, double r)
    {
        // One or fewer observations leave no degrees of freedom, and a NaN t cannot be integrated,
        // so both cases return NaN.
        if (n <= 1 || double.IsNaN(t)) return double.NaN;
        double df = n - 1;

        // H0 log-likelihood kernel: log (1 + t²/df)^(-(df+1)/2)
        double logBf0 = -(df + 1.0) / 2.0 * Math.Log(1.0 + t * t / df);

        // H1: average the likelihood ratio over g = u², u = r / Φ⁻¹(½ + (i+½)/(2·steps)), so g ~ InvGamma(½, r²/2)
        int steps = 10_000;
        double sum = 0.0;
        for (int i = 0; i < steps; i++)
        {
            // The probabilities 0.5 + (i + ½)/(2·steps) are evenly spaced midpoints in (0.5, 1),
            // so each normal quantile is positive and the grid follows a half-normal. For i = 0
            // the quantile is near zero, which makes u and g very large.
            double u = r / Normal.InvCDF(0.0, 1.0, 0.5 + (i + 0.5) / steps / 2.0);
            double g = u * u;
            double logF1 =
                -0.5 * Math.Log(1.0 + n * g)
                - (df + 1.0) / 2.0 * Math.Log(1.0 + t * t / (df * (1.0 + n * g)));
            // Each term is the H1 likelihood at this g divided by the H0 kernel. Averaging these
            // ratios over the grid gives BF₁₀ directly.
            sum += Math.Exp(logF1 - logBf0);
        }
        double medianPsi = sum / steps;
        // Overflow in the sum or a zero average makes the factor unusable, so NaN is returned
        // instead.
        if (!double.IsFinite(medianPsi) || medianPsi <= 0) return double.NaN;
        return medianPsi;
    }

    #endregion
}
