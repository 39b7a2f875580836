/*
 * Computes Bayes factors for a full regression model against the intercept-only model from R², p
 * predictors and n observations. It uses either a BIC approximation or Simpson integration over g
 * on a logarithmic grid. Both methods clamp R² into [0, 1] and return an infinite BF₁₀ once R²
 * reaches 1 − 1e-15, where ln(1 − R²) would diverge.
 */
using System;
using static System.Math;
using Dortetro.Analysis.Bayesian.Counterparts;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
///     BIC-Approximation &amp; exakte g-Prior-Integration für Lineare Regression-Bayes-Faktoren.
/// </summary>
public static class LinearRegressionBayesFactor
{
    /// <summary>
    ///     BIC-Bayes-Faktor für R² mit n Obs und p Prädiktoren.
    ///     <c>ln(BF₁₀) = -0.5·(n·ln(1-R²) + p·ln(n))</c>.
    /// </summary>
    public static TTestBayesFactor.Result FullVsNull(double r2, int p, int n)
    {
        if (p < 1) throw new ArgumentException("p muss ≥ 1 sein", nameof(p));
        if (n <= p + 1) throw new ArgumentException("n muss > p+1 sein", nameof(n));
        if (r2 < 0) r2 = 0;
        if (r2 > 1) r2 = 1;
        if (r2 >= 1.0 - 1e-15) return new TTestBayesFactor.Result(double.PositiveInfinity, 0, BayesFactor.ClassifyBf(double.PositiveInfinity));
        // e.g. R² = 0.2, p = 1 and n = 50: 50·ln 0.8 ≈ −11.16 plus ln 50 ≈ 3.91 gives bicDiff ≈
        // −7.25 and BF₁₀ ≈ 37.
        double bicDiff = n * Log(1.0 - r2) + p * Log(n);
        double bf10 = Exp(-0.5 * bicDiff);
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }

    /// <summary>
    ///     Exakter Rouder-2012-Faktor für (partial) R² mit Cauchy-Prior auf den Effekt-Parameter.
    /// </summary>
    public static TTestBayesFactor.Result FullVsNullExactGPrior(double r2, int p, int n)
    {
        if (p < 1) throw new ArgumentException("p muss ≥ 1 sein", nameof(p));
        if (n <= p + 1) throw new ArgumentException("n muss > p+1 sein", nameof(n));
        if (r2 < 0) r2 = 0;
        if (r2 > 1) r2 = 1;
        if (r2 >= 1.0 - 1e-15) return new TTestBayesFactor.Result(double.PositiveInfinity, 0, BayesFactor.ClassifyBf(double.PositiveInfinity));
        // ln g runs from ln 1e-5 to ln 1e5 over 1000 Simpson intervals, with the same 1, 4, 2, …,
        // 4, 1 weights.
        double lo = Log(1e-5), hi = Log(1e5), h = (hi - lo) / 1000.0;
        double sum = 0;
        for (int i = 0; i <= 1000; ++i)
        {
            double g = Exp(lo + i * h);
            int w = (i == 0 || i == 1000) ? 1 : (i % 2 == 1 ? 4 : 2);
            // t1 is the Bayes factor given g, (1+g)^((n−p−1)/2)·(1+g(1−R²))^(−(n−1)/2), combined
            // in logs before a single Exp.
            double t1 = Exp(0.5 * (n - p - 1) * Log(1.0 + g) - 0.5 * (n - 1) * Log(1.0 + g * (1.0 - r2)));
            double t2 = 1.0;
            // t3 is the inverse-gamma density on g with shape 1/2 and scale n/2; the trailing
            // factor g in the integrand is the Jacobian of the ln g substitution.
            double t3 = Sqrt(n / 2.0) / Sqrt(PI) * Pow(g, -1.5) * Exp(-n / (2.0 * g));
            double integrand = t1 * t2 * t3 * g;
            sum += w * integrand;
        }
        double bf10 = sum * h / 3.0;
        if (double.IsNaN(bf10) || double.IsInfinity(bf10)) bf10 = double.PositiveInfinity;
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }
}
