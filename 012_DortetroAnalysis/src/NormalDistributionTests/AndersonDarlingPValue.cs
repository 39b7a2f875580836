/*
 * Turns an Anderson–Darling A² value and a sample size into an approximate p-value. The statistic
 * is first scaled up for small samples. One of four exponential-quadratic curves is then picked by
 * the scaled value, and the result is clamped to [0, 1].
 */
namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// Computes an approximate p-value for the Anderson–Darling A² statistic.
/// Based on D'Agostino &amp; Stephens (1986).
/// </summary>
internal static class AndersonDarlingPValue
{
    public static double Compute(double a2, int n)
    {
        if (double.IsNaN(a2) || a2 <= 0) return 1.0;

        // For n = 10 the factor is 1 + 0.075 + 0.0225 = 1.0975, so A² = 0.5 becomes 0.54875 and
        // falls in the third branch.
        double modifiedStatistic = a2 * (1.0 + 0.75 / n + 2.25 / ((double)n * n));
        double p;

        if (modifiedStatistic < 0.2)
            p = 1.0 - Math.Exp(-13.436 + 101.14 * modifiedStatistic - 223.73 * modifiedStatistic * modifiedStatistic);
        else if (modifiedStatistic < 0.34)
            p = 1.0 - Math.Exp(-8.318 + 42.796 * modifiedStatistic - 59.938 * modifiedStatistic * modifiedStatistic);
        else if (modifiedStatistic < 0.6)
            p = Math.Exp(0.9177 - 4.279 * modifiedStatistic - 1.38 * modifiedStatistic * modifiedStatistic);
        else if (modifiedStatistic < 10.0)
            p = Math.Exp(1.2937 - 5.709 * modifiedStatistic + 0.0186 * modifiedStatistic * modifiedStatistic);
        else
            p = 0.0;

        return Math.Max(0.0, Math.Min(1.0, p));
    }
}
