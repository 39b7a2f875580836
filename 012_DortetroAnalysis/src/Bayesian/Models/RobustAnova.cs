using System;
using MathNet.Numerics;

namespace Dortetro.Analysis.Bayesian.Models;

/// <summary>
/// Robust Hierarchical ANOVA mit Student-t-Likelihood und hierarchischen Gruppen-Means.
///
/// Modell:
///   μ_0               ~ Normal(Ȳ, 1000·SD_y)
///   τ                 ~ HalfCauchy(0, 2.5·SD_y)
///   μ_g | μ_0, τ      ~ Normal(μ_0, τ)                            für g = 1..K
///   σ                 ~ Uniform(SD_y/1000, SD_y·1000)             (data-driven)
///   ν − 1             ~ Exponential(1/29)                         (weakly informative)
///   y_ij | μ_g, σ, ν  ~ t_ν(μ_g, σ)                               für Gruppe g, Beobachtung j
///
/// <para>
/// MCMC-Sampling: Metropolis-Hastings mit kovarianz-adaptiertem Random-Walk (Roberts &amp; Rosenthal
/// 2009). Mehrere unabhängige Ketten mit überdispersen Initialwerten; R̂ je Parameter aus
/// <see cref="ConvergenceDiagnostics.Rhat"/>. Standard-Einstellungen: 2000 Burn-in + 5000 Samples
/// pro Kette × 3 Ketten.
/// </para>
///
/// Referenzen:
/// - Kruschke, J. K. (2013). Bayesian estimation supersedes the t-test. Journal of Experimental
///   Psychology: General, 142(2), 573-603.
/// - Gelman, A., &amp; Rubin, D. B. (1992). Inference from iterative simulation using multiple
///   sequences. Statistical Science, 7(4), 457-472. [R̂]
/// - Roberts, G. O., &amp; Rosenthal, J. S. (2009). Examples of adaptive MCMC.
///   Journal of Computational and Graphical Statistics, 18(2), 349-367.
/// </summary>
public static class RobustAnova
{
    /// <summary>
    /// Defaults give 3 chains of 5000 kept draws each after 2000 burn-in, so 15000 pooled draws per
    /// parameter.
    /// </summary>
    public sealed record Options(int NumSamples = 5000, int BurnIn = 2000, int NumChains = 3, int? RandomSeed = null);

    /// <summary>
    /// Bounds are the shortest interval holding ceil(0.95·n) sorted draws, so they need not be
    /// symmetric around the mean or median.
    /// </summary>
    public sealed record HdiSummary(
        double Mean,
        double Median,
        double StandardDeviation,
        double LowerHdi95,
        double UpperHdi95);

    /// <summary>
    /// Difference is μ_Group1 − μ_Group2 with Group1Index &lt; Group2Index; BayesFactor10 is NaN
    /// when too few draws or a near-zero scale prevent an estimate.
    /// </summary>
    public sealed record PairwiseComparison(
        int Group1Index,
        int Group2Index,
        HdiSummary Difference,
        double ProbabilityGroup1Greater,
        double BayesFactor10);

    public sealed record Result(
        HdiSummary[] GroupMeans,
        HdiSummary GrandMean,
        HdiSummary BetweenGroupSd,
        HdiSummary ResidualSd,
        HdiSummary Nu,
        PairwiseComparison[] PairwiseDiffs,
        double[] Rhat,
        double AcceptanceRate);

