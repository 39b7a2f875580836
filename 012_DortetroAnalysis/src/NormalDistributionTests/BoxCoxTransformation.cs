using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using Dortetro.Preferences;

namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// Box-Cox power transformation for non-normal data.
/// Profile log-likelihood approach (Box &amp; Cox, 1964).
/// </summary>
public static class BoxCoxTransformation
{
    /// <summary>
    /// Result of a Box-Cox analysis.
    /// </summary>
    public class BoxCoxResult
    {
        /// <summary>
        /// Optimal lambda (to 4 decimal places).
        /// </summary>
        public double OptimalLambda { get; set; }

        /// <summary>
        /// Rounded human-readable lambda (for reporting convenience).
        /// </summary>
        public double RoundedLambda { get; set; }

        /// <summary>
        /// Human-readable description of the transformation.
        /// </summary>
        public string RecommendedTransformation { get; set; }

        /// <summary>
        /// Profile log-likelihood or selection criterion curve (λ, value).
        /// </summary>
        public List<(double Lambda, double LL)> Profile { get; set; }

        /// <summary>
        /// Criterion that was used to select λ.
        /// </summary>
        public BoxCoxCriterion Criterion { get; set; }
    }

    /// <summary>
    /// Performs Box-Cox analysis using <see cref="BoxCoxCriterion.NormalityLogLikelihood"/>.
    /// </summary>
    /// <param name="data">Input data. Will be shifted to positive if needed.</param>
    /// <param name="lambdaMin">Lower bound of λ search</param>
    /// <param name="lambdaMax">Upper bound of λ search</param>
    /// <param name="steps">Grid resolution</param>
    /// <returns>Box-Cox result with optimal λ and diagnostics</returns>
    public static BoxCoxResult? Analyse(double[] data,
                                       double lambdaMin = -3.0, double lambdaMax = 3.0,
                                       int steps = 201)
    {
        return Analyse(data, BoxCoxCriterion.NormalityLogLikelihood, lambdaMin, lambdaMax, steps);
    }

    /// <summary>
    /// Performs Box-Cox analysis using the selected criterion.
    /// </summary>
    /// <param name="data">Input data. Will be shifted to positive if needed.</param>
    /// <param name="criterion">λ selection criterion</param>
    /// <param name="lambdaMin">Lower bound of λ search</param>
    /// <param name="lambdaMax">Upper bound of λ search</param>
    /// <param name="steps">Grid resolution</param>
    /// <returns>Box-Cox result with optimal λ and diagnostics</returns>
    public static BoxCoxResult? Analyse(double[] data, BoxCoxCriterion criterion,
                                       double lambdaMin = -3.0, double lambdaMax = 3.0,
                                       int steps = 201)
    {
        // Fewer than three points returns null, so callers must check the result.
        if (data == null || data.Length < 3) return null;

        // Box-Cox needs strictly positive values; all criteria run on the shifted data.
        double[] y = ShiftToPositive(data);
        int n = y.Length;

        // Σ ln y_i is needed for the likelihood and is constant across the grid.
        double sumLnY = 0.0;
        for (int i = 0; i < n; i++) sumLnY += Math.Log(y[i]);

        // If every grid value is −∞, no candidate wins and λ = 1 (no transformation) is reported.
        double bestLambda = 1.0;
        double bestValue = double.NegativeInfinity;
        var profile = new List<(double Lambda, double LL)>(steps);

        // Steps must be at least 2, or the grid spacing divides by zero. The default of 201 from
        // −3 to 3 gives spacing 0.03, which includes 0 and 1.
        double dl = (lambdaMax - lambdaMin) / (steps - 1);
        for (int k = 0; k < steps; k++)
        {
            double lam = lambdaMin + k * dl;
            double value = criterion switch
            {
                BoxCoxCriterion.NormalityLogLikelihood => ComputeProfileLogLikelihood(y, lam, n, sumLnY),
                BoxCoxCriterion.ShapiroWilkP => ComputeShapiroWilkScore(y, lam),
                BoxCoxCriterion.AndersonDarlingP => ComputeAndersonDarlingScore(y, lam),
                _ => double.NegativeInfinity
            };
            profile.Add((lam, value));
            // With strict greater-than, the smallest λ wins among equal values.
            if (value > bestValue)
            {
                bestValue = value;
                bestLambda = lam;
            }
        }

        double roundedLambda = SnapLambda(bestLambda);

        return new BoxCoxResult
        {
            OptimalLambda = Math.Round(bestLambda, 4),
            RoundedLambda = roundedLambda,
            RecommendedTransformation = DescribeTransformation(roundedLambda),
            Profile = profile,
            Criterion = criterion
        };
    }

