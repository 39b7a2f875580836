using System;
using System.Threading;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Bayesian;

/// <summary>
/// Random-walk Metropolis–Hastings sampler with a multivariate normal proposal. During burn-in the
/// proposal scale is tuned towards an acceptance rate of about 0.234, and halfway through burn-in the
/// proposal covariance is replaced by the scaled covariance of the draws so far (2.38²/d, Haario et
/// al.) when that matrix is positive definite. Only post-burn-in draws are returned.
/// </summary>
public static class MetropolisHastings
{
    public sealed class Options
    {
        /// <summary>Covariance of the proposal step; the identity when null.</summary>
        public double[,]? InitialCovariance { get; init; }
        public int BurnIn { get; init; } = 1000;
        public int Samples { get; init; } = 5000;
        public int? Seed { get; init; }
    }

    public sealed class Result
    {
        /// <summary>Post-burn-in draws, one parameter vector per draw.</summary>
        public double[][] Samples { get; init; } = Array.Empty<double[]>();
        /// <summary>Share of accepted proposals after burn-in.</summary>
        public double AcceptanceRate { get; init; }
    }

    public static Result Run(
        double[] initialTheta,
        Func<double[], double> logPosterior,
        Options options,
        CancellationToken cancellationToken = default)
    {
        int d = initialTheta.Length;
        var rng = options.Seed.HasValue ? new Random(options.Seed.Value) : new Random();
        var cov = options.InitialCovariance is { } c0
            ? Matrix<double>.Build.DenseOfArray(c0)
            : Matrix<double>.Build.DenseIdentity(d);
        var chol = Cholesky(cov) ?? Matrix<double>.Build.DenseIdentity(d);
        double logScale = 0.0;

        var current = (double[])initialTheta.Clone();
        double currentLp = logPosterior(current);
        var samples = new double[options.Samples][];
        var burnDraws = new List<double[]>();
        int accepted = 0, windowAccepted = 0, window = 0;
        int total = options.BurnIn + options.Samples;
        var z = new double[d];
        var proposal = new double[d];

        for (int it = 0; it < total; it++)
        {
            if ((it & 255) == 0) cancellationToken.ThrowIfCancellationRequested();

            for (int i = 0; i < d; i++) z[i] = Normal.Sample(rng, 0, 1);
            double scale = Math.Exp(logScale);
            for (int i = 0; i < d; i++)
            {
                double step = 0;
                for (int j = 0; j <= i; j++) step += chol[i, j] * z[j];
                proposal[i] = current[i] + scale * step;
            }

            double proposalLp = logPosterior(proposal);
            bool accept = !double.IsNaN(proposalLp)
                && (proposalLp >= currentLp || Math.Log(rng.NextDouble()) < proposalLp - currentLp);
            if (accept)
            {
                Array.Copy(proposal, current, d);
                currentLp = proposalLp;
            }

            if (it < options.BurnIn)
            {
                burnDraws.Add((double[])current.Clone());
                if (accept) windowAccepted++;
                // Every 50 burn-in steps, move the log scale towards the 0.234 target.
                if (++window == 50)
                {
                    logScale += (windowAccepted / 50.0 - 0.234) * 2.0;
                    window = windowAccepted = 0;
                }
                // Halfway: switch to the empirical covariance of the burn-in draws.
                if (it == options.BurnIn / 2 && burnDraws.Count > 2 * d)
                {
                    var empirical = EmpiricalCovariance(burnDraws, d) * (2.38 * 2.38 / d);
                    if (Cholesky(empirical) is { } l)
                    {
                        chol = l;
                        logScale = 0.0;
                    }
                }
            }
            else
            {
                if (accept) accepted++;
                samples[it - options.BurnIn] = (double[])current.Clone();
            }
        }

        return new Result
        {
            Samples = samples,
            AcceptanceRate = options.Samples > 0 ? (double)accepted / options.Samples : 0.0,
        };
    }

    private static Matrix<double>? Cholesky(Matrix<double> m)
    {
        try
        {
            var l = m.Cholesky().Factor;
            return l.Enumerate().All(double.IsFinite) ? l : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static Matrix<double> EmpiricalCovariance(List<double[]> draws, int d)
    {
        int n = draws.Count;
        var mean = new double[d];
        foreach (var x in draws)
            for (int i = 0; i < d; i++) mean[i] += x[i] / n;
        var cov = Matrix<double>.Build.Dense(d, d);
        foreach (var x in draws)
            for (int i = 0; i < d; i++)
                for (int j = 0; j < d; j++)
                    cov[i, j] += (x[i] - mean[i]) * (x[j] - mean[j]) / (n - 1);
        // A small ridge keeps a parameter that never moved from making the matrix singular.
        for (int i = 0; i < d; i++) cov[i, i] += 1e-10;
        return cov;
    }
}
