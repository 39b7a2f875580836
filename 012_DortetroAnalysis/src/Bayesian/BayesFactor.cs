using System;
using Dortetro.Preferences;

namespace Dortetro.Analysis.Bayesian;

/// <summary>
/// Utilities for computing Bayes-Factors from sampled posteriors,
/// baseline and prior distributions. Implements the "Savage-Dickey"
/// density ratio (the simplest BF estimator for nested models with a
/// known prior density at the test value), a kernel-density helper for
/// evaluating the posterior at the test value, and a bridge-sampling
/// estimator for the log Bayes-Factor between two models.
/// </summary>
public static class BayesFactor
{
    /// <summary>
    /// Savage-Dickey Density Ratio: BF10 = prior(θ=θ₀) / posterior(θ=θ₀)
    /// where θ₀ is the test (null) value. Requires the prior density
    /// in closed form and a posterior kernel-densitised at θ₀.
    /// Undefined when the posterior density at θ₀ is 0 — in that case
    /// the ratio is +∞ under H1. Returns NaN when either input is NaN.
    /// </summary>
    public static double SavageDickey(double priorDensityAtNull, double posteriorDensityAtNull)
    {
        // A NaN density passes both checks because NaN compares false with zero, so the result is
        // NaN as the summary says.
        ArgumentOutOfRangeException.ThrowIfNegative(priorDensityAtNull);
        ArgumentOutOfRangeException.ThrowIfNegative(posteriorDensityAtNull);
        // A posterior density of exactly zero at the null gives +∞, even when the prior density
        // there is also zero.
        if (posteriorDensityAtNull <= 0d) return double.PositiveInfinity;
        return priorDensityAtNull / posteriorDensityAtNull;
    }

    /// <summary>
    /// Interpretation of a Bayes-Factor on the conventional heuristic
    /// thresholds (1/100, 1/30, 1/10, 1/3, 1, 3, 10, 30, 100), returned
    /// as a localised label. Returns "n/a" for NaN.
    /// </summary>
    public static string ClassifyBf(double bf10)
    {
        // This check must stay first: every later comparison is false for NaN, so NaN would
        // otherwise fall through to the decisive-H1 label at the end.
        if (double.IsNaN(bf10)) return "n/a";
        // +∞ would also reach the final return. Checking it here lets the SavageDickey
        // zero-density result resolve without walking the thresholds.
        if (double.IsPositiveInfinity(bf10)) return Loc.T("Analysis.Bayesian.BayesFactor.EntscheidendeEvidenzFuerH1");
        // Each bound is exclusive, so a value exactly on a threshold gets the label above it. For
        // example, 3.0 is moderate for H1, not anecdotal.
        if (bf10 < 0.01) return Loc.T("Analysis.Bayesian.BayesFactor.EntscheidendeEvidenzFuerH0");
        if (bf10 < 1.0 / 30.0) return Loc.T("Analysis.Bayesian.BayesFactor.SehrStarkeEvidenzFuerH0");
        if (bf10 < 0.1) return Loc.T("Analysis.Bayesian.BayesFactor.StarkeEvidenzFuerH0");
        if (bf10 < 1.0 / 3.0) return Loc.T("Analysis.Bayesian.BayesFactor.ModerateEvidenzFuerH0");
        if (bf10 < 1.0) return Loc.T("Analysis.Bayesian.BayesFactor.AnekdotischeEvidenzFuerH0");
        if (bf10 < 3.0) return Loc.T("Analysis.Bayesian.BayesFactor.AnekdotischeEvidenzFuerH1");
        if (bf10 < 10.0) return Loc.T("Analysis.Bayesian.BayesFactor.ModerateEvidenzFuerH1");
        if (bf10 < 30.0) return Loc.T("Analysis.Bayesian.BayesFactor.StarkeEvidenzFuerH1");
        if (bf10 < 100.0) return Loc.T("Analysis.Bayesian.BayesFactor.SehrStarkeEvidenzFuerH1");
        return Loc.T("Analysis.Bayesian.BayesFactor.EntscheidendeEvidenzFuerH1");
    }

