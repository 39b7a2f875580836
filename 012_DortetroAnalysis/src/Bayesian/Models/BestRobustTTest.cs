/*
 * Fits a two-group robust Bayesian comparison in which each group's values follow a Student-t with
 * its own location and scale and a shared degrees-of-freedom ν. Fit derives vague priors from the
 * pooled data and runs several Metropolis–Hastings chains on the unconstrained vector (μ1, μ2, log
 * σ1, log σ2, log(ν−1)). It then computes R̂ per coordinate, pools all chains, and back-transforms
 * the draws. Derived quantities and their summaries (mean, median, SD, 95% HDI) come from those
 * pooled draws.
 */
using System;
using System.Threading;
using MathNet.Numerics;

namespace Dortetro.Analysis.Bayesian.Models;

public static class BestRobustTTest
{
    /// <summary>
    /// Defaults used when Fit receives null; Fit rejects NumSamples ≤ 0, negative BurnIn and fewer
    /// than two chains.
    /// </summary>
    public sealed record Options(
        int NumSamples = 5_000,
        int BurnIn = 2_000,
        int NumChains = 3,
        int? RandomSeed = null);

    public sealed record HdiSummary(
        double Mean,
        double Median,
        double StandardDeviation,
        double LowerHdi95,
        double UpperHdi95);

    /// <summary>
    /// Rhat holds five entries in sampler order (μ1, μ2, log σ1, log σ2, log(ν−1)), so the scale
    /// entries describe log-scale draws, not σ or ν themselves.
    /// </summary>
    public sealed record Result(
        HdiSummary Mu1,
        HdiSummary Mu2,
        HdiSummary MuDiff,
        HdiSummary Sigma1,
        HdiSummary Sigma2,
        HdiSummary SigmaDiff,
        HdiSummary Nu,
        HdiSummary EffectSize,
        double ProbabilityMu1GreaterMu2,
        double[] Rhat,
        double AcceptanceRate);

