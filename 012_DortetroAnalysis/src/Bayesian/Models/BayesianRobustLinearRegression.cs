/*
 * Fits a linear regression with Student-t errors by running several Metropolis–Hastings chains
 * over an unconstrained vector (β, log σ, log(ν−1)) and summarizing the pooled draws. Fit checks
 * its inputs, takes prior scales from the sample standard deviation of y, and uses an ordinary
 * least-squares fit to set each chain's start and proposal scales. A closure per chain returns the
 * log posterior. Afterwards R-hat is computed per component across chains, the chains are
 * concatenated, σ and ν are transformed back, and each quantity goes through Summarize for mean,
 * median, SD and shortest 95% interval.
 */
using System;
using System.Threading;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Bayesian.Models;

/// <summary>
/// Bayesian robuste Lineare Regression mit robusten Student-t-Likelihood.
/// 
/// Modell:
/// yᵢ ~ t_ν(xᵢᵀβ, σ²)  f. alle i = 1..n
/// β ≈ N(0, (100·sd(y))²·I)        (vage, aber endlich)
/// σ ≈ Uniform(sd(y)/1000, sd(y)·1000)
/// ν − 1 ≈ Exponential(1/29)
/// </summary>
public static class BayesianRobustLinearRegression
{
    /// <summary>
    /// Fit rejects NumChains below 2, because R-hat compares chains. When RandomSeed is set, every
    /// chain's seed is derived from it, so runs can be repeated.
    /// </summary>
    public sealed record Options(
        int NumSamples = 5000,
        int BurnIn = 2000,
        int NumChains = 3,
        int? RandomSeed = null);

    public sealed record HdiSummary(
        double Mean,
        double Median,
        double StandardDeviation,
        double LowerHdi95,
        double UpperHdi95);

    public sealed record CoefficientSummary(
        int Index,
        HdiSummary Posterior,
        double ProbabilityPositive);

    /// <summary>
    /// Rhat is ordered like the sampled vector: β₀..β_{p−1}, then log σ, then log(ν−1), all on the
    /// unconstrained scale rather than the reported σ and ν.
    /// </summary>
    public sealed record Result(
        CoefficientSummary[] Coefficients,
        HdiSummary ResidualSd,
        HdiSummary Nu,
        double[] Rhat,
        double AcceptanceRate);

