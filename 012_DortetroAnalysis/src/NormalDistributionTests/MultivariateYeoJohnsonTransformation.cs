using System;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// Multivariate Yeo-Johnson transformation for vector-valued data
/// <b>Y</b> = (y_1, …, y_p) that may contain both positive and
/// negative components.
///
/// Each component j has its own Yeo-Johnson λ_j. The transformed
/// vector is
///
///   ω_jk = ((y_jk + 1)^λ_j − 1) / λ_j           if y_jk ≥ 0, λ_j ≠ 0
///          ln(y_jk + 1)                            if y_jk ≥ 0, λ_j = 0
///          −((1 − y_jk)^(2 − λ_j) − 1) / (2 − λ_j) if y_jk < 0, λ_j ≠ 2
///         −ln(1 − y_jk)                            if y_jk < 0, λ_j = 2
///
/// The optimal λ vector maximises the log-likelihood
///   R(λ_1, …, λ_p) = −(n/2)·ln|S(λ)| + Σ(λ_j − 1)·Σ_k sign(y_jk)·ln(|y_jk| + 1)
///
/// Optimisation uses a p-dimensional grid search over
/// [lambdaMin, lambdaMax]^p with a coordinate-descent fallback
/// for higher dimensions.
/// </summary>
public static class MultivariateYeoJohnsonTransformation
{
    public sealed class MultivariateResult
    {
        /// <summary>
        /// Same shape as the Box-Cox result; OptimalLambdas is in input column order.
        /// </summary>
        public double[] OptimalLambdas { get; set; } = [];
        public double LogLikelihood { get; set; }
        public int Evaluations { get; set; }
        public bool UsedCoordinateDescent { get; set; }
    }

    /// <summary>
    /// Finds the optimal Yeo-Johnson λ_j for each column of the
    /// input data (shape n × p) by maximising the generalised
    /// log-likelihood over a p-dimensional grid or coordinate
    /// descent.
    /// </summary>
    public static MultivariateResult Analyse(
        double[][] data,
        double lambdaMin = -2.0,
        double lambdaMax = 2.0,
        int stepsPerDim = 13,
        int maxCoordinatePasses = 5)
    {
        if (data == null || data.Length < 2)
            return null;

        int n = data.Length;
        int p = data[0].Length;

        // Requires n ≥ p + 1 rows so the p × p covariance can be full rank.
        if (p < 1 || n < p + 1)
            return null;

        // Validate: all values must be finite
        for (int i = 0; i < n; i++)
        {
            if (data[i].Length != p)
                return null;
            for (int j = 0; j < p; j++)
            {
                // Any sign, including zero, is accepted; only NaN and infinities are rejected.
                if (double.IsNaN(data[i][j]) || double.IsInfinity(data[i][j]))
                    return null;
            }
        }

        // Pre-compute Σ sign(y_jk) · ln(|y_jk| + 1) (Jacobian term)
        var jacSum = new double[p];
        for (int j = 0; j < p; j++)
        {
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                double y = data[i][j];
                // sign(y)·ln(|y| + 1) is the per-value Yeo-Johnson log-Jacobian and is independent
                // of λ; for y = −1 it gives −ln 2, and zero adds 0.
                sum += Math.Sign(y) * Math.Log(Math.Abs(y) + 1.0);
            }
            jacSum[j] = sum;
        }

        (double[] bestLambdas, double bestLL, int evals) result;
        bool usedCoordDescent = false;

        // Full grid for up to three columns (13^3 = 2 197 evaluations with defaults); beyond that
        // the grid grows as 13^p.
        if (p <= 3)
        {
            result = GridSearch(data, jacSum, lambdaMin, lambdaMax, stepsPerDim, p, n);
        }
        else
        {
            result = CoordinateDescent(data, jacSum, lambdaMin, lambdaMax,
                                       stepsPerDim, maxCoordinatePasses, p, n);
            usedCoordDescent = true;
        }

        if (double.IsNegativeInfinity(result.bestLL))
            return null;

