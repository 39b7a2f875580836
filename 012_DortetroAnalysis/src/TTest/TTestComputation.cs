/*
 * Runs independent (pooled or Welch) and paired t-tests, returning the statistic, p-value, df,
 * significance against alpha and a confidence interval for the mean difference. Each test reduces
 * its samples to an estimate, a standard error and df, then uses shared helpers. ComputeStatistic
 * guards against a zero standard error, ComputePValue gives a one- or two-tailed p-value and
 * ComputeCI builds a symmetric Student-t interval. One-tailed p-values are upper-tail, testing
 * whether the first mean is larger.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;

namespace Dortetro.Analysis.TTest;

internal static class TTestComputation
{
    // ───────────────────────────────────────────────
    // TWO-SAMPLE (INDEPENDENT) t-TEST
    // ───────────────────────────────────────────────
    public static TTestOutput TwoSample(
        double[] sample1, double[] sample2,
        bool assumeEqualVariances, bool twoTailed,
        double alpha, double ciLevel)
    {
        int n1 = sample1.Length;
        int n2 = sample2.Length;
        double mean1 = sample1.Average();
        double mean2 = sample2.Average();
        double var1 = Variance(sample1, mean1);
        double var2 = Variance(sample2, mean2);
        double estimate = mean1 - mean2;

        double se, df;
        if (assumeEqualVariances)
        {
            se = Math.Sqrt(((n1 - 1) * var1 + (n2 - 1) * var2) / (n1 + n2 - 2) * (1.0 / n1 + 1.0 / n2));
            df = n1 + n2 - 2;
        }
        else
        {
            se = Math.Sqrt(var1 / n1 + var2 / n2);
            double num = Math.Pow(var1 / n1 + var2 / n2, 2);
            double denom = Math.Pow(var1 / n1, 2) / (n1 - 1) + Math.Pow(var2 / n2, 2) / (n2 - 1);
            // Welch–Satterthwaite df. When both variances are zero, denom is 0 and df falls back
            // to the pooled n1 + n2 − 2.
            df = denom > 0 ? num / denom : n1 + n2 - 2;
        }

        // The larger absolute mean sets the scale for deciding whether an estimate is numerically
        // zero when the standard error vanishes.
        double t = ComputeStatistic(estimate, se, Math.Max(Math.Abs(mean1), Math.Abs(mean2)));
        double pValue = ComputePValue(t, df, twoTailed);
        var (ciLower, ciUpper) = ComputeCI(estimate, se, df, ciLevel);

        return new TTestOutput
        {
            Statistic = t,
            PValue = pValue,
            DegreesOfFreedom = df,
            Significant = pValue < alpha,
            CILower = ciLower,
            CIUpper = ciUpper,
        };
    }

    // ───────────────────────────────────────────────
    // PAIRED t-TEST
    // ───────────────────────────────────────────────
    public static TTestOutput Paired(
        double[] sample1, double[] sample2,
        bool twoTailed, double alpha, double ciLevel)
    {
        // Pairs are matched by index, and only the first n values of each array are used.
        int n = Math.Min(sample1.Length, sample2.Length);
        var diffs = new double[n];
        for (int i = 0; i < n; i++)
            diffs[i] = sample1[i] - sample2[i];

        double meanDiff = diffs.Average();
        // This is the standard error of the mean difference, not the SD: differences 1, 2, 3 give
        // variance 1 and sqrt(1/3) ≈ 0.577.
        double sdDiff = Math.Sqrt(Variance(diffs, meanDiff) / n);
        int df = n - 1;

        double t = ComputeStatistic(meanDiff, sdDiff,
            Math.Max(Math.Abs(sample1.Take(n).Average()), Math.Abs(sample2.Take(n).Average())));
        double pValue = ComputePValue(t, df, twoTailed);
        var (ciLower, ciUpper) = ComputeCI(meanDiff, sdDiff, df, ciLevel);

        return new TTestOutput
        {
            Statistic = t,
            PValue = pValue,
            DegreesOfFreedom = df,
            Significant = pValue < alpha,
            CILower = ciLower,
            CIUpper = ciUpper,
        };
    }

    /// <summary>
    /// Anchored zero test: when SE is essentially zero (constant samples) and the estimate is
    /// numerically zero relative to the scale of the data, return t = 0 rather than NaN.
    /// </summary>
    private static double ComputeStatistic(double estimate, double se, double scale)
    {
        if (se > 1e-15) return estimate / se;
        // Means of 1000 give a scale of 1000, so an estimate up to 1e-9 yields t = 0; a larger one
        // yields NaN, which ComputePValue passes on as a NaN p-value.
        return Math.Abs(estimate) <= 1e-12 * Math.Max(1.0, scale) ? 0.0 : double.NaN;
    }

    private static double ComputePValue(double t, double df, bool twoTailed)
    {
        if (df <= 0 || double.IsNaN(t)) return double.NaN;
        if (!twoTailed)
            return PValueHelpers.UpperTailStudentT(t, df);
        return Math.Min(1.0, PValueHelpers.TwoSidedStudentT(t, df));
    }

    private static (double Lower, double Upper) ComputeCI(double estimate, double se, double df, double ciLevel)
    {
        if (df <= 0 || se <= 0) return (double.NaN, double.NaN);
        double alpha = 1 - ciLevel;
        // ciLevel 0.95 gives alpha 0.05 and the 0.975 quantile.
        double tCrit = StudentT.InvCDF(0, 1, df, 1 - alpha / 2);
        return (estimate - tCrit * se, estimate + tCrit * se);
    }

    private static double Variance(double[] data, double mean)
    {
        double sum = 0;
        for (int i = 0; i < data.Length; i++)
            sum += (data[i] - mean) * (data[i] - mean);
        // Sample variance with an n − 1 denominator; a single value gives 0/0, which is NaN.
        return sum / (data.Length - 1);
    }

    internal readonly struct TTestOutput
    {
        public double Statistic { get; init; }
        public double PValue { get; init; }
        public double DegreesOfFreedom { get; init; }
        public bool Significant { get; init; }
        public double CILower { get; init; }
        public double CIUpper { get; init; }
    }
}