    public static Result Fit(
        double[] group1,
        double[] group2,
        Options? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(group1);
        ArgumentNullException.ThrowIfNull(group2);
        // Two values are required per group because Sd divides by n−1 and the initial proposal
        // scales use each group's own SD.
        if (group1.Length < 2) throw new ArgumentException("group1 muss ≥ 2 Werte haben", nameof(group1));
        if (group2.Length < 2) throw new ArgumentException("group2 muss ≥ 2 Werte haben", nameof(group2));

        var opt = options ?? new Options();
        if (opt.NumSamples <= 0) throw new ArgumentException("NumSamples > 0", nameof(options));
        if (opt.BurnIn < 0) throw new ArgumentException("BurnIn ≥ 0", nameof(options));
        // R̂ compares between-chain with within-chain spread, so a single chain gives it nothing
        // to compare.
        if (opt.NumChains < 2) throw new ArgumentException("NumChains ≥ 2 (für R̂)", nameof(options));

        int n1 = group1.Length;
        int n2 = group2.Length;

        // ── Re-implementiere Kruschke-Priors: ─────────────────────
        //   μ_k ~ Normal(M, 1000·SD) mit M = pooled Mean, SD = pooled SD
        //   σ_k ~ Uniform(SD/1000, SD·1000)
        //   ν  ~ Exp(29) + 1
        double pooledM = 0.0;
        for (int i = 0; i < n1; i++) pooledM += group1[i];
        for (int i = 0; i < n2; i++) pooledM += group2[i];
        pooledM /= (n1 + n2);

        double pooledSd = 0.0;
        for (int i = 0; i < n1; i++) pooledSd += (group1[i] - pooledM) * (group1[i] - pooledM);
        for (int i = 0; i < n2; i++) pooledSd += (group2[i] - pooledM) * (group2[i] - pooledM);
        // Pooled SD ignores group membership and uses n−1. Example: {1,3} and {5,7} give mean 4,
        // squared deviations 9+1+1+9=20, and sqrt(20/3)≈2.582.
        pooledSd = Math.Sqrt(pooledSd / Math.Max(n1 + n2 - 1, 1));
        // Identical inputs would give SD 0, making the σ bounds 0 and their logs −∞. The floor
        // keeps the bounds finite.
        if (pooledSd < 1e-10) pooledSd = 1e-10;

        // Sehr schwach informativer Prior, matcht Kruschke:
        double priorMuM = pooledM;
        // The μ prior SD is 1000 times the pooled SD, so the prior is nearly flat over the data
        // range.
        double priorMuS = pooledSd * 1000.0;
        double priorSigmaLow  = pooledSd / 1000.0;
        double priorSigmaHigh = pooledSd * 1000.0;

        // Log-Sigma-Grenzen für Proposal-Validierung:
        double priorLogSigmaLow  = Math.Log(priorSigmaLow);
        double priorLogSigmaHigh = Math.Log(priorSigmaHigh);

        // Konstante Normalisierung der Uniform-Prior-Dichte:
        //   p(σ) = 1/(σ_H − σ_L)
        // in Log-Form: -log(σ_H - σ_L)
        double logSigmaSupport = Math.Log(priorSigmaHigh - priorSigmaLow);

        // ── Modellparameter: θ = (μ1, μ2, log σ1, log σ2, log (ν−1)) ────
        // Wir erzeugen einen diagonalen 5×5-Proposal-Covariance über diese Parameter.

        double mu1Init = Mean(group1), mu2Init = Mean(group2);
        double sig1Init = Sd(group1, mu1Init), sig2Init = Sd(group2, mu2Init);
        // A group of equal values has SD 0 and log(0) would break the start point, so the pooled
        // SD is substituted.
        if (sig1Init < 1e-10) sig1Init = pooledSd;
        if (sig2Init < 1e-10) sig2Init = pooledSd;

        int P = 5;
        double[,] initCov = new double[P, P];
        // μ1, μ2 in Skala-1/√n skalieren: σ_emp/√n als Startmaß
        initCov[0, 0] = sig1Init * sig1Init / Math.Max(n1, 1);
        initCov[1, 1] = sig2Init * sig2Init / Math.Max(n2, 1);
        // log σ1, log σ2: Prop. Covariance entspricht ~0.2 Δlog σ
        initCov[2, 2] = 0.04; initCov[3, 3] = 0.04;
        // log (ν − 1): entspricht ~0.70 Δlog(ν − 1)
        initCov[4, 4] = 0.50;

        // This single generator draws every chain's start jitter, so a fixed RandomSeed makes
        // starting points reproducible too.
        var rng = opt.RandomSeed.HasValue ? new Random(opt.RandomSeed.Value) : new Random();

        // ── Multi-Chain MH mit log-σ Reparametrisierung ─────────────
        var chainResults = new MetropolisHastings.Result[opt.NumChains];
        for (int c = 0; c < opt.NumChains; c++)
        {
            // Jitter is uniform in ±SD/√n for the means, ±0.25 for log σ and ±0.5 for log(ν−1).
            // Chains thus start apart, which R̂ needs.
            double ju1 = (rng.NextDouble() - 0.5) * 2.0 * sig1Init / Math.Sqrt(n1);
            double ju2 = (rng.NextDouble() - 0.5) * 2.0 * sig2Init / Math.Sqrt(n2);
            double jls1 = (rng.NextDouble() - 0.5) * 0.5;
            double jls2 = (rng.NextDouble() - 0.5) * 0.5;
            double jlnm1 = (rng.NextDouble() - 0.5) * 1.0;

            double[] initTheta = {
                mu1Init + ju1,
                mu2Init + ju2,
                Math.Log(sig1Init) + jls1,
                Math.Log(sig2Init) + jls2,
                Math.Log(29.0) + jlnm1,     // log(ν − 1)
            };

            // Each chain gets a distinct derived seed. Example: RandomSeed 7 gives 8, 1008 and
            // 2008 for chains 0–2.
            int? seed = opt.RandomSeed.HasValue ? opt.RandomSeed.Value + c * 1000 + 1 : null;

            chainResults[c] = MetropolisHastings.Run(
                initialTheta: initTheta,
                logPosterior: theta =>
                {
                    double mu1 = theta[0], mu2 = theta[1];
                    double logSigma1 = theta[2], logSigma2 = theta[3];
                    double logNuExcess = theta[4];
                    // Bound check: log σ muss in [log priorSigmaLow, log priorSigmaHigh] liegen
                    if (logSigma1 <= priorLogSigmaLow  || logSigma1 >= priorLogSigmaHigh) return double.NegativeInfinity;
                    if (logSigma2 <= priorLogSigmaLow  || logSigma2 >= priorLogSigmaHigh) return double.NegativeInfinity;

                    double sig1 = Math.Exp(logSigma1);
                    double sig2 = Math.Exp(logSigma2);
                    // Exponentiating keeps ν strictly above 1 for any real proposal.
                    double nu = 1.0 + Math.Exp(logNuExcess);

                    double loglik = LogStudentTSum(group1, mu1, sig1, nu)
                                  + LogStudentTSum(group2, mu2, sig2, nu);

                    // Prior-Terms
                    double priorPrec = 1.0 / (2.0 * priorMuS * priorMuS);
                    double priorMuCoef = -0.5 * Math.Log(2.0 * Math.PI) - Math.Log(priorMuS);
                    double prior1 = priorMuCoef - (mu1 - priorMuM) * (mu1 - priorMuM) * priorPrec;
                    double prior2 = priorMuCoef - (mu2 - priorMuM) * (mu2 - priorMuM) * priorPrec;

                    // Log-Prior auf logσ: Jacobi-Faktor σ = e^{logσ}, also +logσ; der
                    // Uniform-Prior selbst führt zu einer festen Log-Density − logSigmaSupport.
                    double priorSigma1 = logSigma1 - logSigmaSupport;
                    double priorSigma2 = logSigma2 - logSigmaSupport;

                    // Log-Prior auf log(ν−1): Jacobi-Faktor ν−1, also log(ν−1) im Logarithmus.
                    // p(ν) = Exp(29) auf [1,∞): log p(ν) = log(1/29) − (ν−1)/29.
                    // Mit Transformation: log p(logNuExcess) = −log29 − e^{logNuExcess}/29 + logNuExcess.
                    double priorLogNuExcess = -Math.Log(29.0) - Math.Exp(logNuExcess) / 29.0 + logNuExcess;

                    // The sum is an unnormalised log posterior. Constant offsets are harmless
                    // because only differences between states affect acceptance.
                    return loglik + prior1 + prior2 + priorSigma1 + priorSigma2 + priorLogNuExcess;
                },
                options: new MetropolisHastings.Options
                {
                    InitialCovariance = initCov,
                    BurnIn = opt.BurnIn,
                    Samples = opt.NumSamples,
                    Seed = seed,
                },
                cancellationToken);
        }

        // ── Pools + Rhat pro Parameter ─────────────────────────────
        double[] rhat = new double[P];
        // R̂ is computed per coordinate on the sampler's log scales, before back-transformation.
        for (int p = 0; p < P; p++)
        {
            var byChain = new double[opt.NumChains][];
            for (int c = 0; c < opt.NumChains; c++)
            {
                int m = chainResults[c].Samples.Length;
                byChain[c] = new double[m];
                for (int s = 0; s < m; s++) byChain[c][s] = chainResults[c].Samples[s][p];
            }
            rhat[p] = ConvergenceDiagnostics.Rhat(byChain).Rhat;
        }

        // N counts draws kept across all chains, taken from the sample arrays actually returned.
        int N = 0;
        for (int c = 0; c < opt.NumChains; c++) N += chainResults[c].Samples.Length;

        double[] mu1Samples = new double[N];
        double[] mu2Samples = new double[N];
        double[] sig1Samples = new double[N];
        double[] sig2Samples = new double[N];
        double[] nuSamples = new double[N];
        int cursor = 0;
        double accept = 0;
        for (int c = 0; c < opt.NumChains; c++)
        {
            accept += chainResults[c].AcceptanceRate;
            var samples = chainResults[c].Samples;
            for (int s = 0; s < samples.Length; s++)
            {
                mu1Samples[cursor] = samples[s][0];
                mu2Samples[cursor] = samples[s][1];
                // Draws are back-transformed here, so the σ and ν summaries are on natural scales.
                sig1Samples[cursor] = Math.Exp(samples[s][2]);
                sig2Samples[cursor] = Math.Exp(samples[s][3]);
                nuSamples[cursor] = 1.0 + Math.Exp(samples[s][4]);
                cursor++;
            }
        }
        // This is an unweighted mean of the per-chain rates.
        double avgAcceptance = accept / opt.NumChains;

        double[] muDiffSamples = new double[N];
        double[] sigDiffSamples = new double[N];
        double[] effectSamples = new double[N];
        int probMu1Greater = 0;

        for (int i = 0; i < N; i++)
        {
            muDiffSamples[i] = mu1Samples[i] - mu2Samples[i];
            sigDiffSamples[i] = sig1Samples[i] - sig2Samples[i];
            // The effect size divides the mean difference by the root of the average variance.
            // Example: Δμ=2, σ1=3, σ2=1 gives sqrt(5)≈2.236 and effect ≈0.894.
            double effDenom = Math.Sqrt(0.5 * (sig1Samples[i] * sig1Samples[i] + sig2Samples[i] * sig2Samples[i]));
            effectSamples[i] = effDenom > 0 ? muDiffSamples[i] / effDenom : 0;
            // With strict comparison, tied draws count as not greater.
            if (mu1Samples[i] > mu2Samples[i]) probMu1Greater++;
        }

        return new Result(
            Summarize(mu1Samples),
            Summarize(mu2Samples),
            Summarize(muDiffSamples),
            Summarize(sig1Samples),
            Summarize(sig2Samples),
            Summarize(sigDiffSamples),
            Summarize(nuSamples),
            Summarize(effectSamples),
            (double)probMu1Greater / N,
            rhat,
            avgAcceptance);
    }

