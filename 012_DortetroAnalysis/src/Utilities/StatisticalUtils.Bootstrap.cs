namespace Dortetro.Analysis.Utilities;

/// <summary>
/// Statistiche utilities.
/// </summary>
internal static class BootstrapUtils
{
    /// <summary>
    /// Computes percentile CI from sorted bootstrap distribution.
    /// alpha = 1 - confidence. E.g., confidence=0.95, alpha=0.05 → 2.5th ~ 97.5th percentile.
    /// </summary>
    public static (double Lower, double Upper) PercentileCI(double[] sortedStats, double alpha)
    {
        int B = sortedStats.Length;
        if (B == 0) return (double.NaN, double.NaN);
        // Index is floor(α/2·B) clamped into range, e.g. B = 1000, α = 0.05 gives indices 25 and
        // 975.
        int lo = Math.Clamp((int)(alpha / 2.0 * B), 0, B - 1);
        int hi = Math.Clamp((int)((1.0 - alpha / 2.0) * B), 0, B - 1);
        return (sortedStats[lo], sortedStats[hi]);
    }

    /// <summary>
    /// Bias-corrected and accelerated bootstrap CI (Efron 1987).
    /// bootStats: Bootstrap statistic（unsorted）
    /// jackStats: Jackknife per-sample statistics (for acceleration estimation)
    /// observed: Observed sample statistic
    /// </summary>
    public static (double Lower, double Upper) BCaCI(
        double[] bootStats, double[] jackStats, double observed, double alpha)
    {
        int B = bootStats.Length;
        if (B == 0) return (double.NaN, double.NaN);

        // Sorts a copy so the caller's bootstrap array is left unchanged.
        var sortedStats = (double[])bootStats.Clone();
        Array.Sort(sortedStats);

        // Bias correction Z₀
        int countBelow = sortedStats.Count(s => s < observed);
        // The proportion below the observed value is clamped to [0.001, 0.999] so z0 stays finite
        // when every sample falls on one side.
        double z0 = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1,
            Math.Clamp((double)countBelow / B, 0.001, 0.999));

        // Acceleration constant a
        double a = ComputeAcceleration(jackStats);

        // Alpha quantiles
        double zAlpha2 = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, alpha / 2.0);
        double z1MinusAlpha2 = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 1.0 - alpha / 2.0);

        double pLow = MathNet.Numerics.Distributions.Normal.CDF(0, 1,
            z0 + (z0 + zAlpha2) / (1.0 - a * (z0 + zAlpha2)));
        double pHigh = MathNet.Numerics.Distributions.Normal.CDF(0, 1,
            z0 + (z0 + z1MinusAlpha2) / (1.0 - a * (z0 + z1MinusAlpha2)));

        // Adjusted percentiles map to indices the same way as PercentileCI.
        int iLow = Math.Clamp((int)(pLow * B), 0, B - 1);
        int iHigh = Math.Clamp((int)(pHigh * B), 0, B - 1);

        return (sortedStats[iLow], sortedStats[iHigh]);
    }

    /// <summary>
    /// Estimates acceleration constant a from jackknife statistics.
    /// a = Σ(θ̄ - θ_{(i)})³ / (6 · (Σ(θ̄ - θ_{(i)})²)^(3/2))
    /// </summary>
    private static double ComputeAcceleration(double[] jackStats)
    {
        if (jackStats == null || jackStats.Length < 2) return 0.0;

        double mean = jackStats.Average();
        double num = 0, denom = 0;
        for (int i = 0; i < jackStats.Length; i++)
        {
            double d = mean - jackStats[i];
            num += d * d * d;
            denom += d * d;
        }

        double den = 6.0 * Math.Pow(denom, 1.5);
        // Equal jackknife values give a zero denominator, so acceleration is set to 0.
        return den > 1e-15 ? num / den : 0.0;
    }

    /// <summary>
    /// Computes standard deviation from bootstrap sample.
    /// </summary>
    public static double StandardDeviation(double[] values)
    {
        // Fewer than two values gives 0 rather than an undefined variance.
        if (values.Length < 2)
            return 0;
        double mean = values.Average();
        double variance = 0;
        for (int i = 0; i < values.Length; i++)
            variance += (values[i] - mean) * (values[i] - mean);
        return Math.Sqrt(variance / (values.Length - 1));
    }
}
