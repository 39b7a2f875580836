using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.VarianceTests;

/// <summary>
/// Statistiche variance utilities.
/// </summary>
internal static class VarianceTests
{
    /// <summary>
    /// Bartlett test for homogeneity of variances.
    /// More sensitive to normality violations than Levene.
    /// </summary>
    public static TestResult Bartlett(double[][] groups)
    {
        // Groups with fewer than two values carry no variance information (zero degrees of freedom).
        groups = groups.Where(g => g.Length >= 2).ToArray();
        int k = groups.Length;
        // With fewer than two groups there is nothing to compare; reports no evidence of
        // heterogeneity.
        if (k < 2) return new TestResult { Statistic = 0, PValue = 1 };

        int N = groups.Sum(g => g.Length);
        int[] ni = groups.Select(g => g.Length).ToArray();

        // Sample variances
        double[] si2 = new double[k];
        for (int i = 0; i < k; i++)
        {
            double mean = groups[i].Average();
            double ss = 0;
            for (int j = 0; j < ni[i]; j++)
                ss += (groups[i][j] - mean) * (groups[i][j] - mean);
            // Sample variance with n - 1; requires each group to have at least two values.
            si2[i] = ss / (ni[i] - 1);
        }

        // Pooled variance
        double sp2 = 0, totalDf = 0;
        for (int i = 0; i < k; i++)
        {
            sp2 += (ni[i] - 1) * si2[i];
            totalDf += ni[i] - 1;
        }
        sp2 /= totalDf;

        // All values identical across groups: the statistic is defined as 0 with p = 1.
        if (sp2 <= 0) return new TestResult { Statistic = 0, PValue = 1 };

        // Bartlett statistic
        double numerator = 0;
        for (int i = 0; i < k; i++)
            numerator += (ni[i] - 1) * Math.Log(si2[i] > 0 ? si2[i] : 1e-300);

        // Uncorrected statistic (N - k)·ln s²p - Σ(nᵢ - 1)·ln s²ᵢ.
        double lnUncorrected = (N - k) * Math.Log(sp2) - numerator;

        // Correction factor
        double correction = 1.0 + (1.0 / (3.0 * (k - 1))) *
            (groups.Sum(g => 1.0 / (g.Length - 1)) - 1.0 / (N - k));

        double T = lnUncorrected / correction;

        int df = k - 1;
        // Chi-squared with k - 1 degrees of freedom; Max(0, p) removes negative rounding.
        double p = 1.0 - ChiSquared.CDF(df, T);
        return new TestResult { Statistic = T, PValue = Math.Max(0, p) };
    }

    /// <summary>
    /// Levene's test for homogeneity of variances (using group means).
    /// Robust against non-normality.
    /// </summary>
    public static TestResult Levene(double[][] groups)
    {
        return LeveneCore(groups, useMedian: false);
    }

    /// <summary>
    /// Brown-Forsythe test for homogeneity of variances (Levene with group medians).
    /// Most robust variant against non-normality and outliers.
    /// </summary>
    public static TestResult BrownForsythe(double[][] groups)
    {
        return LeveneCore(groups, useMedian: true);
    }

    /// <summary>
    /// Core implementation of Levene/Brown-Forsythe test.
    /// useMedian=false → Levene's original (deviations from mean)
    /// useMedian=true → Brown-Forsythe (deviations from median)
    /// </summary>
    private static TestResult LeveneCore(double[][] groups, bool useMedian)
    {
        int k = groups.Length;
        if (k < 2) return new TestResult { Statistic = 0, PValue = 1 };

        int N = groups.Sum(g => g.Length);
        int[] ni = groups.Select(g => g.Length).ToArray();

        // Compute absolute deviations from group mean or median
        var devGroups = new double[k][];
        for (int i = 0; i < k; i++)
        {
            // Choosing the mean or the median is the only difference between Levene and
            // Brown-Forsythe.
            double center   = useMedian ? Median(groups[i]) : groups[i].Average();
            devGroups[i] = new double[ni[i]];
            for (int j = 0; j < ni[i]; j++)
                devGroups[i][j] = Math.Abs(groups[i][j] - center);
        }

        // Grand mean of deviations
        double grandMean = 0;
        int totalCount = 0;
        for (int i = 0; i < k; i++)
        {
            for (int j = 0; j < devGroups[i].Length; j++)
            {
                grandMean += devGroups[i][j];
                totalCount++;
            }
        }
        grandMean /= totalCount;

        // Between-group sum of squares
        double ssBetween = 0;
        for (int i = 0; i < k; i++)
        {
            double gm = devGroups[i].Average();
            ssBetween += ni[i] * (gm - grandMean) * (gm - grandMean);
        }

        // Within-group sum of squares
        double ssWithin = 0;
        for (int i = 0; i < k; i++)
        {
            double gm = devGroups[i].Average();
            for (int j = 0; j < devGroups[i].Length; j++)
                ssWithin += (devGroups[i][j] - gm) * (devGroups[i][j] - gm);
        }

        int df1 = k - 1;
        int df2 = N - k;

        // No residual degrees of freedom or zero spread of deviations gives F = 0 and p = 1.
        if (df2 <= 0 || ssWithin <= 0)
            return new TestResult { Statistic = 0, PValue = 1 };

        // One-way ANOVA F on absolute deviations, e.g. k = 3, N = 30 gives df = (2, 27).
        double F = (ssBetween / df1) / (ssWithin / df2);
        double p = 1.0 - FisherSnedecor.CDF(df1, df2, F);
        return new TestResult { Statistic = F, PValue = Math.Max(0, p) };
    }

    private static double Median(double[] data)
    {
        var sorted = data.OrderBy(x => x).ToArray();
        int n = sorted.Length;
        // An empty group reports a median of 0.
        if (n == 0) return 0;
        // Even counts average the two middle values, e.g. {1, 3, 5, 7} gives 4.
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    public readonly struct TestResult
    {
        public double Statistic { get; init; }
        public double PValue    { get; init; }
    }
}