    /// <summary>
    /// Evaluates a candidate Box-Cox transformation using the Shapiro-Wilk
    /// p-value. A higher p-value indicates the transformed data are
    /// more consistent with a normal distribution.
    /// </summary>
    private static double ComputeShapiroWilkScore(double[] y, double lambda)
    {
        int n = y.Length;
        double[] z = new double[n];
        // λ near 0 uses ln y, the limit of (y^λ − 1)/λ, to avoid dividing by almost nothing.
        if (Math.Abs(lambda) < 1e-10)
        {
            for (int i = 0; i < n; i++) z[i] = Math.Log(y[i]);
        }
        else
        {
            for (int i = 0; i < n; i++)
            {
                double powered = Math.Pow(y[i], lambda);
                // Overflow for large |λ| removes this λ from consideration instead of passing
                // infinities on.
                if (double.IsInfinity(powered) || double.IsNaN(powered))
                    return double.NegativeInfinity;
                z[i] = (powered - 1.0) / lambda;
            }
        }

        try
        {
            var sw = ShapiroWilkComputation.Compute(z);
            return sw.PValue;
        }
        catch
        {
            return double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Evaluates a candidate Box-Cox transformation using the approximate
    /// p-value of the Anderson-Darling A² statistic. A higher p-value is better.
    /// </summary>
    private static double ComputeAndersonDarlingScore(double[] y, double lambda)
    {
        int n = y.Length;
        double[] z = new double[n];
        if (Math.Abs(lambda) < 1e-10)
        {
            for (int i = 0; i < n; i++) z[i] = Math.Log(y[i]);
        }
        else
        {
            for (int i = 0; i < n; i++)
            {
                double powered = Math.Pow(y[i], lambda);
                if (double.IsInfinity(powered) || double.IsNaN(powered))
                    return double.NegativeInfinity;
                z[i] = (powered - 1.0) / lambda;
            }
        }

        try
        {
            // Compute mean and SD of z
            double mean = 0.0;
            for (int i = 0; i < n; i++) mean += z[i];
            mean /= n;
            double variance = 0.0;
            for (int i = 0; i < n; i++)
            {
                double diff = z[i] - mean;
                variance += diff * diff;
            }
            // Uses the population variance (divides by n) for the fitted normal.
            variance /= n;
            if (variance <= 0.0) return double.NegativeInfinity;
            double sd = Math.Sqrt(variance);

            // Sort for A² computation
            Array.Sort(z);
            var norm = new Normal(mean, sd);
            double s = 0.0;
            for (int i = 0; i < n; i++)
            {
                double fi = norm.CumulativeDistribution(z[i]);
                double fj = norm.CumulativeDistribution(z[n - 1 - i]);
                // A CDF of exactly 0 or 1 would make the log infinite, so such a λ is rejected.
                if (fi <= 0.0 || fi >= 1.0 || fj <= 0.0 || fj >= 1.0)
                    return double.NegativeInfinity;
                s += (2.0 * (i + 1) - 1.0) * (Math.Log(fi) + Math.Log(1.0 - fj));
            }
            // A² = −n − (1/n) Σ (2i−1)[ln F(z_i) + ln(1 − F(z_{n+1−i}))] with 1-based i.
            double a2 = -n - s / n;
            return AndersonDarlingPValue.Compute(a2, n);
        }
        catch
        {
            return double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Shifts the data to positive values: y_i ← x_i + shift
    /// </summary>
    private static double[] ShiftToPositive(double[] data)
    {
        double min = data.Min();
        // Returns a copy even when no shift is needed, so the input array is never shared.
        if (min > 0) return (double[])data.Clone();

        // The smallest value becomes exactly 1. Example: min −3 gives shift 4.
        double shift = Math.Abs(min) + 1.0;
        return data.Select(v => v + shift).ToArray();
    }

    /// <summary>
    /// Profile log-likelihood for a given λ.
    /// ln L(λ) = -(n/2) * ln(σ²_λ) + (λ - 1) * Σ ln(y_i)
    /// </summary>
    private static double ComputeProfileLogLikelihood(double[] y, double lambda, int n, double sumLnY)
    {
        double[] z = new double[n];
        if (Math.Abs(lambda) < 1e-10)
        {
            // λ = 0: Log transformation
            for (int i = 0; i < n; i++) z[i] = Math.Log(y[i]);
        }
        else
        {
            for (int i = 0; i < n; i++)
            {
                double powered = Math.Pow(y[i], lambda);
                if (double.IsInfinity(powered) || double.IsNaN(powered)) return double.NegativeInfinity;
                z[i] = (powered - 1.0) / lambda;
            }
        }

        // Mean of the transformed values
        double mean = 0.0;
        for (int i = 0; i < n; i++) mean += z[i];
        mean /= n;

        // The mean is checked before summing squares so that a bad mean ends the work early.
        if (double.IsNaN(mean) || double.IsInfinity(mean)) return double.NegativeInfinity;

        // Σ(z_i - z̄)²
        double sumSq = 0.0;
        for (int i = 0; i < n; i++)
        {
            double diff = z[i] - mean;
            sumSq += diff * diff;
        }

        // Constant transformed data has zero variance, so the log would be undefined; such a λ is
        // rejected.
        if (sumSq <= 0 || double.IsNaN(sumSq) || double.IsInfinity(sumSq)) return double.NegativeInfinity;

        // Profile log-likelihood (without additive constants)
        return -0.5 * n * Math.Log(sumSq / n) + (lambda - 1.0) * sumLnY;
    }

    /// <summary>
    /// Snaps λ to the closest "nice" value (0, ±0.5, ±1, ±2) if within 0.25,
    /// otherwise rounds it to two decimals.
    /// </summary>
    private static double SnapLambda(double lambda)
    {
        double[] nice = { -2.0, -1.0, -0.5, 0.0, 0.5, 1.0, 2.0 };
        double bestDist = double.MaxValue;
        double best = nice[0];
        foreach (var n in nice)
        {
            // Example: 0.62 is 0.12 from 0.5, so it snaps to 0.5; 1.3 is 0.3 from both 1 and 2, so
            // it stays 1.3.
            double d = Math.Abs(lambda - n);
            if (d < bestDist)
            {
                bestDist = d;
                best = n;
            }
        }
        // Rounded values match the switch cases in DescribeTransformation only after snapping.
        return bestDist <= 0.25 ? best : Math.Round(lambda, 2);
    }

    /// <summary>
    /// Human-readable description of the transformation for a given λ.
    /// </summary>
    internal static string DescribeTransformation(double lambda) => lambda switch
    {
        1.0 => Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.NoTransformationNeeded"),
        0.0 => Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.LogTransformation"),
        0.5 => Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.SquareRoot"),
        -0.5 => Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.ReciprocalSquareRoot"),
        -1.0 => Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.Reciprocal"),
        2.0 => Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.Square"),
        -2.0 => Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.ReciprocalSquare"),
        _ => string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Loc.T("Analysis.NormalDistributionTests.BoxCoxTransformation.PowerTransformation"),
            lambda.ToString("F2", System.Globalization.CultureInfo.InvariantCulture))
    };
}
