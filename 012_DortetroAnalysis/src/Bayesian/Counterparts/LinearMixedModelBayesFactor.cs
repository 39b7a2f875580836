/*
 * Converts a likelihood-ratio χ² from a fixed-effect test with df parameters and n observations
 * into a BIC-approximated Bayes factor, its reciprocal and its label.
 */
using System;
using static System.Math;
using Dortetro.Analysis.Bayesian.Counterparts;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
///     Bayes-Faktoren für lineare gemischte Modelle (Fixed-Effect-Test).
/// </summary>
public static class LinearMixedModelBayesFactor
{
    /// <summary>
    ///     BIC-Approximation auf Effekt-Test.
    /// </summary>
    public static TTestBayesFactor.Result EffectBic(double lrChi2, int df, int n)
    {
        if (df < 1) throw new ArgumentException("df muss ≥ 1 sein", nameof(df));
        if (n <= df + 1) throw new ArgumentException("n muss > df+1 sein", nameof(n));
        if (double.IsNaN(lrChi2) || !double.IsFinite(lrChi2))
            throw new ArgumentException("LRT-χ² muss endlich sein", nameof(lrChi2));
        // Negative χ² values are clamped to 0, which leaves only the df·ln n penalty.
        if (lrChi2 < 0) lrChi2 = 0;
        // BF₁₀ = exp(χ²/2 − df·ln n/2); e.g. χ² = 10, df = 1 and n = 100 give bicDiff ≈ −5.39 and
        // BF₁₀ ≈ 14.8.
        double bicDiff = -lrChi2 + df * Log(n);
        double bf10 = Exp(-0.5 * bicDiff);
        if (double.IsInfinity(bf10) || double.IsNaN(bf10)) bf10 = double.PositiveInfinity;
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }
}
