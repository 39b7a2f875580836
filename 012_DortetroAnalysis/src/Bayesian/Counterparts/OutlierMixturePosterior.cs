using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
/// Bayesian Outlier-Detection — Audit-Rahmenwerk FB-K6.
///
/// Two-component Gaussian mixture model:
///   x[i] | z[i] = 0  ~  Normal(μ, σ²)        (regular observation)
///   x[i] | z[i] = 1  ~  Normal(μ, kRatio²·σ²)  (outlier, wider)
///   z[i] | π       ~  Bernoulli(π)
///
/// EM algorithm with closed-form updates:
///   posterior_outlier[i] = π·φ_outlier[i] / (π·φ_outlier[i] + (1−π)·φ_reg[i])   (E)
///   μ, σ ← weighted mean / variance, w[i] = (1−posterior_outlier[i]) + posterior_outlier[i]/kRatio²   (M)
///   π ← mean(posterior_outlier), clamped to [0.001, 0.49]
///
/// Posterior outlier probability gives a Bayesian flag instead of a
/// frequentist hard threshold (Grubbs-σ).
/// </summary>
public static class OutlierMixturePosterior
{
    /// <summary>
    /// Result of one EM fit: Mu and Sigma belong to the regular component, OutlierPosterior[i] is
    /// the posterior for data[i] under the final parameters, and Iterations counts completed
    /// passes, including the one that converged.
    /// </summary>
    public sealed record Result(
        double Mu,
        double Sigma,
        double MixingProportion,
        double[] OutlierPosterior,
        int[] FlaggedIndices,
        int Iterations,
        bool Converged);

    /// <summary>
    /// Fit a two-component Gaussian mixture with EM.
    /// </summary>
    /// <param name="data">Sample observations.</param>
    /// <param name="kRatio">Outlier-component standard-deviation multiplier. Default 5 (5× wider).</param>
    /// <param name="initialMixing">Initial π (proportion of outliers). Default 0.05.</param>
    /// <param name="threshold">Posterior-probability cut-off to flag as outlier. Default 0.5.</param>
    /// <param name="maxIter">EM iteration cap (default 200).</param>
    /// <param name="tol">Convergence threshold on log-likelihood change.</param>
    public static Result Fit(double[] data,
        double kRatio = 5.0,
        double initialMixing = 0.05,
        double threshold = 0.5,
        int maxIter = 200, double tol = 1e-8)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        int n = data.Length;
        // Five points is the minimum; fewer points leave the median/MAD start and the mixing
        // estimate with almost nothing to work from.
        if (n < 5) throw new ArgumentException("Mindestens 5 Datenpunkte nötig");
        // With kRatio ≤ 1 the outlier component would be no wider than the regular one, so the two
        // components could not be told apart.
        if (kRatio <= 1.0) throw new ArgumentException("kRatio muss > 1 sein");
        if (initialMixing is <= 0 or >= 1)
            throw new ArgumentException("initialMixing ∈ (0,1)");

        // Init μ via median, σ via MAD
        double mu = Median(data);
        double sigma = MadScale(data, mu);
        // MAD is zero when more than half the values are equal, e.g. {3,3,3,3,9}. The floor avoids
        // dividing by zero in the densities.
        if (sigma <= 0) sigma = 1e-6;

        double pi = initialMixing;
        double oldLL = double.NegativeInfinity;
        bool converged = false;
        var post = new double[n];
        int iter = 0;

        for (iter = 0; iter < maxIter; iter++)
        {
            // E-Step
            double sigma2 = sigma * sigma;
            double outlierSigma2 = sigma2 * kRatio * kRatio;
            double ll = 0;
            for (int i = 0; i < n; i++)
            {
                double dx2 = (data[i] - mu) * (data[i] - mu);
                double dReg = Math.Exp(-0.5 * dx2 / sigma2) / Math.Sqrt(2.0 * Math.PI * sigma2);
                double dOut = Math.Exp(-0.5 * dx2 / outlierSigma2) / Math.Sqrt(2.0 * Math.PI * outlierSigma2);
                double mix = (1.0 - pi) * dReg + pi * dOut;
                // Both densities can underflow to 0 for points far from mu; such a point then gets
                // posterior 0 instead of NaN.
                post[i] = mix > 0 ? (pi * dOut) / mix : 0.0;
                // An underflowed mixture density contributes a large finite penalty instead of -∞,
                // so the convergence difference stays finite.
                ll += mix > 0 ? Math.Log(mix) : -1e10;
            }

            // M-Step
            double num1 = 0, num2 = 0, den = 0;
            for (int i = 0; i < n; i++)
            {
                // Outlier points are down-weighted by 1/kRatio². With kRatio 5 and post 1, w =
                // 0.04, so they barely move mu or sigma.
                double w = (1 - post[i]) + post[i] / (kRatio * kRatio);
                den += w;
                num1 += w * data[i];
            }
            double newMu = num1 / den;
            double num3 = 0;
            for (int i = 0; i < n; i++)
            {
                double w = (1 - post[i]) + post[i] / (kRatio * kRatio);
                num3 += w * (data[i] - newMu) * (data[i] - newMu);
                num2 += w;
            }
            double newSigma2 = num3 / num2;
            double newSigma = Math.Sqrt(Math.Max(newSigma2, 1e-12));
            double newPi = post.Average();
            // π is capped below 0.5 so the outlier component can never become the majority, and
            // kept above 0 so it never vanishes.
            newPi = Math.Min(0.49, Math.Max(0.001, newPi));

            // Convergence
            mu = newMu; sigma = newSigma; pi = newPi;
            // ll is computed from the parameters before this M-step, so convergence is tested on
            // the previous state while the updated parameters are kept.
            if (Math.Abs(ll - oldLL) < tol)
            {
                converged = true;
                // Counts the iteration that broke out, because the for-loop increment is skipped
                // on break.
                iter++;
                break;
            }
            oldLL = ll;
        }

        // Re-evaluate posterior with final params
        double finalSigma2 = sigma * sigma;
        double finalOut = finalSigma2 * kRatio * kRatio;
        // The posteriors from the loop belong to the parameters before the last update, so they
        // are recomputed to match the returned mu, sigma and pi.
        for (int i = 0; i < n; i++)
        {
            double dx2 = (data[i] - mu) * (data[i] - mu);
            double dReg = Math.Exp(-0.5 * dx2 / finalSigma2) / Math.Sqrt(2.0 * Math.PI * finalSigma2);
            double dOut = Math.Exp(-0.5 * dx2 / finalOut) / Math.Sqrt(2.0 * Math.PI * finalOut);
            double mix = (1 - pi) * dReg + pi * dOut;
            post[i] = mix > 0 ? (pi * dOut) / mix : 0.0;
        }

        var flagged = new List<int>();
        for (int i = 0; i < n; i++)
            if (post[i] >= threshold) flagged.Add(i);

        return new Result(mu, sigma, pi, post, flagged.ToArray(), iter, converged);
    }

    private static double Median(double[] data)
    {
        var sorted = data.OrderBy(v => v).ToArray();
        int n = sorted.Length;
        // For an even count this is the mean of the two middle values, e.g. {1,2,3,4} → 2.5.
        return n % 2 == 0 ? 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]) : sorted[n / 2];
    }

    private static double MadScale(double[] data, double med)
    {
        var deviations = new double[data.Length];
        for (int i = 0; i < data.Length; i++) deviations[i] = Math.Abs(data[i] - med);
        // 1.4826 = 1/Φ⁻¹(0.75) — converts MAD to consistent σ under normal asymptotics
        return 1.4826 * Median(deviations);
    }
}