    public static Result Fit(double[][] groups, Options? options = null, System.Threading.CancellationToken cancellationToken = default)
    {
        if (groups == null) throw new ArgumentNullException(nameof(groups));
        if (groups.Length < 2) throw new ArgumentException("Mindestens 2 Gruppen nötig", nameof(groups));
        for (int g = 0; g < groups.Length; g++)
        {
            if (groups[g] == null) throw new ArgumentException($"Gruppe {g} ist null", nameof(groups));
            if (groups[g].Length < 2) throw new ArgumentException($"Gruppe {g} muss ≥ 2 Werte haben", nameof(groups));
        }

        int K = groups.Length;
        var opt = options ?? new Options();
        if (opt.NumSamples <= 0) throw new ArgumentException("NumSamples > 0", nameof(options));
        if (opt.BurnIn < 0) throw new ArgumentException("BurnIn ≥ 0", nameof(options));
        if (opt.NumChains < 2) throw new ArgumentException("NumChains ≥ 2 (für R̂)", nameof(options));

        // ── Empirische Eckdaten (für data-driven Priors & Inits) ──
        int totalN = 0;
        for (int g = 0; g < K; g++) totalN += groups[g].Length;

        double globalMean = 0;
        for (int g = 0; g < K; g++)
            for (int j = 0; j < groups[g].Length; j++)
                globalMean += groups[g][j];
        globalMean /= totalN;

        double globalVar = 0;
        for (int g = 0; g < K; g++)
            for (int j = 0; j < groups[g].Length; j++)
                globalVar += (groups[g][j] - globalMean) * (groups[g][j] - globalMean);
        // Sample variance with n−1; the guard only matters for totalN = 1, which the checks above
        // already exclude.
        globalVar /= Math.Max(totalN - 1, 1);

        double globalSd = Math.Sqrt(globalVar);
        // Constant data would give SD 0, making log bounds −∞ and dividing by zero in the priors;
        // the floor keeps them finite.
        if (globalSd < 1e-10) globalSd = 1e-10;

        // Data-driven Priors:
        //   Grand-Mean μ_0   — Normal(globalMean, 1000·SD)
        //   between-Group τ  — HalfCauchy(0, 2.5·SD)
        //   Observation σ    — Uniform[SD/1000, SD·1000]                  (data-skaliert)
        //   ν − 1            — Exp(1/29)                                  (Kruschke 2013)
        double priorMu0M = globalMean;
        double priorMu0S = globalSd * 1000.0;
        double priorLogSigmaLow  = Math.Log(globalSd / 1000.0);
        double priorLogSigmaHigh = Math.Log(globalSd * 1000.0);
        // Log of the width of the σ support, used as the normaliser of the Uniform prior; with
        // SD_y = 1 it is log(999.999).
        double logSigmaSupport   = Math.Log(globalSd * 1000.0 - globalSd / 1000.0);
        double tauScale = 2.5 * globalSd;  // Skala des Half-Cauchy-Priors für τ

        // Gruppen-Means als Sample-Mean (data-driven Init)
        var initGroupMeans = new double[K];
        for (int g = 0; g < K; g++) initGroupMeans[g] = Mean(groups[g]);

        // Initialwert μ_0 = Grand-Mean
        double initMu0 = globalMean;

        // Pooled within-group variance als Init für σ
        double pooledVar = 0;
        for (int g = 0; g < K; g++)
            for (int j = 0; j < groups[g].Length; j++)
                pooledVar += (groups[g][j] - initGroupMeans[g]) * (groups[g][j] - initGroupMeans[g]);
        // Pooled within-group variance divides by N−K; every group has at least 2 values, so N−K ≥
        // K ≥ 2.
        pooledVar /= Math.Max(totalN - K, 1);
        // Floors σ's start at SD²/1000 so log σ stays finite when every group is internally
        // constant.
        double initSigma = Math.Sqrt(Math.Max(pooledVar, (globalSd * globalSd) / 1000.0));

        // Init τ = Streuung der Gruppen-Mittelwerte um μ_0 (mindestens √1e-6),
        // damit der Sampler nicht in einem „alle Gruppen gleich"-Mode hängt.
        double initTau = 0;
        for (int g = 0; g < K; g++)
            initTau += (initGroupMeans[g] - initMu0) * (initGroupMeans[g] - initMu0);
        // Sample SD of the group means around μ_0, floored at 0.001 so log τ stays finite when all
        // group means coincide.
        initTau = Math.Sqrt(Math.Max(initTau / Math.Max(K - 1, 1), 1e-6));

        // Init ν−1 = 29 (Erwartungswert von Exp(1/29))
        double initNu = 29.0;

        // Parameter-Layout (K+4): μ_1..μ_K, μ_0, log(τ), log(σ), log(ν−1)
        int d = K + 4;
        int idxMu0 = K;
        int idxLogTau = K + 1;
        int idxLogSigma = K + 2;
        int idxLogNu = K + 3;

        // Robuste initiale Kovarianz als Baseline für Adaptation
        var initCov = new double[d, d];
        for (int g = 0; g < K; g++)
            initCov[g, g] = globalVar / Math.Max(groups[g].Length, 1);
        initCov[idxMu0, idxMu0] = globalVar / totalN;
        initCov[idxLogTau, idxLogTau] = 0.10;
        initCov[idxLogSigma, idxLogSigma] = 0.04;
        initCov[idxLogNu, idxLogNu] = 0.50;

        var rng = opt.RandomSeed.HasValue ? new Random(opt.RandomSeed.Value) : new Random();

        var chainResults = new MetropolisHastings.Result[opt.NumChains];
        for (int c = 0; c < opt.NumChains; c++)
        {
            var initTheta = new double[d];
            // Überdispers initiale Gruppen-Means: μ_g unabhängig um initGroupMeans[g] gestreut (SD/√n_g)
            for (int g = 0; g < K; g++)
            {
                // Uniform jitter in ±SD/√n_g around the group's sample mean, so chains start apart
                // for R̂ to detect non-mixing.
                double z = (rng.NextDouble() - 0.5) * 2.0 * (globalSd / Math.Sqrt(groups[g].Length));
                initTheta[g] = initGroupMeans[g] + z;
            }
            // Grand-Mean um globalMean gestreut (SD/√N)
            initTheta[idxMu0] = initMu0 + (rng.NextDouble() - 0.5) * 2.0 * globalSd / Math.Sqrt(totalN);
            // Hyperparameter mit Jitter im Log-Raum
            initTheta[idxLogTau] = Math.Log(initTau) + (rng.NextDouble() - 0.5) * 0.5;
            initTheta[idxLogSigma] = Math.Log(initSigma) + (rng.NextDouble() - 0.5) * 0.5;
            initTheta[idxLogNu] = Math.Log(initNu) + (rng.NextDouble() - 0.5) * 1.0;

            // Distinct seeds per chain (seed+1, seed+1001, …) keep chains different yet
            // reproducible; with no seed each chain seeds itself.
            int? chainSeed = opt.RandomSeed.HasValue ? opt.RandomSeed.Value + c * 1000 + 1 : null;

            chainResults[c] = MetropolisHastings.Run(
                initialTheta: initTheta,
                logPosterior: theta =>
                {
                    double mu0 = theta[idxMu0];
                    double logTau = theta[idxLogTau];
                    double logSigma = theta[idxLogSigma];
                    double logNu = theta[idxLogNu];

                    // σ außerhalb des data-skalierten Prior-Bereichs
                    if (logSigma <= priorLogSigmaLow || logSigma >= priorLogSigmaHigh)
                        return double.NegativeInfinity;

                    double tau = Math.Exp(logTau);
                    double sigma = Math.Exp(logSigma);
                    double nu = 1.0 + Math.Exp(logNu);

                    // Log-Likelihood: Student-t mit Ort μ_g, Skala σ, Freiheitsgrad ν
                    double llh = 0;
                    for (int g = 0; g < K; g++)
                        llh += LogStudentTSum(groups[g], theta[g], sigma, nu);

                    // Hierarchischer Prior μ_g|μ_0,τ ~ Normal(μ_0, τ)
                    double halfLog2Pi = 0.5 * Math.Log(2 * Math.PI);
                    double logTauTerm = -halfLog2Pi - logTau;
                    double tauInv2 = 1.0 / (2.0 * tau * tau);
                    double prior = 0;
                    for (int g = 0; g < K; g++)
                        prior += logTauTerm - (theta[g] - mu0) * (theta[g] - mu0) * tauInv2;

                    // Prior μ_0 ~ Normal(priorMu0M, priorMu0S)
                    double logMu0Term = -halfLog2Pi - Math.Log(priorMu0S);
                    double mu02Inv2 = 1.0 / (2.0 * priorMu0S * priorMu0S);
                    prior += logMu0Term - (mu0 - priorMu0M) * (mu0 - priorMu0M) * mu02Inv2;

                    // Prior τ ~ HalfCauchy(0, 2.5·SD_y) im log-Raum + Jacobian
                    double tauOverScale = tau / tauScale;
                    // Half-Cauchy log density of τ plus log τ, the Jacobian for sampling in log τ;
                    // at τ = tauScale the density term equals log(1/(π·tauScale)).
                    double priorLogTau = Math.Log(2.0) - Math.Log(Math.PI * tauScale) - Math.Log(1.0 + tauOverScale * tauOverScale) + logTau;

                    // Prior σ ~ Uniform[SD/1000, SD·1000] im Log-Raum + Jacobian
                    double priorLogSigma = logSigma - logSigmaSupport;

                    // Prior log(ν − 1) ~ Exp(1/29) + Jacobian
                    double priorLogNu = -Math.Log(29.0) - Math.Exp(logNu) / 29.0 + logNu;

                    return llh + prior + priorLogTau + priorLogSigma + priorLogNu;
                },
                options: new MetropolisHastings.Options
                {
                    InitialCovariance = initCov,
                    BurnIn = opt.BurnIn,
                    Samples = opt.NumSamples,
                    Seed = chainSeed
                },
                cancellationToken);
        }

        // ── R̂ je Parameter über die Ketten ──
        var rhat = new double[d];
        for (int p = 0; p < d; p++)
        {
            var chainsForParam = new double[opt.NumChains][];
            for (int c = 0; c < opt.NumChains; c++)
            {
                int N = chainResults[c].Samples.Length;
                chainsForParam[c] = new double[N];
                for (int i = 0; i < N; i++)
                    chainsForParam[c][i] = chainResults[c].Samples[i][p];
            }
            // R̂ is computed on the sampled scale, so for τ, σ and ν it refers to their logs.
            rhat[p] = ConvergenceDiagnostics.Rhat(chainsForParam).Rhat;
        }

        // ── Samples konkatenieren ──
        int totalSamples = 0;
        for (int c = 0; c < opt.NumChains; c++) totalSamples += chainResults[c].Samples.Length;

        var groupMeanSamples = new double[K][];
        for (int g = 0; g < K; g++) groupMeanSamples[g] = new double[totalSamples];
        var grandMeanSamples = new double[totalSamples];
        var tauSamples = new double[totalSamples];
        var sigmaSamples = new double[totalSamples];
        var nuSamples = new double[totalSamples];

        int idx = 0;
        double acceptSum = 0;
        for (int c = 0; c < opt.NumChains; c++)
        {
            acceptSum += chainResults[c].AcceptanceRate;
            var chainSamples = chainResults[c].Samples;
            for (int s = 0; s < chainSamples.Length; s++)
            {
                for (int g = 0; g < K; g++)
                    groupMeanSamples[g][idx] = chainSamples[s][g];
                grandMeanSamples[idx] = chainSamples[s][idxMu0];
                // Draws are transformed back from the log scale before summarising, so summaries
                // describe τ, σ and ν themselves.
                tauSamples[idx] = Math.Exp(chainSamples[s][idxLogTau]);
                sigmaSamples[idx] = Math.Exp(chainSamples[s][idxLogSigma]);
                nuSamples[idx] = 1.0 + Math.Exp(chainSamples[s][idxLogNu]);
                idx++;
            }
        }
        // Unweighted mean of the per-chain acceptance rates.
        double accept = acceptSum / opt.NumChains;
        // A single posterior mean of τ serves as prior scale for every Bayes factor below.
        double tauPosteriorMean = Mean(tauSamples);

        // ── Paarweise Differenzen + Savage-Dickey-Bayes-Faktor ──
        var pairs = new PairwiseComparison[K * (K - 1) / 2];
        int pi = 0;
        for (int i = 0; i < K; i++)
        {
            for (int j = i + 1; j < K; j++)
            {
                var diffSamples = new double[totalSamples];
                int greater = 0;
                for (int s = 0; s < totalSamples; s++)
                {
                    diffSamples[s] = groupMeanSamples[i][s] - groupMeanSamples[j][s];
                    // Ties at exactly zero count as not greater.
                    if (diffSamples[s] > 0) greater++;
                }
                double pGr = (double)greater / totalSamples;
                double bf = SavageDickeyBf(diffSamples, tauPosteriorMean);
                pairs[pi++] = new PairwiseComparison(
                    Group1Index: i,
                    Group2Index: j,
                    Difference: Summarize(diffSamples),
                    ProbabilityGroup1Greater: pGr,
                    BayesFactor10: bf);
            }
        }

        var groupMeans = new HdiSummary[K];
        for (int g = 0; g < K; g++) groupMeans[g] = Summarize(groupMeanSamples[g]);

        return new Result(
            GroupMeans: groupMeans,
            GrandMean: Summarize(grandMeanSamples),
            BetweenGroupSd: Summarize(tauSamples),
            ResidualSd: Summarize(sigmaSamples),
            Nu: Summarize(nuSamples),
            PairwiseDiffs: pairs,
            Rhat: rhat,
            AcceptanceRate: accept);
    }