    public static Result Fit(
        double[,] x,
        double[] y,
        Options? options = null,
        CancellationToken cancellationToken = default)
    {
        if (x == null) throw new ArgumentNullException(nameof(x));
        if (y == null) throw new ArgumentNullException(nameof(y));
        int n = x.GetLength(0);
        int p = x.GetLength(1);
        if (n != y.Length)
            throw new ArgumentException("Zeilen von X muss y.Length entsprechen", nameof(x));
        if (p < 1) throw new ArgumentException("X muss ≥ 1 Spalte haben", nameof(x));
        // Requiring n > p+1 makes n−p at least 2, so the residual variance behind sigmaOls has a
        // real denominator.
        if (n <= p + 1) throw new ArgumentException("n muss > p+1 sein", nameof(x));

        var opt   = options ?? new Options();
        if (opt.NumSamples <= 0) throw new ArgumentException("NumSamples > 0", nameof(options));
        if (opt.BurnIn   < 0)    throw new ArgumentException("BurnIn ≥ 0",    nameof(options));
        if (opt.NumChains < 2)   throw new ArgumentException("NumChains ≥ 2 (für R̂)", nameof(options));

        // ---- Mittelwert und SD von y ----
        double yMean = 0;
        for (int i = 0; i < n; i++) yMean += y[i];
        yMean /= n;
        double yVar = 0;
        for (int i = 0; i < n; i++) yVar += (y[i] - yMean) * (y[i] - yMean);
        yVar /= Math.Max(n - 1, 1);
        double ySd = Math.Sqrt(yVar);
        // The floor keeps a constant y from giving zero prior scales and log(0) in the σ bounds
        // below.
        if (ySd < 1e-10) ySd = 1e-10;

        // ---- Prior-Skalen aus sd(y) ----
        double priorBetaS    = 100.0 * ySd;              // Std der β-Prior
        // For example, sd(y)=2 gives a β prior SD of 200 and σ bounds of 0.002 to 2000.
        double priorSigmaLow = ySd / 1000.0;              // σ darf nicht kleiner als sd(y)/1000
        double priorSigmaHigh = ySd * 1000.0;              //  und nicht größer als sd(y)·1000 (beide auf y-Skala)

        // Prior-Densities (werden am Anfang einmal berechnet)
        double priorLogSigmaLow  = Math.Log(priorSigmaLow);
        double priorLogSigmaHigh = Math.Log(priorSigmaHigh);
        // The uniform density on σ is 1/(high−low). Its log is subtracted once in the log
        // posterior, which is why it is computed here.
        double logSigmaSupport   = Math.Log(priorSigmaHigh - priorSigmaLow);

        // ---- OLS-Schätzung für Init ----
        var xMatOls = Matrix<double>.Build.DenseOfArray(x);
        var yVec    = Vector<double>.Build.DenseOfArray(y);
        var xtx     = xMatOls.TransposeThisAndMultiply(xMatOls);
        var xty     = xMatOls.TransposeThisAndMultiply(yVec);
        Vector<double> betaOls;
        Matrix<double> xtxInv;
        // The catch takes any exception, such as a singular XᵀX. β then starts at zero and the
        // proposal uses the identity, so sampling still proceeds.
        try
        {
            betaOls = xtx.Cholesky().Solve(xty);
            xtxInv  = xtx.Inverse();
        }
        catch
        {
            betaOls = Vector<double>.Build.Dense(p, 0);
            xtxInv  = Matrix<double>.Build.DenseIdentity(p);
        }

        double rss = 0;
        for (int i = 0; i < n; i++)
        {
            double pred = 0;
            for (int j = 0; j < p; j++) pred += x[i, j] * betaOls[j];
            double r = y[i] - pred;
            rss += r * r;
        }
        // The flooring at the lower σ bound keeps sigmaOls positive, so Math.Log(sigmaOls) at
        // initialization stays finite.
        double sigmaOls = Math.Sqrt(Math.Max(rss / Math.Max(n - p, 1), priorSigmaLow * priorSigmaLow));

        // OLS-skalierte Proposal (nur für beta), σ und ν einfache Gauss-Gewichte
        int dim = p + 2;  // beta_0..beta_{p-1}, logσ, logν
        // The last two slots hold log σ and log(ν−1). The exponential transform keeps σ>0 and ν>1
        // without constraining the sampler.
        int idxLogSigma = p;
        int idxLogNu    = p + 1;

        // Despite the name, the diagonal holds variances: sigmaOls²·(XᵀX)⁻¹ⱼⱼ for β, the OLS
        // coefficient variance, floored at 1e-6. The entries 0.04 and 0.5 serve log σ and
        // log(ν−1). Off-diagonal entries stay zero.
        var proposalSd = new double[dim, dim];
        for (int j = 0; j < p; j++)
        {
            double sd = sigmaOls * sigmaOls * xtxInv[j, j];
            proposalSd[j, j] = Math.Max(sd, 1e-6);
        }
        proposalSd[idxLogSigma, idxLogSigma] = 0.04;   // = 0.2²
        proposalSd[idxLogNu,    idxLogNu]    = 0.5;

        int? baseSeed = opt.RandomSeed;
        var random = baseSeed.HasValue ? new Random(baseSeed.Value) : new Random();

        var chainResults = new MetropolisHastings.Result[opt.NumChains];

        for (int c = 0; c < opt.NumChains; c++)
        {
            // Init: beta nahe OLS + kleiner Noise, logσ nahe sigmaOls, logν um log(29)
            var initTheta = new double[dim];
            for (int j = 0; j < p; j++)
            {
                double jitter = Math.Sqrt(Math.Max(sigmaOls * sigmaOls * xtxInv[j, j], 1e-6));
                // Each β starts uniformly within ±one OLS standard error of the OLS estimate.
                // Different chains therefore begin at different points, which R-hat needs.
                initTheta[j] = betaOls[j] + (random.NextDouble() - 0.5) * 2.0 * jitter;
            }
            initTheta[idxLogSigma] = Math.Log(sigmaOls) + (random.NextDouble() - 0.5) * 0.5;
            // ν−1 starts near 29, the prior mean of the Exponential(1/29) prior, with log jitter
            // of ±0.5.
            initTheta[idxLogNu]    = Math.Log(29.0)     + (random.NextDouble() - 0.5) * 1.0;

            // Offsets keep chain seeds distinct. For example, base seed 7 gives 8, 1008 and 2008
            // for chains 0 to 2.
            int? chainSeed = baseSeed.HasValue ? baseSeed.Value + c * 1000 + 1 : null;

            chainResults[c] = MetropolisHastings.Run(
                initialTheta: initTheta,
                logPosterior: theta =>
                {
                    double logSigma = theta[idxLogSigma];
                    double logNu    = theta[idxLogNu];

                    // --- Prior-Support ---
                    if (logSigma <= priorLogSigmaLow || logSigma >= priorLogSigmaHigh)
                        return double.NegativeInfinity;

                    double sigma = Math.Exp(logSigma);
                    double nu    = 1.0 + Math.Exp(logNu);

                    // --- Student-t-Log-Likelihood ---
                    double lgamHalfNuPlus1 = SpecialFunctions.GammaLn(0.5 * (nu + 1.0));
                    double lgamHalfNu      = SpecialFunctions.GammaLn(0.5 * nu);
                    double halfLogPi       = 0.5 * Math.Log(Math.PI);
                    double halfLogNu       = 0.5 * Math.Log(nu);
                    double logSd           = logSigma;

                    // This is the per-observation normalizing term of the Student-t log density:
                    // lnΓ((ν+1)/2) − lnΓ(ν/2) − ½ln π − ½ln ν − ln σ. It is the same for every
                    // observation, so it is multiplied by n below.
                    double logLikConst = lgamHalfNuPlus1 - lgamHalfNu - halfLogPi - halfLogNu - logSd;
                    double invSigma    = 1.0 / sigma;
                    double invNu       = 1.0 / nu;
                    double halfNuPlus1 = 0.5 * (nu + 1.0);

                    double sumLogResid = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double eta = 0;
                        for (int j = 0; j < p; j++) eta += x[i, j] * theta[j];
                        double r     = (y[i] - eta) * invSigma;
                        // Each standardized residual r adds ln(1+r²/ν). Large residuals grow only
                        // logarithmically, which makes the fit robust to outliers.
                        sumLogResid += Math.Log(1.0 + r * r * invNu);
                    }

                    double logLik = n * logLikConst - halfNuPlus1 * sumLogResid;

                    // --- β-Prior ---
                    double betaInvVar = 1.0 / (2.0 * priorBetaS * priorBetaS);
                    // This is the Gaussian log density per coefficient with mean 0 and SD
                    // priorBetaS, summed over the p coefficients.
                    double betaConst  = -0.5 * Math.Log(2.0 * Math.PI) - Math.Log(priorBetaS);
                    double logPriorBeta = 0;
                    for (int j = 0; j < p; j++)
                        logPriorBeta += betaConst - theta[j] * theta[j] * betaInvVar;

                    // --- σ-Prior: Uniform auf σ, plus Jacobian der Log-Transformation ---
                    double logPriorSigma = logSigma - logSigmaSupport;  // log-const = -log(Support)

                    // --- ν-Prior: Exponential(1/29) auf ν−1, plus Jacobian ---
                    double logPriorNu = -Math.Log(29.0) - Math.Exp(logNu) / 29.0 + logNu;

                    return logLik + logPriorBeta + logPriorSigma + logPriorNu;
                },
                options: new MetropolisHastings.Options
                {
                    InitialCovariance = proposalSd,
                    BurnIn  = opt.BurnIn,
                    Samples = opt.NumSamples,
                    Seed    = chainSeed,
                },
                cancellationToken: cancellationToken);
        }

