/*
 * Computes one-way ANOVA Bayes factors from an F statistic, k groups and n total observations,
 * either by a closed-form BIC approximation or by Simpson integration over g on a logarithmic
 * grid. Both methods check the same k and n bounds and return BF₁₀, its reciprocal BF₀₁ and the
 * label from BayesFactor.ClassifyBf.
 */
using System;
using static System.Math;
using Dortetro.Analysis.Bayesian.Counterparts;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
///     k-Gruppen-ANOVA-BF (BIC-Approximation &amp; exakte JZS-BF).
/// </summary>
public static class AnovaBayesFactor
{
    /// <summary>BIC-Approximation: <c>BF₁₀ = exp[−0.5·(n·ln(1/(1+(k−1)·F/(n−k))) + (k−1)·ln(n))]</c>.</summary>
    public static TTestBayesFactor.Result OneWay(double fStatistic, int k, int n)
    {
        if (k < 2) throw new ArgumentException("k muss ≥ 2 sein", nameof(k));
        if (n <= k) throw new ArgumentException("n muss > k sein", nameof(n));
        // tauTerm is the residual variance share implied by F; e.g. F = 4, k = 3, n = 30 gives
        // 1/(1 + 8/27) ≈ 0.771, so bicDiff ≈ 30·(−0.260) + 2·3.401 ≈ −0.98 and BF₁₀ ≈ 1.63.
        double tauTerm = 1.0 / (1.0 + (k - 1) * fStatistic / (n - k));
        double bicDiff = n * Log(tauTerm) + (k - 1) * Log(n);
        double bf10 = Exp(-0.5 * bicDiff);
        // If bf10 underflows to zero, BF₀₁ becomes infinite rather than dividing by zero.
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }

    /// <summary>
    ///     Exakte JZS-ANOVA-BF mit Cauchy-Prior über Cohen’s f-Effekt.
    /// </summary>
    public static TTestBayesFactor.Result OneWayExactJzs(
        double fStatistic, int k, int n, double rScaleFixed = 0.5)
    {
        if (k < 2) throw new ArgumentException("k muss ≥ 2 sein", nameof(k));
        if (n <= k) throw new ArgumentException("n muss > k sein", nameof(n));
        if (rScaleFixed <= 0) throw new ArgumentException("rScale > 0", nameof(rScaleFixed));
        double df1 = k - 1, df2 = n - k;
        // fBeta turns F into the explained variance share df1·F/(df1·F + df2), which lies in [0,
        // 1) for non-negative F.
        double fBeta = df1 * fStatistic / (df1 * fStatistic + df2);
        // ln g runs from ln 1e-5 to ln 1e5 in 1000 steps of about 0.023, and the loop applies the
        // Simpson weights 1, 4, 2, …, 4, 1; Simpson's rule needs an even interval count.
        double a = Log(1e-5), b = (Log(1e5) - a) / 1000.0;
        double sum = 0;
        double r2 = rScaleFixed * rScaleFixed;
        for (int i = 0; i <= 1000; ++i)
        {
            double gg = Exp(a + i * b);
            int w = (i == 0 || i == 1000) ? 1 : (i % 2 == 1 ? 4 : 2);
            double t1 = 0.5 * df2 * Log(1.0 + gg);
            double t2 = -0.5 * (n - 1) * Log(1.0 + gg * (1.0 - fBeta));
            // t3 is the inverse-gamma density on g with shape 1/2 and scale r²/2, and the factor
            // gg below is the Jacobian of integrating in ln g.
            double t3 = Sqrt(r2 / 2.0) / Sqrt(PI) * Pow(gg, -1.5) * Exp(-r2 / (2.0 * gg));
            double integrand = Exp(t1 + t2) * t3 * gg;
            sum += w * integrand;
        }
        double bf10 = sum * b / 3.0;
        // The integrand can overflow for large n or F. Any NaN or infinity is mapped to positive infinity,
        // so it reads as strong evidence for H1.
        if (double.IsNaN(bf10) || double.IsInfinity(bf10)) bf10 = double.PositiveInfinity;
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }
}