    /// <summary>
    /// Savage-Dickey ratio prior(0)/posterior(0) for diff = μ_i − μ_j; values above 1 favour a
    /// nonzero difference.
    /// </summary>
    private static double SavageDickeyBf(double[] diffSamples, double tauPosteriorMean)
    {
        if (diffSamples.Length < 10) return double.NaN;
        if (tauPosteriorMean <= 1e-10) return double.NaN;

        double dm = Mean(diffSamples);
        double ds = Sd(diffSamples, dm);
        if (ds <= 1e-10) return double.NaN;

        // Prior am Punkt 0 für diff = μ_i − μ_j mit τ-Mean als Verteilungsskala
        // (Approximation: der posteriore Mittelwert von τ dient als Priorskala für diff,
        // statt pointwise über τ zu marginalisieren).
        double priorDensity0 = 1.0 / (2.0 * tauPosteriorMean * Math.Sqrt(Math.PI));

        // Posterior density am Punkt 0 via Normal-Gauß-Approximation um die Samples
        // (ausreichend für Exploration; 1D-Kernel-Density würde bessere Approximation liefern).
        double z = dm / ds;
        double posteriorDensity0 = Math.Exp(-0.5 * z * z) / (ds * Math.Sqrt(2.0 * Math.PI));

        // A posterior density that underflows near zero means 0 lies far in the tail, so the
        // factor is reported as infinite instead of dividing by a vanishing number.
        if (posteriorDensity0 <= 1e-300) return double.PositiveInfinity;

        var bf = priorDensity0 / posteriorDensity0;
        return double.IsNaN(bf) || bf < 0 ? double.NaN : bf;
    }