        // ---- Rhat pro Theta-Komponente ----
        var thetaRhat = new double[dim];
        // For each component d, the draws of every chain are gathered into one array per chain
        // before R-hat is computed for that component.
        for (int d = 0; d < dim; d++)
        {
            var chainsD = new double[opt.NumChains][];
            for (int c = 0; c < opt.NumChains; c++)
            {
                int m = chainResults[c].Samples.Length;
                chainsD[c] = new double[m];
                for (int s = 0; s < m; s++) chainsD[c][s] = chainResults[c].Samples[s][d];
            }
            thetaRhat[d] = ConvergenceDiagnostics.Rhat(chainsD).Rhat;
        }

        // ---- Zusammenfassen: Chains konkatenieren ----
        int total = 0;
        for (int c = 0; c < opt.NumChains; c++) total += chainResults[c].Samples.Length;

        // The chains are pooled in chain order. σ and ν are mapped back from their log-scale
        // coordinates so the summaries are on the model's own scale.
        var betaSamples  = new double[p][];
        for (int j = 0; j < p; j++) betaSamples[j] = new double[total];
        var sigmaSamples = new double[total];
        var nuSamples    = new double[total];
        int idx = 0;
        double totalAccept = 0;
        for (int c = 0; c < opt.NumChains; c++)
        {
            totalAccept += chainResults[c].AcceptanceRate;
            var chain = chainResults[c].Samples;
            for (int s = 0; s < chain.Length; s++)
            {
                for (int j = 0; j < p; j++) betaSamples[j][idx] = chain[s][j];
                sigmaSamples[idx] = Math.Exp(chain[s][idxLogSigma]);
                nuSamples[idx]    = 1.0 + Math.Exp(chain[s][idxLogNu]);
                idx++;
            }
        }
        // This is an unweighted mean of the per-chain acceptance rates.
        double avgAccept = totalAccept / opt.NumChains;

