/*
 * Computes Bayes factors for a Pearson correlation r from n pairs. It does this either by a
 * closed-form BIC approximation or by Simpson integration of a normal likelihood on Fisher's z
 * against a Cauchy prior. Both return BF₁₀, BF₀₁ and the ClassifyBf label.
 */
using System;
using static System.Math;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
///     Pearson-Korrelations-Bayes-Faktor.
/// </summary>
public static class CorrelationBayesFactor
{
    /// <summary>BIC-Approximation.</summary>
    public static TTestBayesFactor.Result Pearson(double r, int n)
    {
        if (n < 4) throw new ArgumentException("n muss ≥ 4 sein", nameof(n));
        if (r < -1 || r > 1) throw new ArgumentOutOfRangeException(nameof(r), "r muss in [−1, 1] liegen");
        // BF₀₁ = √(n−2)·(1−r²)^((n−2)/2); e.g. r = 0 and n = 27 give BF₀₁ = 5 and BF₁₀ = 0.2,
        // while |r| = 1 gives BF₀₁ = 0 and an infinite BF₁₀.
        double bf01 = Sqrt(n - 2) * Pow(1.0 - r * r, 0.5 * (n - 2));
        double bf10 = bf01 > 0 ? 1.0 / bf01 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }

    /// <summary>
    ///     Exakte Berechnung via Cauchy-Prior über Fisher’s z.
    /// </summary>
    public static TTestBayesFactor.Result PearsonExactBeta(
        double r, int n, double cauchyScale = 1.0)
    {
        if (n < 4) throw new ArgumentException("n muss ≥ 4 sein", nameof(n));
        if (r < -1 || r > 1) throw new ArgumentOutOfRangeException(nameof(r), "r muss in [−1, 1] liegen");
        if (cauchyScale <= 0) throw new ArgumentException("Cauchy-Skala > 0", nameof(cauchyScale));
        double rObs = r;
        // Clamping keeps Fisher's z finite, since at |r| = 1 the log would be infinite.
        if (rObs >= 0.999999999999) rObs = 0.999999999999;
        if (rObs <= -0.999999999999) rObs = -0.999999999999;
        double z = 0.5 * Log((1.0 + rObs) / (1.0 - rObs));
        // Fisher's z has standard error 1/√(n−3), so n = 103 gives 0.1.
        double sd = Sqrt(1.0 / (n - 3));
        // The range spans 10 standard errors plus 5 Cauchy scales in each direction; n = 103 with
        // scale 1 gives [−6, 6] and a step of 0.006 over 2000 Simpson intervals.
        double lo = -10 * sd - 5 * cauchyScale;
        double hi = 10 * sd + 5 * cauchyScale;
        double dz = (hi - lo) / 2000;
        double sum = 0;
        for (int i = 0; i <= 2000; ++i)
        {
            double zz = lo + i * dz;
            int w = (i == 0 || i == 2000) ? 1 : (i % 2 == 1 ? 4 : 2);
            double likelihood = Exp(-0.5 * (z - zz) * (z - zz) / (sd * sd)) / (sd * Sqrt(2.0 * PI));
            double prior = cauchyScale / (PI * (zz * zz + cauchyScale * cauchyScale));
            sum += w * likelihood * prior;
        }
        double num = sum * dz / 3.0;
        // The denominator is the density of the observed z when the true correlation is zero, so
        // BF₁₀ is the prior-averaged likelihood over that point likelihood.
        double priorAt = Exp(-0.5 * z * z / (sd * sd)) / (sd * Sqrt(2.0 * PI));
        double bf10 = num / priorAt;
        if (double.IsNaN(bf10) || double.IsInfinity(bf10)) bf10 = double.PositiveInfinity;
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }
}