    /// <summary>
    /// Locationsparameter via Student-t-Likelihood: Σ_i log t(y_i | μ, σ, ν).
    /// Bewusst nicht über N normiert.
    /// </summary>
    private static double LogStudentTSum(double[] data, double mu, double sigma, double nu)
    {
        var logNorm = SpecialFunctions.GammaLn((nu + 1.0) / 2.0) - SpecialFunctions.GammaLn(nu / 2.0)
                      - 0.5 * Math.Log(Math.PI * nu) - Math.Log(sigma);
        double invSigma = 1.0 / sigma;
        double invNu = 1.0 / nu;
        double expTerm = 0.5 * (nu + 1.0);

        double sum = 0;
        for (int i = 0; i < data.Length; i++)
        {
            double scaled = (data[i] - mu) * invSigma;
            sum += Math.Log(1.0 + scaled * scaled * invNu);
        }
        // Normalising constant is added once per observation, since every term shares the same ν
        // and σ.
        return data.Length * logNorm - expTerm * sum;
    }

    private static double Mean(double[] x)
    {
        double m = 0;
        for (int f = 0; f < x.Length; f++) m += x[f];
        return m / x.Length;
    }

    private static double Sd(double[] x, double mean)
    {
        double ss = 0;
        for (int f = 0; f < x.Length; f++) ss += (x[f] - mean) * (x[f] - mean);
        return Math.Sqrt(ss / Math.Max(x.Length - 1, 1));
    }

    private static HdiSummary Summarize(double[] samples)
    {
        var sorted = (double[])samples.Clone();
        Array.Sort(sorted);
        int n = sorted.Length;
        double mean = Mean(samples);
        double sd = Sd(samples, mean);
        double median = n % 2 == 0
            ? 0.5 * (sorted[n / 2 - 1] + sorted[n / 2])
            : sorted[n / 2];
        // With n = 15000, mass = 14250 draws; each window of that many consecutive sorted draws is
        // a candidate interval.
        int mass = (int)Math.Ceiling(n * 0.95);
        if (mass >= n) mass = n;
        if (mass < 1) mass = 1;
        double width = double.PositiveInfinity;
        int lo = 0;
        // Strict '<' keeps the lowest-starting window when several have equal width.
        for (int i = 0; i + mass - 1 < n; i++)
        {
            double w = sorted[i + mass - 1] - sorted[i];
            if (w < width) { width = w; lo = i; }
        }
        return new HdiSummary(mean, median, sd, sorted[lo], sorted[lo + mass - 1]);
    }
}