        var summaries = new CoefficientSummary[p];
        for (int j = 0; j < p; j++)
        {
            int pos = 0;
            // Draws exactly equal to zero do not count as positive.
            for (int s = 0; s < total; s++) if (betaSamples[j][s] > 0) pos++;
            summaries[j] = new CoefficientSummary(j, Summarize(betaSamples[j]), (double)pos / total);
        }

        return new Result(
            summaries,
            Summarize(sigmaSamples),
            Summarize(nuSamples),
            thetaRhat,
            avgAccept);
    }

    private static double Mean(double[] x)
    {
        double s = 0;
        for (int i = 0; i < x.Length; i++) s += x[i];
        return s / x.Length;
    }

    private static double Sd(double[] x, double mean)
    {
        double s = 0;
        for (int i = 0; i < x.Length; i++) s += (x[i] - mean) * (x[i] - mean);
        // The n−1 denominator gives the sample SD. The Math.Max guard stops a single sample from
        // dividing by zero.
        return Math.Sqrt(s / Math.Max(x.Length - 1, 1));
    }

    private static HdiSummary Summarize(double[] samples)
    {
        // The sort runs on a copy, so the caller's pooled sample array keeps its chain order.
        var sorted = (double[])samples.Clone();
        Array.Sort(sorted);
        int n = sorted.Length;

        double mean = Mean(samples);
        double sd   = Sd(samples, mean);
        // For even n the median averages the two middle values. For example, n=4 uses sorted[1]
        // and sorted[2].
        double median = n % 2 == 0
            ? 0.5 * (sorted[n / 2 - 1] + sorted[n / 2])
            : sorted[n / 2];

        // HDI 95 %: kürzestes Intervall (auf sortiertem Array), das 95 % der Samples enthält
        int width95 = (int)Math.Ceiling(n * 0.95);
        if (width95 >= n) width95 = n;
        if (width95 < 1) width95 = 1;
        double bestWidth = double.PositiveInfinity;
        int bestStart = 0;
        for (int s = 0; s + width95 - 1 < n; s++)
        {
            double w = sorted[s + width95 - 1] - sorted[s];
            if (w < bestWidth) { bestWidth = w; bestStart = s; }
        }

        return new HdiSummary(
            Mean: mean,
            Median: median,
            StandardDeviation: sd,
            LowerHdi95: sorted[bestStart],
            UpperHdi95: sorted[bestStart + width95 - 1]);
    }
}