    // ── Summen für die log-Likelihood (Student-t) ─────────
    //   Σ_i [ log Γ((ν+1)/2)
    //        − log Γ(ν/2)
    //        − 0.5·log(π·ν)
    //        − log σ
    //        − ((ν+1)/2)·log(1 + ((x_i−μ)/σ)² / ν) ]
    // Wir konsolidieren die Konstanten B = log Γ((ν+1)/2) − log Γ(ν/2) − 0.5 log(πν) − log σ.
    private static double LogStudentTSum(double[] data, double mu, double sigma, double nu)
    {
        // B depends only on ν and σ, so it is computed once and multiplied by the count instead of
        // being added per point.
        double B = SpecialFunctions.GammaLn((nu + 1.0) / 2.0)
                 - SpecialFunctions.GammaLn(nu / 2.0)
                 - 0.5 * Math.Log(Math.PI * nu)
                 - Math.Log(sigma);
        double invSigma = 1.0 / sigma;
        double invNu = 1.0 / nu;
        double halfNuP1 = 0.5 * (nu + 1.0);
        double sumQ = 0.0;
        for (int i = 0; i < data.Length; i++)
        {
            double z = (data[i] - mu) * invSigma;
            sumQ += Math.Log(1.0 + z * z * invNu);
        }
        // Each point contributes B − ((ν+1)/2)·log(1 + z²/ν). The sum splits into n·B minus the
        // scaled sum of logs.
        return data.Length * B - halfNuP1 * sumQ;
    }

