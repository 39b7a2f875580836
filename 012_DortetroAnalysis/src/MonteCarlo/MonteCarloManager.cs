/*
 * Produces either synthetic data columns or Monte Carlo power estimates for several hypothesis
 * tests, using MathNet.Numerics for the distributions. Perform chooses the path from the mode.
 * Data generation fills each column from one distribution, from a two-component mixture or from
 * equicorrelated normals built with a Cholesky factor, and then records descriptive statistics for
 * each column. Power simulation runs SimulateTest many times in parallel, giving each replicate
 * its own Random seeded from a base seed plus its index, and counts p-values below alpha. Optional
 * sub-simulations run after that, each with its own seed offset, followed by the text outputs. The
 * class holds no instance fields, only a static logger, and every parallel loop either writes to
 * its own array slot or updates shared counters through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Random;
using MathNet.Numerics.Statistics;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dortetro.Analysis.MonteCarlo;
/// <summary>
/// Keeps all per-run data in locals and in the returned MonteCarloResult, so several Perform calls
/// on one instance share nothing except the logger.
/// </summary>
public class MonteCarloManager
{
    /// <summary>
    /// Used only for debug messages when the analytical power formula throws or a step list fails
    /// to parse.
    /// </summary>
    private static readonly ILogger<MonteCarloManager> _logger = Logging.LogHost.For<MonteCarloManager>();

    /// <summary>
    /// Main entry point — dispatches to Data Generation or Power Simulation.
    /// </summary>
    public MonteCarloResult Perform(MonteCarloParameter param, CancellationToken cancellationToken = default)
    {
        // Every mode other than DataGeneration goes to the power simulation. Only that path
        // receives the cancellation token.
        return param.Mode == MonteCarloMode.DataGeneration
            ? PerformDataGeneration(param)
            : PerformPowerSimulation(param, cancellationToken);
    }

    // ═══════════════════════════════════════════════════════════
    // DATA GENERATION
    // ═══════════════════════════════════════════════════════════

    private MonteCarloResult PerformDataGeneration(MonteCarloParameter param)
    {
        // A seed of zero or below gives an unseeded Random, so the output changes from run to run.
        // With a positive seed, every column draws from this one generator in a fixed order, so
        // the whole result can be repeated.
        Random rng = param.Seed > 0 ? new Random(param.Seed) : new Random();
        int n = param.SampleSize;
        // A NColumns of zero or below still yields one column.
        int nCols = Math.Max(1, param.NColumns);  // Min 1 column

        // Every statistics array has one slot per column, indexed the same way as GeneratedData.
        var result = new MonteCarloResult
        {
            GeneratedData = new double[nCols][],
            ColumnNames = new string[nCols],
            Means = new double[nCols],
            SDs = new double[nCols],
            Mins = new double[nCols],
            Maxs = new double[nCols],
            Medians = new double[nCols],
            Skewness = new double[nCols],
            Kurtosis = new double[nCols],
        };

        // ── Multivariate: use Cholesky decomposition for correlated normal ──
        double[][] corrNormals = null;
        // Correlations within ±0.001 count as zero and take the independent path. When the
        // correlated path is taken, UseMixture, Distribution and the mixture parameters are
        // ignored, and every column is normal.
        if (nCols > 1 && Math.Abs(param.MultivarCorrelation) > 0.001)
        {
            corrNormals = GenerateCorrelatedColumns(param, n, nCols, rng);
        }

        for (int col = 0; col < nCols; col++)
        {
            double[] samples;

            // Checked before UseMixture, so correlated generation takes priority over the mixture.
            if (corrNormals != null)
            {
                // Use the correlated column
                samples = corrNormals[col];
            }
            else if (param.UseMixture)
            {
                samples = GenerateMixture(param, n, rng);
            }
            else
            {
                samples = GenerateFromDistribution(param.Distribution, n, param.Param1, param.Param2, rng);
            }

            result.GeneratedData[col] = samples;
            // For example, prefix "X" with three columns gives X_1, X_2 and X_3, while a single
            // column takes the prefix unchanged.
            result.ColumnNames[col] = nCols > 1 ? $"{param.ColumnPrefix}_{col + 1}" : param.ColumnPrefix;

            // Descriptive stats
            result.Means[col] = samples.Average();
            // MathNet's StandardDeviation is the sample estimator with an n − 1 denominator.
            // Skewness and kurtosis below use n instead.
            result.SDs[col] = samples.StandardDeviation();
            result.Mins[col] = samples.Min();
            result.Maxs[col] = samples.Max();

            // Example: for n = 4 with sorted values [1, 2, 5, 9], indices 1 and 2 give (2 + 5) / 2
            // = 3.5.
            var sorted = samples.OrderBy(v => v).ToArray();
            // For odd n both indices name the middle element; for even n the two middle values
            // are averaged.
            result.Medians[col] = (sorted[(n - 1) / 2] + sorted[n / 2]) / 2;

            // Both return 0 for samples too short to support the moment: fewer than 3 values for
            // skewness, fewer than 4 for kurtosis.
            result.Skewness[col] = ComputeSkewness(samples);
            result.Kurtosis[col] = ComputeKurtosis(samples);
        }

        return result;
    }

    /// <summary>
    /// Generates multivariate-correlated normal data using Cholesky decomposition of
    /// the correlation matrix, then scales it by Param1 (location) and Param2 (scale).
    /// </summary>
    private double[][] GenerateCorrelatedColumns(MonteCarloParameter param, int n, int nCols, Random rng)
    {
        // This Normal shares rng with every other draw in the run, so a positive seed repeats the
        // columns exactly.
        var normalDist = new Normal(0, 1, rng);
        // The clamp to ±0.99 keeps the matrix away from the singular r = ±1 case. For a negative r
        // with three or more columns, the equicorrelation matrix is positive definite only when r
        // > −1/(nCols − 1). Outside that range, CholeskyDecompose raises a non-positive pivot to
        // its floor instead of failing, so the columns then fall short of the requested
        // correlation.
        double r = Math.Clamp(param.MultivarCorrelation, -0.99, 0.99);

        // Build correlation matrix
        double[,] corrMatrix = new double[nCols, nCols];
        // Builds an equicorrelation matrix. With nCols = 3 and r = 0.5, it has 1 on the diagonal
        // and 0.5 everywhere else.
        for (int i = 0; i < nCols; i++)
            for (int j = 0; j < nCols; j++)
                corrMatrix[i, j] = i == j ? 1.0 : r;

        // Cholesky decomposition
        double[,] chol = CholeskyDecompose(corrMatrix, nCols);

        // Generate independent standard normals
        double[][] indep = new double[nCols][];
        // All independent draws for column 0 come first, then column 1, and so on. This order
        // fixes which values a given seed produces.
        for (int col = 0; col < nCols; col++)
        {
            indep[col] = new double[n];
            for (int i = 0; i < n; i++)
                indep[col][i] = normalDist.Sample();
        }

        // Transform: correlated = L * indep
        double[][] corr = new double[nCols][];
        for (int col = 0; col < nCols; col++)
        {
            corr[col] = new double[n];
            for (int i = 0; i < n; i++)
            {
                double val = 0;
                // L is lower triangular, so column col mixes only the first col + 1 independent
                // columns. With two columns and r = 0.5, L = [[1, 0], [0.5, 0.866]]. Column 1 is
                // then 0.5·z0 + 0.866·z1, which has unit variance and correlation 0.5 with column
                // 0.
                for (int k = 0; k <= col; k++)
                    val += chol[col, k] * indep[k][i];

                // Shift and scale the correlated standard normal
                double z = param.Param1 + param.Param2 * val;
                corr[col][i] = z;
            }
        }

        return corr;
    }

    /// <summary>
    /// Cholesky decomposition of a symmetric positive definite matrix → lower triangular L.
    /// </summary>
    private static double[,] CholeskyDecompose(double[,] A, int n)
    {
        // Works row by row. Each L[i, j] uses only entries from earlier rows and from earlier
        // columns of row i, so the loop order must stay as it is.
        double[,] L = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j <= i; j++)
            {
                double sum = 0;
                for (int k = 0; k < j; k++)
                    sum += L[i, k] * L[j, k];

                // If a pivot is zero or negative (the matrix is not positive definite), the floor
                // makes it √1e-10 = 1e-5 rather than NaN. L is then no longer an exact factor.
                if (i == j)
                    L[i, j] = Math.Sqrt(Math.Max(A[i, i] - sum, 1e-10));
                else
                    L[i, j] = (A[i, j] - sum) / L[j, j];
            }
        }
        return L;
    }

    /// <summary>
    /// Both components use the same distribution family and differ only in their parameters.
    /// </summary>
    private double[] GenerateMixture(MonteCarloParameter param, int n, Random rng)
    {
        // MixtureWeight is a percentage: 30 gives w = 0.3, so about 30% of values come from
        // (Param1, Param2) and the rest from (MixParam1, MixParam2). Values outside 0–100 are
        // clamped.
        double w = Math.Clamp(param.MixtureWeight / 100.0, 0, 1);
        double[] result = new double[n];

        for (int i = 0; i < n; i++)
        {
            // NextDouble lies in [0, 1), so w = 0 always picks the second component and w = 1
            // always picks the first.
            if (rng.NextDouble() < w)
            {
                result[i] = GenerateSingleValue(param.Distribution, param.Param1, param.Param2, rng);
            }
            else
            {
                result[i] = GenerateSingleValue(param.Distribution, param.MixParam1, param.MixParam2, rng);
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the same parameter floors as GenerateFromDistribution, one draw at a time. Binomial
    /// takes p1, truncated to int with a minimum of 1, as the number of trials and p2 as the
    /// success probability. Uniform's upper bound is at least p1 + 0.001. StudentT ignores p2. A
    /// distribution with no case here falls back to the normal.
    /// </summary>
    private static double GenerateSingleValue(SimDistribution dist, double p1, double p2, Random rng) => dist switch
    {
        SimDistribution.Normal => Normal.Sample(rng, p1, Math.Max(0.001, p2)),
        SimDistribution.Uniform => ContinuousUniform.Sample(rng, p1, Math.Max(p1 + 0.001, p2)),
        SimDistribution.Exponential => Exponential.Sample(rng, Math.Max(0.001, p1)),
        SimDistribution.Poisson => Poisson.Sample(rng, Math.Max(0.001, p1)),
        SimDistribution.Binomial => Binomial.Sample(rng, Math.Clamp(p2, 0.001, 0.999), Math.Max(1, (int)p1)),
        SimDistribution.Gamma => Gamma.Sample(rng, Math.Max(0.001, p1), Math.Max(0.001, p2)),
        SimDistribution.Beta => MathNet.Numerics.Distributions.Beta.Sample(rng, Math.Max(0.001, p1), Math.Max(0.001, p2)),
        SimDistribution.Lognormal => LogNormal.Sample(rng, p1, Math.Max(0.001, p2)),
        SimDistribution.ChiSquared => ChiSquared.Sample(rng, Math.Max(1, p1)),
        SimDistribution.StudentT => StudentT.Sample(rng, 0, 1, Math.Max(1, p1)),
        SimDistribution.Weibull => Weibull.Sample(rng, Math.Max(0.001, p1), Math.Max(0.001, p2)),
        SimDistribution.Cauchy => Cauchy.Sample(rng, p1, Math.Max(0.001, p2)),
        _ => Normal.Sample(rng, p1, Math.Max(0.001, p2))
    };

    /// <summary>
    /// Builds one distribution object and samples it n times. Unlike GenerateSingleValue, it has no
    /// fallback: a distribution value without a case leaves the array at zeros.
    /// </summary>
    private double[] GenerateFromDistribution(SimDistribution dist, int n, double p1, double p2, Random rng)
    {
        double[] result = new double[n];
        switch (dist)
        {
            case SimDistribution.Normal:
                var normal = new Normal(p1, Math.Max(0.001, p2), rng);
                for (int i = 0; i < n; i++) result[i] = normal.Sample();
                break;
            case SimDistribution.Uniform:
                var unif = new ContinuousUniform(p1, Math.Max(p1 + 0.001, p2), rng);
                for (int i = 0; i < n; i++) result[i] = unif.Sample();
                break;
            case SimDistribution.Exponential:
                var exp = new Exponential(Math.Max(0.001, p1), rng);
                for (int i = 0; i < n; i++) result[i] = exp.Sample();
                break;
            case SimDistribution.Poisson:
                var pois = new Poisson(Math.Max(0.001, p1), rng);
                for (int i = 0; i < n; i++) result[i] = pois.Sample();
                break;
            case SimDistribution.Binomial:
                // The cast truncates, so p1 = 10.7 gives 10 trials.
                int bn = Math.Max(1, (int)p1);
                var binom = new Binomial(Math.Clamp(p2, 0.001, 0.999), bn, rng);
                for (int i = 0; i < n; i++) result[i] = binom.Sample();
                break;
            case SimDistribution.Gamma:
                var gamma = new Gamma(Math.Max(0.001, p1), Math.Max(0.001, p2), rng);
                for (int i = 0; i < n; i++) result[i] = gamma.Sample();
                break;
            case SimDistribution.Beta:
                var beta = new Beta(Math.Max(0.001, p1), Math.Max(0.001, p2), rng);
                for (int i = 0; i < n; i++) result[i] = beta.Sample();
                break;
            case SimDistribution.Lognormal:
                var ln = new LogNormal(p1, Math.Max(0.001, p2), rng);
                for (int i = 0; i < n; i++) result[i] = ln.Sample();
                break;
            case SimDistribution.ChiSquared:
                var chi = new ChiSquared(Math.Max(1, p1), rng);
                for (int i = 0; i < n; i++) result[i] = chi.Sample();
                break;
            case SimDistribution.StudentT:
                // Location 0 and scale 1 are fixed. Only p1 is used, as the degrees of freedom,
                // with a minimum of 1.
                var t = new StudentT(0, 1, Math.Max(1, p1), rng);
                for (int i = 0; i < n; i++) result[i] = t.Sample();
                break;
            case SimDistribution.Weibull:
                var weib = new Weibull(Math.Max(0.001, p1), Math.Max(0.001, p2), rng);
                for (int i = 0; i < n; i++) result[i] = weib.Sample();
                break;
            case SimDistribution.Cauchy:
                var cauchy = new Cauchy(p1, Math.Max(0.001, p2), rng);
                for (int i = 0; i < n; i++) result[i] = cauchy.Sample();
                break;
        }
        return result;
    }

    // ═══════════════════════════════════════════════════════════
    // POWER SIMULATION
    // ═══════════════════════════════════════════════════════════

    private MonteCarloResult PerformPowerSimulation(MonteCarloParameter param, CancellationToken cancellationToken = default)
    {
        // Without a positive PowerSeed, the base seed comes from the tick count, so a run cannot
        // be repeated. Every sub-simulation offsets its seeds from this same base.
        int baseSeed = param.PowerSeed > 0 ? param.PowerSeed : Environment.TickCount;
        // At least 100 replicates and 5 observations per group are enforced here. Alpha and the
        // effect size are used as given.
        int nSim = Math.Max(100, param.NSimulations);
        int nPerGroup = Math.Max(5, param.NPerGroup);
        double alpha = param.SimAlpha;
        double d = param.EffectSize;

        double[] pValues = new double[nSim];
        int significant = 0;

        // For comparing alternative tests
        double[] pValuesWelch = param.CompareAlternativeTests ? new double[nSim] : null;
        double[] pValuesMW = param.CompareAlternativeTests ? new double[nSim] : null;

        // For CI stability: track CI widths of the mean difference
        double[] ciWidths = new double[nSim];

        // Once the token is cancelled, Parallel.For stops scheduling iterations and throws
        // OperationCanceledException. The ThrowIfCancellationRequested calls between phases also
        // stop work before the next sub-simulation starts.
        var parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };
        // Each replicate gets its own Random seeded with baseSeed + sim, because System.Random is
        // not safe to share across threads. The draws of a replicate then do not depend on thread
        // scheduling, and baseSeed is left unchanged for the later sub-simulations.
        Parallel.For(0, nSim, parallelOptions, sim =>
            {
                var localRng = new Random(baseSeed + sim);
                double p = SimulateTest(param.TestType, nPerGroup, d, param.NGroups, alpha, localRng,
                    out double pWelch, out double pMW, out double ciW);
                pValues[sim] = p;
                // Tests that produce no interval (ANOVA, correlation and chi-squared) leave ciW as
                // NaN, so MeanCIWidth is NaN for them.
                ciWidths[sim] = ciW;
                // Only this counter is shared between threads, so it needs Interlocked. Each array
                // write goes to its own sim index and needs no lock.
                if (p < alpha) Interlocked.Increment(ref significant);
                if (pValuesWelch != null) pValuesWelch[sim] = pWelch;
                if (pValuesMW != null) pValuesMW[sim] = pMW;
            });

        // For example, 812 significant replicates out of 1000 give a power of 0.812.
        double power = (double)significant / nSim;
        WilsonCI(power, nSim, out double cILo, out double cIHi);

        var result = new MonteCarloResult
        {
            NSimulations = nSim,
            NSignificant = significant,
            SimulatedPower = power,
            MeanPValue = pValues.Average(),
            MedianPValue = pValues.OrderBy(v => v).ElementAt(nSim / 2),
            PowerCILower = cILo,
            PowerCIUpper = cIHi,
            PValues = pValues,
            MeanCIWidth = ciWidths.Average(),
            MedianCIWidth = ciWidths.OrderBy(v => v).ElementAt(nSim / 2),
        };

        // Alternative tests comparison. SimulateTest yields Welch and Mann-Whitney p-values only for
        // the two-sample test; for the other tests they stay NaN.
        if (param.CompareAlternativeTests && pValuesWelch != null && param.TestType == SimTestType.TwoSampleT)
        {
            // pWelch is the same p-value as the main test, so Power_Welch always equals
            // Power_Parametric here. Only the Mann-Whitney column adds new information.
            result.Power_Parametric = power; // Already Welch/parametric
            result.Power_Welch = (double)pValuesWelch.Count(p => p < alpha) / nSim;
            result.Power_MannWhitney = (double)pValuesMW.Count(p => p < alpha) / nSim;
        }

        // Type I Error simulation
        cancellationToken.ThrowIfCancellationRequested();
        if (param.SimulateTypeIError)
        {
            // Runs with an effect of zero, so its rejection rate estimates the false-positive rate
            // of the chosen test.
            SimulateTypeIError(param, result, baseSeed, cancellationToken);
        }

        // Power Curve by N
        cancellationToken.ThrowIfCancellationRequested();
        if (param.GeneratePowerCurveByN)
        {
            result.PowerCurveByN = GeneratePowerCurveByN(param, baseSeed, cancellationToken);
        }

        // Power Curve by Effect Size
        cancellationToken.ThrowIfCancellationRequested();
        if (param.GeneratePowerCurveByES)
        {
            result.PowerCurveByES = GeneratePowerCurveByES(param, baseSeed, cancellationToken);
        }

        // Permutation test power
        cancellationToken.ThrowIfCancellationRequested();
        // The permutation statistic is a difference in group means, so this runs only for the
        // two-sample design.
        if (param.SimulatePermutationTest && param.TestType == SimTestType.TwoSampleT)
        {
            result.PermutationPower = SimulatePermutationPower(param, baseSeed, cancellationToken);
        }

        // Bootstrap CI coverage
        cancellationToken.ThrowIfCancellationRequested();
        if (param.SimulateBootstrapCoverage)
        {
            SimulateBootstrapCoverage(param, result, baseSeed, cancellationToken);
        }

        // Robustness check (heavy-tailed distributions)
        cancellationToken.ThrowIfCancellationRequested();
        if (param.RunRobustnessCheck)
        {
            result.RobustnessResults = RunRobustnessCheck(param, baseSeed, cancellationToken);
        }

        // P-value histogram
        if (param.ShowPValueDistribution)
        {
            // The percentile index is floor(q·nSim). With at least 100 replicates, the largest
            // index is 95, so it always stays inside the array. For nSim = 1000, P5 is sorted[50]
            // and P95 is sorted[950].
            ComputePValueHistogram(pValues, result);
            var sorted = pValues.OrderBy(v => v).ToArray();
            result.PValue_P5 = sorted[(int)(0.05 * nSim)];
            result.PValue_P25 = sorted[(int)(0.25 * nSim)];
            result.PValue_P75 = sorted[(int)(0.75 * nSim)];
            result.PValue_P95 = sorted[(int)(0.95 * nSim)];
        }

        // Convergence curve
        if (param.ShowConvergence)
        {
            // pValues are in replicate order, and each index has its own seed, so the curve does
            // not depend on how threads were scheduled.
            result.ConvergenceCurve = ComputeConvergence(pValues, alpha);
        }

        // Analytical power comparison
        result.AnalyticalPowerComputed = ComputeAnalyticalPower(param);
        // The analytical value is NaN for ANOVA and chi-squared and when the formula throws. In
        // that case PowerDiscrepancy is never set.
        if (!double.IsNaN(result.AnalyticalPowerComputed))
        {
            result.PowerDiscrepancy = Math.Abs(result.SimulatedPower - result.AnalyticalPowerComputed);
        }

        // Assumption summary
        if (param.ShowAssumptionSummary)
        {
            result.AssumptionSummary = GenerateAssumptionSummary(param, result);
        }

        // APA text
        if (param.ShowAPAFormat)
        {
            result.APAText = GenerateAPAText(param, result);
        }

        // Reproduction code
        if (param.ShowReproductionCode)
        {
            result.RCode = GenerateRCode(param);
            result.PythonCode = GeneratePythonCode(param);
        }

        // Built on every run, after all optional results, because it reads the Type I, robustness,
        // bootstrap and Mann-Whitney fields.
        result.InterpretationText = GenerateInterpretation(param, result);

        return result;
    }

    /// <summary>
    /// Core test simulation. Returns p-value for the specified test type.
    /// Also returns auxiliary p-values for Welch and Mann-Whitney comparison.
    /// </summary>
    private double SimulateTest(SimTestType testType, int n, double d, int nGroups, double alpha,
        Random rng, out double pWelch, out double pMW, out double ciWidth)
    {
        // These NaN defaults remain for every test except the two-sample t-test, which fills
        // pWelch and pMW. Only the two t-tests set ciWidth.
        pWelch = double.NaN;
        pMW = double.NaN;
        ciWidth = double.NaN;
        // Every normal draw in one call comes from this object over rng, so the order of draws
        // decides which data a seed yields.
        var normal = new Normal(0, 1, rng);

        switch (testType)
        {
            case SimTestType.TwoSampleT:
                {
                    // g1 ~ N(0, 1) and g2 ~ N(d, 1), so d is a mean difference in units of the
                    // common SD of 1.
                    double[] g1 = Enumerable.Range(0, n).Select(_ => normal.Sample()).ToArray();
                    double[] g2 = Enumerable.Range(0, n).Select(_ => normal.Sample() + d).ToArray();

                    double p = TwoSampleTTestPValue(g1, g2, out double tStat, out double df);
                    pWelch = p;

                    // Also compute Mann-Whitney for comparison
                    pMW = MannWhitneyPValue(g1, g2);

                    // CI width for the mean difference (approximate)
                    double v1 = Var(g1), v2 = Var(g2);
                    // This is the unpooled Welch standard error √(v1/n + v2/n), with equal group
                    // sizes.
                    double sePooled = Math.Sqrt(v1 / n + v2 / n);
                    // The 97.5% quantile gives a 95% two-sided interval. The value 1.96 is used
                    // only when df is not positive.
                    double tCrit = df > 0 ? MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, df, 0.975) : 1.96;
                    ciWidth = 2 * tCrit * sePooled;

                    return p;
                }

            case SimTestType.PairedT:
                {
                    // Draws the differences directly as N(d, 1), without simulating pairs, so d is
                    // measured in SD units of the differences.
                    double[] diffs = Enumerable.Range(0, n).Select(_ => normal.Sample() + d).ToArray();
                    double mean = diffs.Average();
                    double se = diffs.StandardDeviation() / Math.Sqrt(n);
                    // Near-constant differences would give an infinite t, so they count as p = 1.
                    if (se < 1e-15) return 1.0;
                    double t = mean / se;
                    double tCrit = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, n - 1, 0.975);
                    ciWidth = 2 * tCrit * se;
                    // Passes t with n − 1 degrees of freedom to PValueHelpers.TwoSidedStudentT.
                    return PValueHelpers.TwoSidedStudentT(t, n - 1);
                }

            case SimTestType.OneWayANOVA:
                {
                    int groupCount = Math.Max(2, nGroups);
                    double[] groupMeans = new double[groupCount];
                    // Group means are spread evenly from −d to +d. With k = 3 and d = 0.5 they are
                    // −0.5, 0 and 0.5. With k = 2 they are −d and +d, so the gap between the
                    // groups is 2d, twice the gap in the two-sample test.
                    for (int g = 0; g < groupCount; g++)
                        groupMeans[g] = d * (2.0 * g / (groupCount - 1) - 1); // spread effect

                    double totalSSB = 0, totalSSW = 0;
                    var allGroups = new List<double>();
                    var groupArrays = new List<double[]>();

                    for (int g = 0; g < groupCount; g++)
                    {
                        double[] arr = Enumerable.Range(0, n).Select(_ => normal.Sample() + groupMeans[g]).ToArray();
                        groupArrays.Add(arr);
                        allGroups.AddRange(arr);
                    }

                    double grandMean = allGroups.Average();
                    for (int g = 0; g < groupCount; g++)
                    {
                        double gMean = groupArrays[g].Average();
                        // All groups have n observations, so each group's squared deviation is
                        // weighted by the same n.
                        totalSSB += n * (gMean - grandMean) * (gMean - grandMean);
                        totalSSW += groupArrays[g].Sum(v => (v - gMean) * (v - gMean));
                    }

                    int dfBetween = groupCount - 1;
                    // For example, k = 3 and n = 20 give dfBetween = 2 and dfWithin = 3 · 19 = 57.
                    int dfWithin = groupCount * (n - 1);
                    // A within-group sum of squares near zero would make F infinite, so such a
                    // case is treated as p = 1.
                    if (dfWithin < 1 || totalSSW < 1e-15) return 1.0;

                    double f = (totalSSB / dfBetween) / (totalSSW / dfWithin);
                    // Uses the upper tail of the F distribution, since only large F speaks against
                    // equal means.
                    return 1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(dfBetween, dfWithin, f);
                }

            case SimTestType.Correlation:
                {
                    double[] x = Enumerable.Range(0, n).Select(_ => normal.Sample()).ToArray();
                    // d is taken as the population correlation. When |d| ≥ 1, the noise term is
                    // zero and y = d·x exactly.
                    double r = d; // effect size = population correlation
                    double[] y = x.Select(xi => r * xi + Math.Sqrt(Math.Max(1 - r * r, 0)) * normal.Sample()).ToArray();
                    double corr = Correlation.Pearson(x, y);
                    // Applies t = r·√((n − 2)/(1 − r²)). The 1e-15 floor keeps |r| = 1 from
                    // dividing by zero.
                    double t = corr * Math.Sqrt((n - 2) / Math.Max(1 - corr * corr, 1e-15));
                    return PValueHelpers.TwoSidedStudentT(t, n - 2);
                }

            case SimTestType.ChiSquared:
                {
                    // Simulate 2x2 contingency table
                    // d = Cohen's w effect size → approximate with proportion difference
                    double p1val = 0.5;
                    // Row 1 has a success rate of 0.5 and row 2 has 0.5 + d/2, clamped to [0.05,
                    // 0.95]. For d = 0.3, row 2 has 0.65.
                    double p2val = Math.Clamp(p1val + d / 2, 0.05, 0.95);
                    int a = 0, b2 = 0, c = 0, dd = 0;
                    var uniform = new ContinuousUniform(0, 1, rng);
                    for (int i = 0; i < n; i++)
                    {
                        // Each observation joins a row with probability 0.5, so the row sizes vary
                        // randomly while their total is always n.
                        bool row1 = uniform.Sample() < 0.5;
                        if (row1)
                        {
                            if (uniform.Sample() < p1val) a++; else b2++;
                        }
                        else
                        {
                            if (uniform.Sample() < p2val) c++; else dd++;
                        }
                    }
                    int total = a + b2 + c + dd;
                    // total always equals n, so this returns 1 whenever n < 4.
                    if (total < 4) return 1.0;
                    // The expected count is row total × column total / N. For example, rows of 10
                    // and columns of 12 with N = 20 give e11 = 6.
                    double e11 = (double)(a + b2) * (a + c) / total;
                    double e12 = (double)(a + b2) * (b2 + dd) / total;
                    double e21 = (double)(c + dd) * (a + c) / total;
                    double e22 = (double)(c + dd) * (b2 + dd) / total;
                    // If any expected count is below 0.5, the replicate counts as non-significant.
                    if (e11 < 0.5 || e12 < 0.5 || e21 < 0.5 || e22 < 0.5) return 1.0;
                    double chi2 = Math.Pow(a - e11, 2) / e11 + Math.Pow(b2 - e12, 2) / e12
                                + Math.Pow(c - e21, 2) / e21 + Math.Pow(dd - e22, 2) / e22;
                    // Pearson's statistic with 1 degree of freedom and no continuity correction.
                    return 1.0 - ChiSquared.CDF(1, chi2);
                }

            // Any other test type returns p = 1, so it never rejects.
            default:
                return 1.0;
        }
    }

    /// <summary>
    /// Computes Welch's t-test. tStat and df are also returned for use in the CI width.
    /// </summary>
    private static double TwoSampleTTestPValue(double[] g1, double[] g2, out double tStat, out double df)
    {
        int n1 = g1.Length, n2 = g2.Length;
        double m1 = g1.Average(), m2 = g2.Average();
        double v1 = Var(g1), v2 = Var(g2);
        double se = Math.Sqrt(v1 / n1 + v2 / n2);

        // When both groups are near-constant, the function reports t = 0, the pooled df and p = 1
        // instead of dividing by zero.
        if (se < 1e-15)
        {
            tStat = 0;
            df = n1 + n2 - 2;
            return 1.0;
        }

        // The sign follows g1 − g2, so a positive d tends to give a negative t. The two-sided
        // p-value is unaffected.
        tStat = (m1 - m2) / se;

        // Welch–Satterthwaite df
        double num2 = (v1 / n1 + v2 / n2) * (v1 / n1 + v2 / n2);
        // Left-to-right evaluation gives v1·v1/(n1·n1), that is (v1/n1)².
        double den2 = (v1 / n1 * v1 / n1) / (n1 - 1) + (v2 / n2 * v2 / n2) / (n2 - 1);
        // Welch–Satterthwaite degrees of freedom. With v1 = v2 = 1 and n1 = n2 = 20: num2 = 0.01,
        // den2 = 2 · 0.0025/19 ≈ 0.000263, so df = 38, the pooled value.
        df = den2 > 0 ? num2 / den2 : n1 + n2 - 2;

        return PValueHelpers.TwoSidedStudentT(tStat, df);
    }

    /// <summary>
    /// Counts every pair in which a exceeds b, with ties counted as half. This takes n1·n2
    /// comparisons.
    /// </summary>
    private static double MannWhitneyPValue(double[] a, double[] b)
    {
        int n1 = a.Length, n2 = b.Length;
        double U1 = 0;
        for (int i = 0; i < n1; i++)
            for (int j = 0; j < n2; j++)
                if (a[i] > b[j]) U1 += 1.0;
                else if (Math.Abs(a[i] - b[j]) < 1e-15) U1 += 0.5;

        double meanU = n1 * n2 / 2.0;
        // Uses the normal approximation to U with no term for ties. For n1 = n2 = 20, meanU = 200
        // and sdU = √(400 · 41/12) ≈ 36.97.
        double sdU = Math.Sqrt((double)n1 * n2 * (n1 + n2 + 1) / 12.0);
        // sdU is zero only when a group is empty, and then z = 0 gives the largest p-value.
        double z = sdU > 0 ? (U1 - meanU) / sdU : 0;
        return PValueHelpers.TwoSidedNormal(z);
    }

    private void SimulateTypeIError(MonteCarloParameter param, MonteCarloResult result, int baseSeed, CancellationToken cancellationToken = default)
    {
        // At most 5000 replicates. Unlike the main loop, neither the replicate count nor NPerGroup
        // gets a minimum here.
        int nSim = Math.Min(param.NSimulations, 5000);
        int nPerGroup = param.NPerGroup;
        double alpha = param.SimAlpha;
        int sig = 0;
        // The 100_000 offset keeps this stream's seeds away from the main power loop's, which uses
        // baseSeed + sim. The other sub-simulations use 200_000, 300_000 and so on for the same reason.
        int seed = baseSeed + 100_000;

        var parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };
        Parallel.For(0, nSim, parallelOptions, sim =>
            {
                var localRng = new Random(seed + sim);
                // The effect is fixed at zero, so every rejection is a false positive.
                double p = SimulateTest(param.TestType, nPerGroup, 0, param.NGroups, alpha, localRng,
                    out _, out _, out _);
                if (p < alpha) Interlocked.Increment(ref sig);
            });

        // The Wilson interval is computed the same way as for power.
        result.TypeIErrorRate = (double)sig / nSim;
        WilsonCI(result.TypeIErrorRate, nSim, out double cILo, out double cIHi);
        result.TypeIErrorCILower = cILo;
        result.TypeIErrorCIUpper = cIHi;
    }

    private List<SimPowerCurvePoint> GeneratePowerCurveByN(MonteCarloParameter param, int baseSeed, CancellationToken cancellationToken = default)
    {
        // If parsing throws, which includes a null or empty string, the whole default list is
        // used. Values that parse but are zero or negative are dropped.
        int[] nSteps = ParseIntSteps(param.PowerCurveNSteps, [10, 20, 30, 50, 80, 100]);
        // Uses half of NSimulations, capped at 2000. For example, 1000 gives 500 replicates per
        // step.
        int nSimPerStep = Math.Min(param.NSimulations / 2, 2000);
        double alpha = param.SimAlpha;

        var curveArr = new SimPowerCurvePoint[nSteps.Length];

        var opts = new ParallelOptions { CancellationToken = cancellationToken };
        // Runs the steps in parallel and the replicates of each step in sequence. Each step owns
        // its counter, so no Interlocked is needed.
        Parallel.For(0, nSteps.Length, opts, si =>
        {
            int n = nSteps[si];
            int sig = 0;
            // Step si uses seeds from baseSeed + 200000 + si·10000 upward. The cap of 2000
            // replicates per step keeps these ranges from overlapping.
            int seed = baseSeed + 200_000 + si * 10_000;

            for (int sim = 0; sim < nSimPerStep; sim++)
            {
                var rng = new Random(seed + sim);
                double p = SimulateTest(param.TestType, n, param.EffectSize, param.NGroups, alpha, rng,
                    out _, out _, out _);
                if (p < alpha) sig++;
            }

            // Each point is written at its step's own index, so the curve keeps the order of the
            // input steps no matter which step finishes first.
            curveArr[si] = new SimPowerCurvePoint
            {
                X = n,
                Label = $"N={n}",
                Power = (double)sig / nSimPerStep,
            };
        });

        return curveArr.ToList();
    }

    private List<SimPowerCurvePoint> GeneratePowerCurveByES(MonteCarloParameter param, int baseSeed, CancellationToken cancellationToken = default)
    {
        // Parses and filters like the N curve, with the same fallback rule. Commas separate
        // values, so "0,5" yields "0" and "5". The 0 is then dropped and only 5 remains.
        double[] esSteps = ParseDoubleSteps(param.PowerCurveESSteps, [0.1, 0.2, 0.3, 0.5, 0.8, 1.0]);
        int nSimPerStep = Math.Min(param.NSimulations / 2, 2000);
        double alpha = param.SimAlpha;
        int n = param.NPerGroup;

        var curveArr = new SimPowerCurvePoint[esSteps.Length];

        var opts = new ParallelOptions { CancellationToken = cancellationToken };
        Parallel.For(0, esSteps.Length, opts, si =>
        {
            double es = esSteps[si];
            int sig = 0;
            // Uses the same scheme as the N curve, with its own 300000 offset.
            int seed = baseSeed + 300_000 + si * 10_000;

            for (int sim = 0; sim < nSimPerStep; sim++)
            {
                var rng = new Random(seed + sim);
                double p = SimulateTest(param.TestType, n, es, param.NGroups, alpha, rng,
                    out _, out _, out _);
                if (p < alpha) sig++;
            }

            // The F2 format turns 0.5 into "d=0.50".
            curveArr[si] = new SimPowerCurvePoint
            {
                X = es,
                Label = $"d={es:F2}",
                Power = (double)sig / nSimPerStep,
            };
        });

        return curveArr.ToList();
    }

    /// <summary>
    /// Simulates permutation test power: generates data, then permutes labels and recomputes.
    /// </summary>
    private double SimulatePermutationPower(MonteCarloParameter param, int baseSeed, CancellationToken cancellationToken = default)
    {
        // Capped at 1000 outer replicates and 500 permutations.
        int nSim = Math.Min(param.NSimulations / 2, 1000); // outer loop
        int nPerm = Math.Min(param.PermutationResamples, 500); // inner permutations
        int n = param.NPerGroup;
        double alpha = param.SimAlpha;
        int sig = 0;
        int seed = baseSeed + 400_000;

        var opts = new ParallelOptions { CancellationToken = cancellationToken };
        Parallel.For(0, nSim, opts, sim =>
            {
                var localRng = new Random(seed + sim);
                var normal = new Normal(0, 1, localRng);
                // Uses the same design as the two-sample t-test: g1 ~ N(0, 1) and g2 ~ N(d, 1).
                double[] g1 = Enumerable.Range(0, n).Select(_ => normal.Sample()).ToArray();
                double[] g2 = Enumerable.Range(0, n).Select(_ => normal.Sample() + param.EffectSize).ToArray();

                // Observed test statistic (mean difference)
                double observedDiff = Math.Abs(g1.Average() - g2.Average());

                // Permutation
                double[] combined = g1.Concat(g2).ToArray();
                // The absolute mean difference makes the test two-sided. combined is shuffled in
                // place each round, and each shuffle starts from the previous order, which is
                // still a uniform random permutation.
                int moreExtreme = 0;
                for (int p = 0; p < nPerm; p++)
                {
                    Shuffle(combined, localRng);
                    double permDiff = Math.Abs(
                        combined.Take(n).Average() - combined.Skip(n).Average());
                    if (permDiff >= observedDiff) moreExtreme++;
                }

                // Adds one to both counts. For example, 12 of 500 gives 13/501 ≈ 0.026. The
                // smallest possible p is 1/(nPerm + 1), so at α = 0.05 nothing can reach
                // significance unless nPerm ≥ 20.
                double pPerm = (double)(moreExtreme + 1) / (nPerm + 1);
                if (pPerm < alpha) Interlocked.Increment(ref sig);
            });

        return (double)sig / nSim;
    }

    /// <summary>
    /// Simulates bootstrap CI coverage: true value known, check if CI contains it.
    /// </summary>
    private void SimulateBootstrapCoverage(MonteCarloParameter param, MonteCarloResult result, int baseSeed, CancellationToken cancellationToken = default)
    {
        // Up to 1000 datasets, each with 500 resamples. EffectSize is not used.
        int nSim = Math.Min(param.NSimulations / 2, 1000);
        int nBoot = 500; // inner bootstrap resamples
        int n = param.NPerGroup;
        // The data are drawn from N(0, 1), so a correct 95% interval should contain 0 in about 95%
        // of replicates.
        double trueMean = 0.0; // standard normal has mean 0
        int covPercentile = 0, covBCa = 0;
        int seed = baseSeed + 500_000;

        var opts = new ParallelOptions { CancellationToken = cancellationToken };
        Parallel.For(0, nSim, opts, sim =>
            {
                var localRng = new Random(seed + sim);
                var normal = new Normal(0, 1, localRng);
                double[] data = Enumerable.Range(0, n).Select(_ => normal.Sample()).ToArray();

                // Bootstrap percentile CI
                double[] bootMeans = new double[nBoot];
                for (int b = 0; b < nBoot; b++)
                {
                    // Resamples n values with replacement, drawing indexes from the same
                    // per-replicate generator.
                    double[] resample = Enumerable.Range(0, n).Select(_ => data[localRng.Next(n)]).ToArray();
                    bootMeans[b] = resample.Average();
                }
                Array.Sort(bootMeans);
                // With 500 resamples, the indices are floor(12.5) = 12 and floor(487.5) = 487.
                double pLo = bootMeans[(int)(0.025 * nBoot)];
                double pHi = bootMeans[(int)(0.975 * nBoot)];
                if (trueMean >= pLo && trueMean <= pHi) Interlocked.Increment(ref covPercentile);

                // BCa (simplified: bias correction only)
                double obsMean = data.Average();
                // z0 measures the bias: the share of bootstrap means below the observed mean,
                // mapped through the normal quantile. The clamp keeps InvCDF finite when all or
                // none are below.
                int nBelow = bootMeans.Count(m => m < obsMean);
                double z0 = Normal.InvCDF(0, 1, Math.Clamp((double)nBelow / nBoot, 0.001, 0.999));
                // Acceleration is taken as zero, so the adjusted levels are Φ(2z0 ± 1.96). When z0
                // = 0 this gives 0.025 and 0.975, the same as the percentile interval.
                double pBCaLo = Normal.CDF(0, 1, 2 * z0 + Normal.InvCDF(0, 1, 0.025));
                double pBCaHi = Normal.CDF(0, 1, 2 * z0 + Normal.InvCDF(0, 1, 0.975));
                // The clamp keeps the scaled levels inside the array. A level of 1.0 would
                // otherwise index nBoot.
                int iLo = Math.Clamp((int)(pBCaLo * nBoot), 0, nBoot - 1);
                int iHi = Math.Clamp((int)(pBCaHi * nBoot), 0, nBoot - 1);
                if (trueMean >= bootMeans[iLo] && trueMean <= bootMeans[iHi]) Interlocked.Increment(ref covBCa);
            });

        result.BootstrapCoverage_Percentile = (double)covPercentile / nSim;
        result.BootstrapCoverage_BCa = (double)covBCa / nSim;
    }

    private List<RobustnessEntry> RunRobustnessCheck(MonteCarloParameter param, int baseSeed, CancellationToken cancellationToken = default)
    {
        // Test power under heavy-tailed distributions
        SimDistribution[] dists = { SimDistribution.Normal, SimDistribution.Lognormal,
            SimDistribution.Exponential, SimDistribution.ChiSquared, SimDistribution.Uniform };

        // Uses a third of NSimulations, capped at 2000, for each distribution.
        int nSim = Math.Min(param.NSimulations / 3, 2000);
        int n = param.NPerGroup;
        double alpha = param.SimAlpha;

        var resultsArr = new RobustnessEntry[dists.Length];

        var opts = new ParallelOptions { CancellationToken = cancellationToken };
        Parallel.For(0, dists.Length, opts, di =>
        {
            SimDistribution dist = dists[di];
            int sig = 0, typeI = 0;
            // The seed range for each distribution starts at baseSeed + 600000 + di·10000, so the
            // ranges cannot overlap within the 2000 cap.
            int seed = baseSeed + 600_000 + di * 10_000;

            for (int sim = 0; sim < nSim; sim++)
            {
                var rng = new Random(seed + sim);
                // Every distribution gets parameters (0, 1), except the exponential, whose p1 is
                // its rate: rate 1 gives unit scale, where 0 would be raised to 0.001 and give a
                // scale of 1000 that swamps the effect. ChiSquared raises p1 = 0 to 1.
                double p1 = dist == SimDistribution.Exponential ? 1 : 0;
                // With these parameters, Uniform is U(0, 1), Lognormal has log-parameters (0, 1)
                // and ChiSquared has 1 degree of freedom. After drawing, g2 is shifted by
                // EffectSize, so only its location changes and the shape stays the same.
                double[] g1 = GenerateFromDistribution(dist, n, p1, 1, rng);
                double[] g2 = GenerateFromDistribution(dist, n, p1, 1, rng);
                // With effect
                for (int i = 0; i < n; i++) g2[i] += param.EffectSize;

                // Always the Welch t-test, whatever TestType is set to.
                double p = TwoSampleTTestPValue(g1, g2, out _, out _);
                if (p < alpha) sig++;

                // Type I: both from same distribution
                double[] g3 = GenerateFromDistribution(dist, n, p1, 1, rng);
                p = TwoSampleTTestPValue(g1, g3, out _, out _);
                if (p < alpha) typeI++;
            }

            // Stores the enum name. GenerateInterpretation picks out the normal row by comparing
            // against this string.
            resultsArr[di] = new RobustnessEntry
            {
                Distribution = dist.ToString(),
                SimulatedPower = (double)sig / nSim,
                TypeIError = (double)typeI / nSim,
            };
        });

        return resultsArr.ToList();
    }

    // ─── Statistical Helpers ─────────────────────────────────

    private static void ComputePValueHistogram(double[] pValues, MonteCarloResult result)
    {
        // Uses twenty bins of width 0.05, with edges at 0, 0.05, …, 1.
        int nBins = 20;
        result.PValueHistogramCounts = new int[nBins];
        result.PValueHistogramEdges = new double[nBins + 1];
        for (int i = 0; i <= nBins; i++) result.PValueHistogramEdges[i] = i / (double)nBins;

        foreach (double p in pValues)
        {
            // p = 1.0 would map to bin 20, so it is clamped to 19. A p of 0.049 falls into bin 0,
            // and the bound check drops negative values.
            int bin = Math.Min((int)(p * nBins), nBins - 1);
            if (bin >= 0 && bin < nBins) result.PValueHistogramCounts[bin]++;
        }
    }

    private static List<ConvergencePoint> ComputeConvergence(double[] pValues, double alpha)
    {
        var points = new List<ConvergencePoint>();
        int cumSig = 0;
        // Aims for about 50 points. For 1000 values the step is 20, giving points at 20, 40, …,
        // 1000. For 1010 values there is one more point at 1010, because the last index is always
        // included.
        int step = Math.Max(1, pValues.Length / 50); // ~50 points
        for (int i = 0; i < pValues.Length; i++)
        {
            if (pValues[i] < alpha) cumSig++;
            if ((i + 1) % step == 0 || i == pValues.Length - 1)
            {
                // Each point is the share of rejections among the first i + 1 replicates.
                points.Add(new ConvergencePoint { Iteration = i + 1, CumulativePower = (double)cumSig / (i + 1) });
            }
        }
        return points;
    }

    private double ComputeAnalyticalPower(MonteCarloParameter param)
    {
        double d = param.EffectSize;
        int n = param.NPerGroup;
        // Half of alpha goes to each tail, so the critical value comes from the 1 − α/2 quantile.
        double alpha = param.SimAlpha / 2; // two-sided

        try
        {
            switch (param.TestType)
            {
                case SimTestType.TwoSampleT:
                    // Uses a normal approximation to the noncentral t. For d = 0.5 and n = 20: ncp
                    // ≈ 1.581, df = 38, tCrit ≈ 2.024, and power ≈ 1 − Φ(0.443) + Φ(−3.605) ≈
                    // 0.33.
                    double noncentrality = d * Math.Sqrt(n / 2.0);
                    int df = 2 * n - 2;
                    var tDist = new StudentT(0, 1, df);
                    double tCrit = tDist.InverseCumulativeDistribution(1 - alpha);
                    // Power = P(T > tCrit | ncp) + P(T < -tCrit | ncp)
                    // Approximate with normal
                    var normal = new Normal();
                    return 1.0 - normal.CumulativeDistribution(tCrit - noncentrality)
                               + normal.CumulativeDistribution(-tCrit - noncentrality);

                case SimTestType.PairedT:
                    // For the paired test, the noncentrality is d·√n with n − 1 degrees of
                    // freedom, matching the differences drawn in SimulateTest.
                    double ncpPaired = d * Math.Sqrt(n);
                    int dfP = n - 1;
                    var tDistP = new StudentT(0, 1, dfP);
                    double tCritP = tDistP.InverseCumulativeDistribution(1 - alpha);
                    var normP = new Normal();
                    return 1.0 - normP.CumulativeDistribution(tCritP - ncpPaired)
                               + normP.CumulativeDistribution(-tCritP - ncpPaired);

                case SimTestType.Correlation:
                    // Fisher z approach
                    double r = d; // assume effect size = true r
                    // Applies the Fisher z-transform to |r|. Because the two tails are symmetric,
                    // the sign of r does not affect the result. For r = 0.3 and n = 50: z ≈ 0.310,
                    // ncp ≈ 2.12, and power ≈ 1 − Φ(−0.16) ≈ 0.56.
                    double zr = 0.5 * Math.Log((1 + Math.Abs(r)) / Math.Max(1 - Math.Abs(r), 1e-15));
                    double ncpZ = zr * Math.Sqrt(Math.Max(n - 3, 1));
                    var normC = new Normal();
                    double zCrit = normC.InverseCumulativeDistribution(1 - alpha);
                    return 1.0 - normC.CumulativeDistribution(zCrit - ncpZ)
                               + normC.CumulativeDistribution(-zCrit - ncpZ);

                // ANOVA and chi-squared have no formula here. They return NaN, which turns off the
                // comparison text.
                default:
                    return double.NaN;
            }
        }
        catch (Exception ex)
        {
            // Any exception while building or evaluating the distributions, such as one caused by
            // too few degrees of freedom, gives NaN instead of ending the run.
            _logger.LogDebug(ex, "Analytical power computation failed");
            return double.NaN;
        }
    }

    private List<(string Check, string Status, string Detail)> GenerateAssumptionSummary(MonteCarloParameter param, MonteCarloResult result)
    {
        var list = new List<(string, string, string)>();

        // Check simulation count adequacy
        if (param.NSimulations >= 1000)
            list.Add(("Simulation Count", "PASS", $"B = {param.NSimulations} (≥ 1000)"));
        else
            list.Add(("Simulation Count", "WARN", $"B = {param.NSimulations} (< 1000, increase for precision)"));

        // Check seed reproducibility
        if (param.PowerSeed > 0)
            list.Add(("Reproducibility", "PASS", $"Seed = {param.PowerSeed} (reproducible)"));
        else
            list.Add(("Reproducibility", "WARN", "Random seed (not reproducible)"));

        // Check effect size reasonableness
        string esInterpretation = param.EffectSize < 0.3 ? "small" : param.EffectSize < 0.6 ? "medium" : "large";
        // The labels use the raw EffectSize: below 0.3 is small, below 0.6 is medium, otherwise
        // large. Negative values count as small. This row is always PASS.
        list.Add(("Effect Size", "PASS", $"d = {param.EffectSize:F2} ({esInterpretation})"));

        // Check N adequacy
        if (param.NPerGroup >= 10)
            list.Add(("Sample Size", "PASS", $"N = {param.NPerGroup} per group"));
        else
            list.Add(("Sample Size", "WARN", $"N = {param.NPerGroup} (< 10, very small)"));

        // Check Type I Error near nominal
        if (!double.IsNaN(result.TypeIErrorRate))
        {
            // The accepted band is [α/2, 2α], which for α = 0.05 is 2.5% to 10%.
            bool ok = result.TypeIErrorRate >= param.SimAlpha * 0.5 && result.TypeIErrorRate <= param.SimAlpha * 2.0;
            list.Add(ok
                ? ("Type I Error", "PASS", $"α̂ = {result.TypeIErrorRate:P1} (≈ {param.SimAlpha})")
                : ("Type I Error", "FAIL", $"α̂ = {result.TypeIErrorRate:P1} (deviates from {param.SimAlpha})"));
        }

        // Check convergence
        if (result.ConvergenceCurve != null && result.ConvergenceCurve.Count >= 2)
        {
            // Compares the final cumulative power with the middle point of the curve and passes
            // when they differ by less than 0.02.
            var last = result.ConvergenceCurve.Last();
            var mid = result.ConvergenceCurve[result.ConvergenceCurve.Count / 2];
            double delta = Math.Abs(last.CumulativePower - mid.CumulativePower);
            list.Add(delta < 0.02
                ? ("Convergence", "PASS", $"Stable (Δ = {delta:F3} between midpoint and final)")
                : ("Convergence", "WARN", $"May need more simulations (Δ = {delta:F3})"));
        }

        return list;
    }

    private string GenerateAPAText(MonteCarloParameter param, MonteCarloResult result)
    {
        // The enum name is used as the test name without change.
        string testName = param.TestType.ToString();

        // The P1 and N0 formats follow the current culture, so the sentence's separators can vary
        // between machines.
        string text = $"A Monte Carlo simulation (B = {result.NSimulations:N0}) for the {testName} " +
            $"with N = {param.NPerGroup} per group, effect size = {param.EffectSize:F2}, " +
            $"α = {param.SimAlpha}, yielded simulated power = {result.SimulatedPower:P1}, " +
            $"95% CI [{result.PowerCILower:P1}, {result.PowerCIUpper:P1}].";

        // The analytical sentence is added only for tests that have a formula.
        if (!double.IsNaN(result.AnalyticalPowerComputed))
            text += $" Analytical power = {result.AnalyticalPowerComputed:P1} (discrepancy = {result.PowerDiscrepancy:F3}).";

        return text;
    }

    /// <summary>
    /// The script follows the simulation's design but not its exact draws, because R's generator
    /// differs from System.Random and the C# run reseeds every replicate. Its interval comes from
    /// binom.test, the exact binomial interval, not from Wilson. The chi-squared code builds its
    /// table from 0:1 factor levels, so the table stays 2 × 2 even when a level does not occur.
    /// </summary>
    private string GenerateRCode(MonteCarloParameter param)
    {
        // Each test draws its data the way SimulateTest does, then computes the p-value.
        string analysisR = param.TestType switch
        {
            SimTestType.TwoSampleT => "g1 <- rnorm(n)\n  g2 <- rnorm(n, mean = d)\n  t.test(g1, g2)$p.value",
            SimTestType.PairedT => "diffs <- rnorm(n, mean = d)\n  t.test(diffs, mu = 0)$p.value",
            SimTestType.OneWayANOVA => $"k <- {Math.Max(2, param.NGroups)}\n  group <- factor(rep(1:k, each = n))\n" +
                "  y <- rnorm(k * n, mean = rep(d * (2 * (0:(k - 1)) / (k - 1) - 1), each = n))\n" +
                "  summary(aov(y ~ group))[[1]]$`Pr(>F)`[1]",
            SimTestType.Correlation => "x <- rnorm(n)\n  y <- d * x + sqrt(max(1 - d^2, 0)) * rnorm(n)\n  cor.test(x, y)$p.value",
            SimTestType.ChiSquared => "g <- rbinom(n, 1, 0.5)\n" +
                "  outcome <- rbinom(n, 1, ifelse(g == 1, 0.5, min(max(0.5 + d / 2, 0.05), 0.95)))\n" +
                "  chisq.test(table(factor(g, 0:1), factor(outcome, 0:1)), correct = FALSE)$p.value",
            _ => "# test p-value"
        };

        // The seed falls back to 42 here only so the script runs. The C# run itself used a
        // tick-count seed in that case. Numbers are written in invariant culture, with the full
        // effect size, so the script reads them as the simulation used them.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $$"""
            # Monte Carlo Power Simulation in R
            set.seed({{(param.PowerSeed > 0 ? param.PowerSeed : 42)}})
            n <- {{param.NPerGroup}}
            d <- {{param.EffectSize}}
            alpha <- {{param.SimAlpha}}
            B <- {{param.NSimulations}}

            p_values <- replicate(B, {
              {{analysisR}}
            })

            power <- mean(p_values < alpha)
            cat(sprintf("Simulated Power: %.1f%% [%.1f%%, %.1f%%]\n",
                power * 100,
                binom.test(sum(p_values < alpha), B)$conf.int[1] * 100,
                binom.test(sum(p_values < alpha), B)$conf.int[2] * 100))
            """);
    }

    /// <summary>
    /// The loop body is indented four spaces to fit under the for statement. pearsonr and the
    /// t-tests return pairs whose second element is the p-value, and chi2_contingency puts the
    /// p-value at index 1.
    /// </summary>
    private string GeneratePythonCode(MonteCarloParameter param)
    {
        // As in the R code, each test draws its data the way SimulateTest does. The two-sample
        // test is Welch's, as in TwoSampleTTestPValue.
        string analysisPy = param.TestType switch
        {
            SimTestType.TwoSampleT => "g1 = np.random.normal(0, 1, n)\n    g2 = np.random.normal(d, 1, n)\n" +
                "    _, p_values[i] = stats.ttest_ind(g1, g2, equal_var=False)",
            SimTestType.PairedT => "diffs = np.random.normal(d, 1, n)\n    _, p_values[i] = stats.ttest_1samp(diffs, 0)",
            SimTestType.OneWayANOVA => $"k = {Math.Max(2, param.NGroups)}\n" +
                "    groups = [np.random.normal(d * (2 * g / (k - 1) - 1), 1, n) for g in range(k)]\n" +
                "    _, p_values[i] = stats.f_oneway(*groups)",
            SimTestType.Correlation => "x = np.random.normal(0, 1, n)\n" +
                "    y = d * x + np.sqrt(max(1 - d**2, 0)) * np.random.normal(0, 1, n)\n" +
                "    _, p_values[i] = stats.pearsonr(x, y)",
            SimTestType.ChiSquared => "g = np.random.rand(n) < 0.5\n" +
                "    outcome = np.random.rand(n) < np.where(g, 0.5, min(max(0.5 + d / 2, 0.05), 0.95))\n" +
                "    table = [[np.sum(g & outcome), np.sum(g & ~outcome)], [np.sum(~g & outcome), np.sum(~g & ~outcome)]]\n" +
                "    p_values[i] = stats.chi2_contingency(table, correction=False)[1]",
            _ => "pass  # test p-value"
        };

        // Because of the $$ prefix, only doubled braces interpolate. The single braces in the
        // f-string at the end stay as literal Python. This script also falls back to seed 42,
        // prints no interval, and reproduces only the design, not the exact draws.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $$"""
            # Monte Carlo Power Simulation in Python
            import numpy as np
            from scipy import stats

            np.random.seed({{(param.PowerSeed > 0 ? param.PowerSeed : 42)}})
            n = {{param.NPerGroup}}
            d = {{param.EffectSize}}
            alpha = {{param.SimAlpha}}
            B = {{param.NSimulations}}

            p_values = np.zeros(B)
            for i in range(B):
                {{analysisPy}}

            power = np.mean(p_values < alpha)
            print(f"Simulated Power: {power*100:.1f}%")
            """);
    }

    private string GenerateInterpretation(MonteCarloParameter param, MonteCarloResult result)
    {
        var lines = new List<string>();

        // 80% power is the threshold between "adequately powered" and "underpowered".
        string powerAdequate = result.SimulatedPower >= 0.80 ? "adequately powered (≥ 80%)" : "underpowered (< 80%)";
        lines.Add($"With N = {param.NPerGroup} per group, d = {param.EffectSize:F2}, α = {param.SimAlpha}: " +
            $"simulated power = {result.SimulatedPower:P1} — {powerAdequate}.");

        lines.Add($"95% CI for power: [{result.PowerCILower:P1}, {result.PowerCIUpper:P1}].");

        if (!double.IsNaN(result.TypeIErrorRate))
        {
            // This band, |rate − α| < α/2, is narrower than the assumption summary's [α/2, 2α].
            // For α = 0.05 it accepts only rates strictly between 2.5% and 7.5%.
            if (Math.Abs(result.TypeIErrorRate - param.SimAlpha) < param.SimAlpha * 0.5)
                lines.Add($"Type I error rate = {result.TypeIErrorRate:P1} (≈ nominal α = {param.SimAlpha}). Test is well-calibrated.");
            else
                lines.Add($"⚠ Type I error rate = {result.TypeIErrorRate:P1} (deviates from nominal α = {param.SimAlpha}). Test may be liberal/conservative.");
        }

        if (!double.IsNaN(result.AnalyticalPowerComputed))
        {
            lines.Add($"Analytical power = {result.AnalyticalPowerComputed:P1}. Discrepancy = {result.PowerDiscrepancy:F3}.");
            // Uses the same 0.02 threshold as the convergence check.
            if (result.PowerDiscrepancy < 0.02)
                lines.Add("✓ Simulation closely matches analytical formula.");
            else
                lines.Add("⚠ Notable discrepancy — may indicate violation of analytical assumptions.");
        }

        // This field is filled only by the two-sample comparison. The parenthetical appears when
        // Mann-Whitney power falls below 95% of the simulated power.
        if (!double.IsNaN(result.Power_MannWhitney))
        {
            lines.Add($"Mann-Whitney U power = {result.Power_MannWhitney:P1}" +
                (result.Power_MannWhitney < result.SimulatedPower * 0.95
                    ? " (less powerful than parametric, as expected with normal data)." : "."));
        }

        if (result.RobustnessResults?.Count > 0)
        {
            // The normal row is excluded by its enum name. Only the non-normal rows decide
            // robustness.
            var groupResults = result.RobustnessResults.Where(r => r.Distribution != SimDistribution.Normal.ToString()).ToList();
            // Each rate must lie in [0.3α, 2α], which for α = 0.05 is 1.5% to 10%. All() returns
            // true for an empty list.
            bool allRobust = groupResults.All(r => r.TypeIError <= param.SimAlpha * 2.0 && r.TypeIError >= param.SimAlpha * 0.3);
            lines.Add(allRobust
                ? "✓ Test appears robust to non-normality (Type I error controlled across distributions)."
                : "⚠ Test shows sensitivity to non-normality — consider nonparametric alternatives.");
        }

        if (!double.IsNaN(result.BootstrapCoverage_Percentile))
        {
            lines.Add($"Bootstrap CI coverage: Percentile = {result.BootstrapCoverage_Percentile:P1}, " +
                $"BCa = {result.BootstrapCoverage_BCa:P1} (nominal 95%).");
        }

        // The lines are joined with a plain "\n" whatever the platform.
        return string.Join("\n", lines);
    }

    // ─── Utility Helpers ─────────────────────────────────────

    private static double Var(double[] arr)
    {
        // Sample variance with an n − 1 denominator. Fewer than two values give 0, which the
        // t-tests then treat as zero spread.
        if (arr.Length < 2) return 0;
        double m = arr.Average();
        return arr.Sum(x => (x - m) * (x - m)) / (arr.Length - 1);
    }

    /// <summary>
    /// Wilson score interval at 95%. For p = 0.8 and n = 1000: den ≈ 1.00384, center ≈ 0.7988 and
    /// half ≈ 0.0248, giving about [0.774, 0.824]. The result is clipped to [0, 1].
    /// </summary>
    private static void WilsonCI(double p, int n, out double lo, out double hi)
    {
        double z = 1.96;
        double den = 1 + z * z / n;
        double center = (p + z * z / (2 * n)) / den;
        double half = z * Math.Sqrt((p * (1 - p) + z * z / (4 * n)) / n) / den;
        lo = Math.Max(0, center - half);
        hi = Math.Min(1, center + half);
    }

    private static void Shuffle(double[] arr, Random rng)
    {
        for (int i = arr.Length - 1; i > 0; i--)
        {
            // Fisher–Yates: j is drawn from 0…i inclusive, which makes every permutation equally
            // likely.
            int j = rng.Next(i + 1);
            (arr[i], arr[j]) = (arr[j], arr[i]);
        }
    }

    /// <summary>
    /// Any token that fails to parse discards the whole list in favour of the fallback. For
    /// example, "10,-5,30" gives [10, 30], but "10,x" gives the fallback.
    /// </summary>
    private static int[] ParseIntSteps(string csv, int[] fallback)
    {
        try
        {
            return csv.Split(',').Select(s => int.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture))
                .Where(v => v > 0).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse integer steps from '{Csv}'", csv);
            return fallback;
        }
    }

    private static double[] ParseDoubleSteps(string csv, double[] fallback)
    {
        try
        {
            // Invariant culture requires a point as the decimal separator, whatever the machine's
            // locale.
            return csv.Split(',').Select(s => double.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture))
                .Where(v => v > 0).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse double steps from '{Csv}'", csv);
            return fallback;
        }
    }

    /// <summary>
    /// Population skewness: the third central moment divided by the 1.5th power of the variance,
    /// both with n denominators. Constant data return 0.
    /// </summary>
    private static double ComputeSkewness(double[] data)
    {
        int n = data.Length;
        if (n < 3) return 0;
        double m = data.Average();
        double m3 = data.Sum(x => Math.Pow(x - m, 3)) / n;
        double variance = data.Sum(x => (x - m) * (x - m)) / n;
        double s = Math.Pow(variance, 1.5);
        return s > 0 ? m3 / s : 0;
    }

    private static double ComputeKurtosis(double[] data)
    {
        int n = data.Length;
        if (n < 4) return 0;
        double m = data.Average();
        double m4 = data.Sum(x => Math.Pow(x - m, 4)) / n;
        double variance = data.Sum(x => (x - m) * (x - m)) / n;
        double s2 = variance * variance;
        // Subtracting 3 makes a normal sample score near 0. Heavier tails give positive values and
        // lighter tails negative ones.
        return s2 > 0 ? (m4 / s2) - 3.0 : 0; // Excess kurtosis
    }
}