    /// <summary>
    /// Simple one-dimensional kernel-density estimate via the Silverman
    /// bandwidth. Used to evaluate p(θ|data) at the test value before
    /// computing the Savage-Dickey ratio from MCMC output.
    /// </summary>
    public static double KernelDensity1D(double[] samples, double atValue, double? bandwidth = null)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var n = samples.Length;
        // With fewer than two samples the n−1 variance is undefined, so the density is reported as
        // zero instead of throwing.
        if (n < 2) return 0d;
        double mean = 0d, var = 0d;
        for (int i = 0; i < n; i++) mean += samples[i];
        mean /= n;
        for (int i = 0; i < n; i++) { var d = samples[i] - mean; var += d * d; }
        var /= (n - 1);
        // Flooring the variance at 1e-12 keeps sigma at least 1e-6, so identical samples still
        // give a positive bandwidth.
        var sigma = Math.Sqrt(Math.Max(var, 1e-12));
        // Silverman's rule: for n = 100 and sigma = 1, h = 1.06 · 100^-0.2 ≈ 0.422. An explicit
        // bandwidth overrides it.
        var h = bandwidth ?? (1.06 * sigma * Math.Pow(n, -0.2));
        // Only an explicit bandwidth of zero or below can reach this, and it yields zero rather
        // than dividing by zero.
        if (h <= 0d) return 0d;
        // Gaussian kernel evaluation at the target point.
        double sum = 0d;
        double invH = 1d / h;
        double invSqrt2Pi = 1d / Math.Sqrt(2d * Math.PI);
        for (int i = 0; i < n; i++)
        {
            var u = (atValue - samples[i]) * invH;
            sum += invSqrt2Pi * Math.Exp(-0.5 * u * u);
        }
        // Dividing by n·h normalises the sum of standard-normal kernels into a density in the
        // units of the samples.
        return sum / (n * h);
    }

    /// <summary>
    /// Result of the iterative bridge-sampling estimator: the estimated
    /// log Bayes-Factor, the number of iterations run, whether the estimate
    /// converged within tolerance, and the effective sample sizes of both
    /// sample pools.
    /// </summary>
    public sealed record BridgeSamplingResult(
        double LogBf10,
        int Iterations,
        bool Converged,
        double EssA,
        double EssB);

    /// <summary>
    /// Compute the log-BF between two models with the Meng-Wong iterative
    /// bridging-sampling estimator on unnormalised sample sets and their
    /// unnormalised log-posterior densities.
    /// </summary>
    /// <param name="samplesA">Posterior draws under model M₁.</param>
    /// <param name="logPosteriorA">Unnormalised log-posterior density
    /// evaluator for model M₁.</param>
    /// <param name="samplesB">Posterior draws under model M₂.</param>
    /// <param name="logPosteriorB">Unnormalised log-posterior density
    /// evaluator for model M₂.</param>
    /// <param name="maxIterations">Hard iteration cap. Default 200.</param>
    /// <param name="tolerance">Convergence tolerance on the log scale.
    /// Default 1e-8.</param>
    public static BridgeSamplingResult BridgeSampling(
        double[] samplesA, Func<double, double> logPosteriorA,
        double[] samplesB, Func<double, double> logPosteriorB,
        int maxIterations = 200, double tolerance = 1e-8)
    {
        ArgumentNullException.ThrowIfNull(samplesA);
        ArgumentNullException.ThrowIfNull(samplesB);
        ArgumentNullException.ThrowIfNull(logPosteriorA);
        ArgumentNullException.ThrowIfNull(logPosteriorB);
        if (samplesA.Length < 2 || samplesB.Length < 2)
            throw new ArgumentException("Bridge-sampling needs at least two samples per model.");

        var n1 = samplesA.Length;
        var n2 = samplesB.Length;

        var logEtaA = new double[n1];
        for (int i = 0; i < n1; i++)
            logEtaA[i] = logPosteriorA(samplesA[i]) - logPosteriorB(samplesA[i]);

        var logEtaB = new double[n2];
        for (int i = 0; i < n2; i++)
            logEtaB[i] = logPosteriorA(samplesB[i]) - logPosteriorB(samplesB[i]);

        return BridgeSamplingCore(logEtaA, logEtaB, maxIterations, tolerance);
    }

    /// <summary>
    /// Bridge-sampling for multivariate sample pools. Parameters and
    /// posteriors are passed as double[][] (one element per sample).
    /// </summary>
    public static BridgeSamplingResult BridgeSampling(
        double[][] samplesA, Func<double[], double> logPosteriorA,
        double[][] samplesB, Func<double[], double> logPosteriorB,
        int maxIterations = 200, double tolerance = 1e-8)
    {
        ArgumentNullException.ThrowIfNull(samplesA);
        ArgumentNullException.ThrowIfNull(samplesB);
        ArgumentNullException.ThrowIfNull(logPosteriorA);
        ArgumentNullException.ThrowIfNull(logPosteriorB);
        if (samplesA.Length < 2 || samplesB.Length < 2)
            throw new ArgumentException("Bridge-sampling needs at least two samples per model.");

        // The dimension comes from the first sample. A null first sample gives d = 0 and is
        // rejected here.
        var d = samplesA[0]?.Length ?? 0;
        if (d < 1) throw new ArgumentException("Samples must have at least one dimension.", nameof(samplesA));

        for (int i = 0; i < samplesA.Length; i++)
        {
            if (samplesA[i] is null || samplesA[i].Length != d)
                throw new ArgumentException($"All samples in samplesA must have length {d}.", nameof(samplesA));
        }

        for (int i = 0; i < samplesB.Length; i++)
        {
            if (samplesB[i] is null || samplesB[i].Length != d)
                throw new ArgumentException($"All samples in samplesB must have length {d}.", nameof(samplesB));
        }

        var n1 = samplesA.Length;
        var n2 = samplesB.Length;

        var logEtaA = new double[n1];
        for (int i = 0; i < n1; i++)
        {
            logEtaA[i] = logPosteriorA(samplesA[i]) - logPosteriorB(samplesA[i]);
        }

        var logEtaB = new double[n2];
        for (int i = 0; i < n2; i++)
        {
            logEtaB[i] = logPosteriorA(samplesB[i]) - logPosteriorB(samplesB[i]);
        }

        return BridgeSamplingCore(logEtaA, logEtaB, maxIterations, tolerance);
    }

    private static BridgeSamplingResult BridgeSamplingCore(
        double[] logEtaA, double[] logEtaB,
        int maxIterations, double tolerance)
    {
        var n1 = logEtaA.Length;
        var n2 = logEtaB.Length;

        // Log marginal-likelihood ratio estimator (Meng-Wong).
        var logP1 = Math.Log((double)n1 / (n1 + n2));
        var logP2 = Math.Log((double)n2 / (n1 + n2));

        // Initial guess: average log-ratio of posteriors.
        var logRatio = 0.5 * (
            LogSumExpAvg(logEtaA) + LogSumExpAvg(logEtaB));

        var iter = 0;
        var converged = false;

        // Reused buffers to avoid per-iteration allocations.
        var logDenA = new double[n1];
        var logDenB = new double[n2];

        // With maxIterations of zero or below the loop never runs. The buffers then stay all zero,
        // and each ESS equals its pool size.
        for (; iter < maxIterations; iter++)
        {
            // Denominator: log(p1 η_A + p2 η_B).
            for (int i = 0; i < n1; i++)
                logDenA[i] = LogSumExpPair(logP1 + logEtaA[i] - logRatio, logP2);
            for (int j = 0; j < n2; j++)
                logDenB[j] = LogSumExpPair(logP1 + logEtaB[j] - logRatio, logP2);

            // l_{1,t} = posteriorB / denominator (normalise ratio into linear scale).
            var l1 = new double[n2];
            for (int j = 0; j < n2; j++)
                l1[j] = logEtaB[j] - logDenB[j];
            var meanL1 = LogSumExp(l1) - Math.Log(n2);

            // l_{2,t} = posteriorA / denominator.
            var l2 = new double[n1];
            for (int i = 0; i < n1; i++)
                l2[i] = -logDenA[i];
            var meanL2 = LogSumExp(l2) - Math.Log(n1);

            // Meng-Wong ratio update in log-space.
            var newLogRatio = meanL1 - meanL2;

            // A non-finite update stops the loop. It leaves logRatio at the last finite value,
            // Converged false, and this pass uncounted in Iterations.
            if (double.IsNaN(newLogRatio) || double.IsInfinity(newLogRatio))
                break;

            var delta = Math.Abs(newLogRatio - logRatio);
            logRatio = newLogRatio;
            // Tolerance is compared with the absolute change on the log scale between successive
            // estimates.
            if (delta < tolerance)
            {
                converged = true;
                // The pass that converged is counted before breaking, because the loop's own
                // increment is skipped by break.
                iter++;
                break;
            }
        }

        // Effective sample sizes from the denominators of the final iteration.
        var essA = EffectiveSampleSize(logDenA);
        var essB = EffectiveSampleSize(logDenB);

        return new BridgeSamplingResult(
            LogBf10: logRatio,
            Iterations: iter,
            Converged: converged,
            EssA: essA,
            EssB: essB);
    }

    /// <summary>
    /// Standardise posterior samples to zero mean and unit covariance using the
    /// sample covariance matrix and its Cholesky factorisation. Bridge-sampling
    /// improves when samples are whitened, especially for multi-dimensional
    /// posteriors.
    /// </summary>
    /// <returns>
    /// A tuple (standardisedSamples, mean, cholesky) where cholesky is the
    /// lower-triangular d × d factor as a jagged array.
    /// </returns>
    public static (double[][] samples, double[] mean, double[][] cholesky)
        StandardizeSamples(double[][] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (samples.Length < 2)
            throw new ArgumentException("Need at least 2 samples to standardise.", nameof(samples));

        var n = samples.Length;
        var d = samples[0]?.Length ?? 0;
        if (d < 1) throw new ArgumentException("Samples must have ≥ 1 dimension.", nameof(samples));

        // Compute mean.
        var mean = new double[d];
        for (int i = 0; i < n; i++)
        {
            if (samples[i] is null || samples[i].Length != d)
                throw new ArgumentException($"All samples must have length {d}.", nameof(samples));
            for (int j = 0; j < d; j++)
                mean[j] += samples[i][j];
        }

        for (int j = 0; j < d; j++) mean[j] /= n;

        // Compute sample covariance (n−1 denominator).
        var cov = new double[d][];
        for (int j = 0; j < d; j++) cov[j] = new double[d];

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < d; j++)
            {
                var dj = samples[i][j] - mean[j];
                for (int k = 0; k < d; k++)
                {
                    var dk = samples[i][k] - mean[k];
                    // The full d × d matrix is accumulated even though it is symmetric.
                    // CholeskyDecompose only reads the lower triangle.
                    cov[j][k] += dj * dk;
                }
            }
        }

        var denom = (double)(n - 1);
        for (int j = 0; j < d; j++)
            for (int k = 0; k < d; k++)
                cov[j][k] /= denom;

        // Small regulariser for numerical stability on ill-conditioned posteriors.
        for (int j = 0; j < d; j++) cov[j][j] += 1e-12;

        // Cholesky factorisation (lower triangular).
        var L = CholeskyDecompose(cov);

        // Apply whitening: x̃ = L⁻¹(x − μ).
        var whitened = new double[n][];
        for (int i = 0; i < n; i++)
        {
            var diff = new double[d];
            for (int j = 0; j < d; j++)
                diff[j] = samples[i][j] - mean[j];
            // Solving L·x̃ = x − μ whitens the draw. The caller can map back with x = μ + L·x̃
            // using the returned mean and factor.
            whitened[i] = ForwardSubstitute(L, diff);
        }

        return (whitened, mean, L);
    }

    /// <summary>
    /// Computes the lower-triangular Cholesky decomposition of a symmetric
    /// positive-definite matrix.
    /// </summary>
    public static double[][] CholeskyDecompose(double[][] matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        var n = matrix.Length;
        if (n < 1) throw new ArgumentException("Matrix must be non-empty.", nameof(matrix));
        for (int i = 0; i < n; i++)
            if (matrix[i] is null || matrix[i].Length != n)
                throw new ArgumentException("Matrix must be square.", nameof(matrix));

        var L = new double[n][];
        for (int i = 0; i < n; i++) L[i] = new double[n];

        for (int i = 0; i < n; i++)
        {
            // Row by row, left to right: when L[i][j] is computed for j < i, row j and its
            // diagonal L[j][j] are already final.
            for (int j = 0; j <= i; j++)
            {
                double sum = 0;
                for (int k = 0; k < j; k++)
                    sum += L[i][k] * L[j][k];

                if (i == j)
                {
                    var diag = matrix[i][i] - sum;
                    // Zero is rejected as well as negatives. This keeps every diagonal strictly
                    // positive, so the division at the off-diagonal step and in ForwardSubstitute
                    // never divides by zero.
                    if (diag <= 0)
                        throw new ArgumentException(
                            "Matrix is not positive definite (non-positive Cholesky diagonal).",
                            nameof(matrix));
                    L[i][j] = Math.Sqrt(diag);
                }
                else
                {
                    // Only entries with j ≤ i are read, so the upper triangle of the input is
                    // ignored.
                    L[i][j] = (matrix[i][j] - sum) / L[j][j];
                }
            }
        }

        return L;
    }

    /// <summary>
    /// Expects L to be lower triangular with a non-zero diagonal, as CholeskyDecompose produces,
    /// and b to have length n.
    /// </summary>
    private static double[] ForwardSubstitute(double[][] L, double[] b)
    {
        var n = b.Length;
        var x = new double[n];
        for (int i = 0; i < n; i++)
        {
            double sum = b[i];
            for (int j = 0; j < i; j++)
                sum -= L[i][j] * x[j];
            x[i] = sum / L[i][i];
        }

        return x;
    }

    private static double LogSumExp(double[] values)
    {
        // The empty sum is zero, whose log is −∞.
        if (values.Length == 0) return double.NegativeInfinity;
        var max = values[0];
        for (int i = 1; i < values.Length; i++)
            if (values[i] > max) max = values[i];
        // When every value is −∞, returning early avoids −∞ − (−∞) = NaN in the shifted
        // exponentials.
        if (double.IsNegativeInfinity(max)) return double.NegativeInfinity;

        double sum = 0;
        for (int i = 0; i < values.Length; i++)
            sum += Math.Exp(values[i] - max);
        // Subtracting the maximum keeps every exponent at or below zero, so exp cannot overflow
        // and at least one term equals 1.
        return max + Math.Log(sum);
    }

    private static double LogSumExpPair(double a, double b)
    {
        // An operand of −∞ contributes exp(−∞) = 0, so the other operand is returned directly.
        if (double.IsNegativeInfinity(a)) return b;
        if (double.IsNegativeInfinity(b)) return a;
        var max = a > b ? a : b;
        return max + Math.Log(Math.Exp(a - max) + Math.Exp(b - max));
    }

    private static double LogSumExpAvg(double[] values)
    {
        // Log of the mean of exp(values).
        return LogSumExp(values) - Math.Log(values.Length);
    }

    /// <summary>
    /// Effective Sample Size (ESS) for a bridge-sampling denominator sample:
    /// ESS = (Σw)² / Σw², where the weights are w = 1 / exp(logDen) and
    /// logDen contains log(p₁ η₁ + p₂ η₂).
    /// </summary>
    private static double EffectiveSampleSize(double[] logDen)
    {
        // ESS = (Σw)² / Σw² computed in logs: with every logDen equal to 0, m1 = m2 = log n and
        // the result is n.
        if (logDen.Length == 0) return 0;
        var negLogDen = new double[logDen.Length];
        for (int i = 0; i < logDen.Length; i++) negLogDen[i] = -logDen[i];
        var m1 = LogSumExp(negLogDen);
        var denom2 = new double[logDen.Length];
        for (int i = 0; i < logDen.Length; i++) denom2[i] = -2.0 * logDen[i];
        var m2 = LogSumExp(denom2);
        // If every weight underflows to zero, the ratio would be NaN, so zero is returned instead.
        if (double.IsNegativeInfinity(m1)) return 0d;
        return Math.Exp(2.0 * m1 - m2);
    }
}