    private static double Mean(double[] x) { double s = 0; for (int i = 0; i < x.Length; i++) s += x[i]; return s / x.Length; }
    /// <summary>
    /// The n−1 denominator is clamped to at least 1, so a one-element array returns 0 instead of
    /// dividing by zero.
    /// </summary>
    private static double Sd(double[] x, double mean) { double s = 0; for (int i = 0; i < x.Length; i++) s += (x[i]-mean)*(x[i]-mean); return Math.Sqrt(s / Math.Max(x.Length - 1, 1)); }

    /// <summary>
    /// The HDI is the narrowest window covering k consecutive sorted draws. For a unimodal
    /// posterior this approximates the 95% highest-density interval.
    /// </summary>
    private static HdiSummary Summarize(double[] samples)
    {
        double[] sorted = (double[])samples.Clone();
        Array.Sort(sorted);
        int n = sorted.Length;
        double mean = Mean(samples);
        double sd = Sd(samples, mean);
        // An even count averages the two middle values; an odd count takes the middle one.
        double median = n % 2 == 0 ? 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]) : sorted[n / 2];

        // Example: n = 15000 gives k = 14250, so windows starting at indices 0 through 750 are
        // compared.
        int k = (int)Math.Ceiling(n * 0.95);
        if (k >= n) k = n;
        if (k < 1) k = 1;
        double smallestWidth = double.PositiveInfinity;
        int bestStart = 0;
        for (int i = 0; i + k - 1 < n; i++)
        {
            double width = sorted[i + k - 1] - sorted[i];
            // Strict less-than keeps the earliest start when several windows share the smallest
            // width.
            if (width < smallestWidth) { smallestWidth = width; bestStart = i; }
        }
        return new HdiSummary(mean, median, sd, sorted[bestStart], sorted[bestStart + k - 1]);
    }

}
