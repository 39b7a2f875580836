/*
 * Builds a grid posterior for the Box-Cox λ of strictly positive data under a flat prior. For each
 * grid λ it transforms the data and evaluates the profile log-likelihood, then scales these values
 * relative to the maximum and normalises them by the trapezoid rule. From the normalised grid it
 * reads the mode, mean, variance and interpolated densities at λ = 0, 1 and 0.5. The trapezoid
 * sums and the interpolation both assume the grid is sorted in ascending order.
 */
using System;
using static System.Math;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
///     Bayesianische posterior-Inferenz für den Box-Cox-Transformations-Parameter.
///     Default-Prior: flacher Prior (= Log-Likelihood), grid-basierte Integration.
/// </summary>
public static class BoxCoxMarginalLikelihood
{
    /// <summary>
    /// One grid node holding λ, its log-likelihood and its normalised posterior density.
    /// </summary>
    public sealed record GridPoint(double Lambda, double LogLikelihood, double PosteriorDensity);

    public sealed record Result(
        GridPoint[] Grid,
        double MapLambda,
        double MeanLambda,
        double Variance,
        double PosteriorAtZero,
        double PosteriorAtOne,
        double PosteriorAtHalf);

    public static Result Analyse(double[] data, double[]? lambdaGrid = null)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        int n = data.Length;
        if (n < 5) throw new ArgumentException("Mindestens 5 Datenpunkte nötig", nameof(data));
        for (int i = 0; i < n; ++i)
            if (data[i] <= 0) throw new ArgumentException("Box-Cox erfordert y > 0");
        // When the caller gives no grid, DefaultGrid supplies 121 points from −3 to 3 in steps of
        // 0.05.
        var lambdas = lambdaGrid ?? DefaultGrid();
        if (lambdas.Length < 5) throw new ArgumentException("Grid mit weniger als 5 Punkten ungeeignet");
        double sumLogY = 0;
        // Σ ln y feeds the Jacobian term (λ − 1)·Σ ln y of the transformation.
        for (int i = 0; i < n; ++i) sumLogY += Log(data[i]);
        var logLiks = new double[lambdas.Length];
        for (int j = 0; j < lambdas.Length; ++j)
        {
            double lam = lambdas[j];
            double[] z = TransformBoxCox(data, lam);
            double mean = System.Linq.Enumerable.Average(z);
            double ss = 0;
            for (int i = 0; i < n; ++i) { double d = z[i] - mean; ss += d * d; }
            // Dividing by n gives the maximum-likelihood variance; zero spread gets log-likelihood
            // −∞ and so weight 0.
            ss /= n;
            double ll;
            if (ss <= 0) ll = double.NegativeInfinity;
            else ll = -0.5 * n * Log(ss) + (lam - 1.0) * sumLogY;
            logLiks[j] = ll;
        }

        // Subtracting the largest log-likelihood keeps the weights in (0, 1], with the best node
        // at exactly 1, so Exp cannot overflow.
        double maxLL = System.Linq.Enumerable.Max(logLiks);
        var weights = new double[lambdas.Length];
        for (int j = 0; j < lambdas.Length; ++j)
            weights[j] = Exp(logLiks[j] - maxLL);

        double Z = 0;
        for (int i = 0; i < lambdas.Length - 1; ++i)
        {
            double w = lambdas[i + 1] - lambdas[i];
            Z += 0.5 * w * (weights[i] + weights[i + 1]);
        }
        // If the area is not positive, Z falls back to 1 so that the divisions below stay finite.
        if (Z <= 0) Z = 1;

        var grid = new GridPoint[lambdas.Length];
        double mapLam = lambdas[0];
        double bestW = double.NegativeInfinity;
        for (int i = 0; i < lambdas.Length; ++i)
        {
            double p = weights[i] / Z;
            grid[i] = new GridPoint(lambdas[i], logLiks[i], p);
            // Because the comparison is strict, the first node wins a tie for the mode.
            if (weights[i] > bestW) { bestW = weights[i]; mapLam = lambdas[i]; }
        }

        double meanLam = TrapezIntegral(lambdas, j => lambdas[j] * weights[j] / Z);
        // The variance is E[λ²] − E[λ]², with both moments taken by the trapezoid rule over the
        // normalised density.
        double varLam = TrapezIntegral(lambdas, j => lambdas[j] * lambdas[j] * weights[j] / Z) - meanLam * meanLam;
        double posterior0 = InterpolateDensity(grid, 0.0);
        double posterior1 = InterpolateDensity(grid, 1.0);
        double posteriorHalf = InterpolateDensity(grid, 0.5);

        return new Result(grid, mapLam, meanLam, varLam, posterior0, posterior1, posteriorHalf);
    }

    private static double[] DefaultGrid()
    {
        const int steps = 120;
        const double lo = -3.0, hi = 3.0;
        var grid = new double[steps + 1];
        for (int i = 0; i <= steps; ++i) grid[i] = lo + i * (hi - lo) / steps;
        return grid;
    }

    private static double[] TransformBoxCox(double[] data, double lambda)
    {
        int n = data.Length;
        var z = new double[n];
        // Near λ = 0 the code uses the log transform, which is the limit of (y^λ − 1)/λ.
        if (Abs(lambda) < 1e-9)
            for (int i = 0; i < n; ++i) z[i] = Log(data[i]);
        else
            for (int i = 0; i < n; ++i) z[i] = (Pow(data[i], lambda) - 1.0) / lambda;
        return z;
    }

    private static double TrapezIntegral(double[] xs, Func<int, double> integrand)
    {
        double sum = 0;
        for (int i = 0; i < xs.Length - 1; ++i)
        {
            double dx = xs[i + 1] - xs[i];
            sum += 0.5 * dx * (integrand(i) + integrand(i + 1));
        }
        return sum;
    }

    private static double InterpolateDensity(GridPoint[] grid, double atValue)
    {
        // Values outside the grid take the density of the nearest end node.
        if (atValue <= grid[0].Lambda) return grid[0].PosteriorDensity;
        if (atValue >= grid[grid.Length - 1].Lambda) return grid[grid.Length - 1].PosteriorDensity;
        for (int i = 0; i < grid.Length - 1; ++i)
        {
            if (grid[i].Lambda <= atValue && atValue <= grid[i + 1].Lambda)
            {
                double frac = (atValue - grid[i].Lambda) / (grid[i + 1].Lambda - grid[i].Lambda);
                // Equal neighbouring λ values would make frac divide by zero, so in that case the
                // left density is returned.
                if (grid[i + 1].Lambda <= grid[i].Lambda) return grid[i].PosteriorDensity;
                return (1.0 - frac) * grid[i].PosteriorDensity + frac * grid[i + 1].PosteriorDensity;
            }
        }
        // This is reached only if no adjacent pair brackets the value, as with an unsorted grid.
        return 0;
    }
}