        return new MultivariateResult
        {
            OptimalLambdas = result.bestLambdas,
            LogLikelihood = result.bestLL,
            Evaluations = result.evals,
            UsedCoordinateDescent = usedCoordDescent
        };
    }

    /// <summary>
    /// Applies the optimal λ vector to the original data,
    /// returning the transformed data matrix.
    /// </summary>
    public static double[][] Apply(double[][] data, double[] lambdas)
    {
        int n = data.Length;
        // The column count comes from lambdas; rows shorter than that throw.
        int p = lambdas.Length;
        var transformed = new double[n][];
        for (int i = 0; i < n; i++)
        {
            transformed[i] = new double[p];
            for (int j = 0; j < p; j++)
                transformed[i][j] = TransformOne(data[i][j], lambdas[j]);
        }
        return transformed;
    }

    private static double TransformOne(double y, double lambda)
    {
        // Zero goes through the non-negative branch, where every λ gives 0.
        if (y >= 0)
        {
            // Near-zero λ uses the log limit to avoid dividing by a tiny λ.
            if (Math.Abs(lambda) < 1e-10)
                return Math.Log(y + 1.0);
            return (Math.Pow(y + 1.0, lambda) - 1.0) / lambda;
        }
        else
        {
            double lamMinus2 = 2.0 - lambda;
            // On the negative branch the exponent is 2 − λ, so the log form applies when λ is
            // within 1e-10 of 2.
            if (Math.Abs(lamMinus2) < 1e-10)
                return -Math.Log(-y + 1.0);
            return -(Math.Pow(-y + 1.0, lamMinus2) - 1.0) / lamMinus2;
        }
    }

    // ---- Grid search (full factorial) ----

    private static (double[] bestLambdas, double bestLL, int evals) GridSearch(
        double[][] data, double[] jacSum, double lambdaMin, double lambdaMax,
        int stepsPerDim, int p, int n)
    {
        // stepsPerDim must be at least 2; defaults give a step of 4/12 on [−2, 2].
        double step = (lambdaMax - lambdaMin) / (stepsPerDim - 1);
        var current = new double[p];
        double bestLL = double.NegativeInfinity;
        var bestLambdas = new double[p];
        // The default of 1 is returned only if every grid point yields −∞.
        for (int j = 0; j < p; j++) bestLambdas[j] = 1.0;
        int evals = 0;

        void RecurseDim(int dim)
        {
            if (dim == p)
            {
                double ll = ProfileLogLikelihood(data, current, jacSum, n, p);
                evals++;
                if (ll > bestLL)
                {
                    bestLL = ll;
                    // Copy, because current keeps changing during the recursion.
                    Array.Copy(current, bestLambdas, p);
                }
                return;
            }
            for (int s = 0; s < stepsPerDim; s++)
            {
                current[dim] = lambdaMin + s * step;
                RecurseDim(dim + 1);
            }
        }
        RecurseDim(0);

        return (bestLambdas, bestLL, evals);
    }

    // ---- Coordinate descent (for 4+ dimensions) ----

    private static (double[] bestLambdas, double bestLL, int evals) CoordinateDescent(
        double[][] data, double[] jacSum, double lambdaMin, double lambdaMax,
        int stepsPerDim, int maxPasses, int p, int n)
    {
        double step = (lambdaMax - lambdaMin) / (stepsPerDim - 1);
        var current = new double[p];
        // Descent starts from λ = 1, where the transform is the identity on every value.
        for (int j = 0; j < p; j++) current[j] = 1.0;

        double bestLL = ProfileLogLikelihood(data, current, jacSum, n, p);
        int evals = 1;

        for (int pass = 0; pass < maxPasses; pass++)
        {
            bool improved = false;
            for (int dim = 0; dim < p; dim++)
            {
                double bestDimLam = current[dim];
                // Seeding with the running best keeps λ unchanged unless a grid value strictly
                // beats it.
                double bestDimLL = bestLL;

                for (int s = 0; s < stepsPerDim; s++)
                {
                    double lam = lambdaMin + s * step;
                    current[dim] = lam;
                    double ll = ProfileLogLikelihood(data, current, jacSum, n, p);
                    evals++;
                    if (ll > bestDimLL)
                    {
                        bestDimLL = ll;
                        bestDimLam = lam;
                    }
                }

                // Any column movement or gain above 1e-9 sets improved; a pass without it stops
                // the loop before maxPasses.
                if (Math.Abs(bestDimLam - current[dim]) > 1e-9 || bestDimLL > bestLL + 1e-9)
                    improved = true;

                current[dim] = bestDimLam;
                bestLL = bestDimLL;
            }

            if (!improved)
                break;
        }

        return (current, bestLL, evals);
    }

    // ---- Core likelihood ----

    /// <summary>
    /// Profile log-likelihood for a given λ vector:
    ///   R = −(n/2)·ln|S| + Σ_j (λ_j − 1)·Σ_i sign(y_ji) · ln(|y_ji| + 1)
    ///
    /// |S| is the determinant of the sample covariance matrix of
    /// the Yeo-Johnson transformed data. Returns −∞ if the
    /// determinant is not positive and finite.
    /// </summary>
    private static double ProfileLogLikelihood(
        double[][] data, double[] lambdas, double[] jacSum, int n, int p)
    {
        // Transform and accumulate column means
        var transformed = new double[n][];
        var colMeans = new double[p];

        for (int i = 0; i < n; i++)
        {
            transformed[i] = new double[p];
            for (int j = 0; j < p; j++)
            {
                double val = TransformOne(data[i][j], lambdas[j]);
                // Overflowing powers for extreme λ make the vector ineligible rather than
                // throwing.
                if (double.IsNaN(val) || double.IsInfinity(val))
                    return double.NegativeInfinity;

                transformed[i][j] = val;
                colMeans[j] += val;
            }
        }
        for (int j = 0; j < p; j++)
            colMeans[j] /= n;

        // Sample covariance matrix S = Σ (ψ_i − ψ̄)(ψ_i − ψ̄)^T / n
        var covArr = new double[p, p];
        for (int i = 0; i < n; i++)
        {
            for (int k = 0; k < p; k++)
            {
                for (int l = k; l < p; l++)
                {
                    double prod = (transformed[i][k] - colMeans[k]) * (transformed[i][l] - colMeans[l]);
                    covArr[k, l] += prod;
                    if (k != l)
                        covArr[l, k] += prod;
                }
            }
        }

        // The n divisor, not n − 1, matches the likelihood's ML covariance.
        double divisor = 1.0 / n;
        for (int k = 0; k < p; k++)
            for (int l = 0; l < p; l++)
                covArr[k, l] *= divisor;

        // Determinant via MathNet
        double det;
        try
        {
            var covMatrix = Matrix<double>.Build.DenseOfArray(covArr);
            det = covMatrix.Determinant();
        }
        catch
        {
            return double.NegativeInfinity;
        }

        // Constant or perfectly correlated transformed columns give a non-positive determinant and
        // are rejected.
        if (det <= 0 || double.IsNaN(det) || double.IsInfinity(det))
            return double.NegativeInfinity;

        // Log-likelihood = −(n/2)·ln|S| + Σ_j (λ_j − 1)·Σ_i sign(y_ji) · ln(|y_ji| + 1)
        double ll = -0.5 * n * Math.Log(det);
        for (int j = 0; j < p; j++)
            ll += (lambdas[j] - 1.0) * jacSum[j];

        return ll;
    }
}
