namespace Dortetro.Analysis;

/// <summary>
/// P-value computation helpers using consistent degrees-of-freedom conventions.
/// </summary>
public static class PValueHelpers
{
    /// <summary>
    /// Two-sided p-value from a t-statistic with specific df.
    /// For LME (Satterthwaite), pass the per-coefficient df.
    /// For F-tests, pass the numerator df.
    /// </summary>
    public static double TwoSidedStudentT(double t, double df)
    {
        // Non-positive or NaN df returns 1, meaning no evidence.
        if (!(df > 0)) return 1.0;
        // Doubled lower tail at −|t|, so the sign of t is irrelevant and the result lies in [0,
        // 1].
        return 2.0 * MathNet.Numerics.Distributions.StudentT.CDF(0, 1, df, -Math.Abs(t));
    }

    /// <summary>
    /// Two-sided p-value from a z-score, for the rare normal approximation.
    /// Use only when df is explicitly large (>5000) or sample size is unavailable.
    /// </summary>
    public static double TwoSidedNormal(double z)
    {
        return 2.0 * MathNet.Numerics.Distributions.Normal.CDF(0, 1, -Math.Abs(z));
    }

    /// <summary>
    /// One-sided (upper tail) p-value from a t-statistic.
    /// Returns P(T >= t) for directional tests.
    /// </summary>
    public static double UpperTailStudentT(double t, double df)
    {
        // Undefined df returns 0.5, the value at t = 0 for any symmetric null distribution.
        if (!(df > 0)) return 0.5;
        // By symmetry P(T ≥ t) = P(T ≤ −t).
        return MathNet.Numerics.Distributions.StudentT.CDF(0, 1, df, -t);
    }
}
