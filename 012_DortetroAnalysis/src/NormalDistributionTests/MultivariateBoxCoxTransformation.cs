using System;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// Multivariate Box-Cox transformation for vector-valued data
/// <b>Y</b> = (y_1k, …, y_pk), where each component dimension
/// is independently power-transformed.
///
/// Each dimension j has its own Box-Cox λ_j. The transformed
/// vector is ω^(k) = (ω_1k, …, ω_pk), where
///   ω_jk = (y_jk^λ_j − 1) / λ_j   for λ_j ≠ 0
///          ln(y_jk)               for λ_j = 0
///
/// The optimal λ vector maximises the log-likelihood:
///   R(λ_1, …, λ_p) = −(n/2)·ln|S(λ)| + Σ(λ_j − 1)·Σ_k ln(y_jk)
///
/// where |S(λ)| is the determinant of the p×p covariance matrix
/// of the transformed data.
///
/// Optimisation uses a p-dimensional grid search over
/// [lambdaMin, lambdaMax]^p, with a coordinate-descent fallback
/// for higher dimensions.
///
/// For up to 3 dimensions the full grid search is practical
/// (13^2 = 169 points for p = 2, 13^3 = 2 197 for p = 3 with the
/// default step count). For higher p we use coordinate descent.
/// </summary>
public static class MultivariateBoxCoxTransformation
{
    /// <summary>
    /// Plain settable result; OptimalLambdas holds one λ per column in input column order.
    /// </summary>
    public sealed class MultivariateResult
    {
        /// <summary>Optimal λ_j for each dimension.</summary>
        public double[] OptimalLambdas { get; set; } = [];

        /// <summary>Maximised log-likelihood.</summary>
        public double LogLikelihood { get; set; }

        /// <summary>Number of likelihood evaluations.</summary>
        public int Evaluations { get; set; }

        /// <summary>Whether coordinate descent was used instead of the full grid search.</summary>
        public bool UsedCoordinateDescent { get; set; }
    }

    /// <summary>
    /// Finds the optimal λ_j for each column dimension of the
    /// input data <paramref name="data"/> (shape n × p) by
    /// maximising the generalised Box-Cox log-likelihood
    /// over a p-dimensional grid or coordinate descent.
    ///
    /// All values must be strictly positive.
    /// Returns null if there are fewer than two rows, n &lt; p+1,
    /// rows differ in length, or values are non-positive or not finite.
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
        // Column count comes from the first row; every other row is checked against it below.
        int p = data[0].Length;

        // At least p + 1 rows are required, since fewer cannot give a full-rank p × p covariance.
        if (p < 1 || n < p + 1)
            return null;

        // Validate: all values must be positive and finite
        for (int i = 0; i < n; i++)
        {
            if (data[i].Length != p)
                return null;
            for (int j = 0; j < p; j++)
            {
                // Zero and negative values are rejected because ln(y) and y^λ need y > 0.
                if (data[i][j] <= 0 || double.IsNaN(data[i][j]) || double.IsInfinity(data[i][j]))
                    return null;
            }
        }

        // Pre-compute Σ ln(y_jk) — loop-internal constant
        var sumLnY = new double[p];
        for (int j = 0; j < p; j++)
        {
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += Math.Log(data[i][j]);
            sumLnY[j] = sum;
        }

        (double[] bestLambdas, double bestLL, int evals) result;
        bool usedCoordDescent = false;

        // The grid costs stepsPerDim^p evaluations, e.g. 13^3 = 2 197; coordinate descent costs
        // about p · stepsPerDim per pass.
        if (p <= 3)
        {
            // Full grid search is practical for 1–3 dimensions
            result = GridSearch(data, sumLnY, lambdaMin, lambdaMax, stepsPerDim, p, n);
        }
        else
        {
            // Coordinate descent fallback for higher dimensions
            result = CoordinateDescent(data, sumLnY, lambdaMin, lambdaMax, stepsPerDim, maxCoordinatePasses, p, n);
            usedCoordDescent = true;
        }

        // −∞ means every evaluated λ vector gave a singular or non-finite covariance, so no result
        // is returned.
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
        // The column count is taken from lambdas, so every row must have at least lambdas.Length
        // values.
        int p = lambdas.Length;
        var transformed = new double[n][];
        for (int i = 0; i < n; i++)
        {
            transformed[i] = new double[p];
            for (int j = 0; j < p; j++)
            {
                double lam = lambdas[j];
                double y = data[i][j];
                // λ with magnitude below 1e-10 is treated as 0 and uses the log form, the limit of
                // (y^λ − 1)/λ.
                transformed[i][j] = Math.Abs(lam) < 1e-10
                    ? Math.Log(y)
                    : (Math.Pow(y, lam) - 1.0) / lam;
            }
        }
        return transformed;
    }

    // ---- Grid search (full factorial) ----

    private static (double[] bestLambdas, double bestLL, int evals) GridSearch(
        double[][] data, double[] sumLnY, double lambdaMin, double lambdaMax,
        int stepsPerDim, int p, int n)
    {
        // stepsPerDim must be at least 2, otherwise the step divides by zero. With defaults it is
        // 4/12 ≈ 0.333, giving −2, −1.667, …, 2.
        double step = (lambdaMax - lambdaMin) / (stepsPerDim - 1);
        var current = new double[p];
        double bestLL = double.NegativeInfinity;
        var bestLambdas = new double[p];
        // λ = 1 (no transform) is returned if no grid point has a finite likelihood.
        for (int j = 0; j < p; j++) bestLambdas[j] = 1.0;
        int evals = 0;

        // Recursive grid iteration
        void RecurseDim(int dim)
        {
            if (dim == p)
            {
                double ll = ProfileLogLikelihood(data, current, sumLnY, n, p);
                evals++;
                // Strict greater-than keeps the first grid point found among ties.
                if (ll > bestLL)
                {
                    bestLL = ll;
                    // current is overwritten as the recursion continues, so the best vector must
                    // be copied, not referenced.
                    Array.Copy(current, bestLambdas, p);
                }
                return;
            }
            for (int s = 0; s < stepsPerDim; s++)
            {
                // Grid values are built from lambdaMin plus a multiple of step rather than by
                // repeated addition, so rounding does not accumulate.
                current[dim] = lambdaMin + s * step;
                RecurseDim(dim + 1);
            }
        }
        RecurseDim(0);

        return (bestLambdas, bestLL, evals);
    }

    // ---- Coordinate descent (for 4+ dimensions) ----

    private static (double[] bestLambdas, double bestLL, int evals) CoordinateDescent(
        double[][] data, double[] sumLnY, double lambdaMin, double lambdaMax,
        int stepsPerDim, int maxPasses, int p, int n)
    {
        double step = (lambdaMax - lambdaMin) / (stepsPerDim - 1);
        var current = new double[p];
        // The search starts from λ = 1 in every column, i.e. the untransformed data.
        for (int j = 0; j < p; j++) current[j] = 1.0;

        double bestLL = ProfileLogLikelihood(data, current, sumLnY, n, p);
        int evals = 1;

        for (int pass = 0; pass < maxPasses; pass++)
        {
            bool improved = false;
            for (int dim = 0; dim < p; dim++)
            {
                double bestDimLam = current[dim];
                // Starting from the current best means a column's λ changes only for a strict
                // improvement, so bestLL never decreases.
                double bestDimLL = bestLL;

                for (int s = 0; s < stepsPerDim; s++)
                {
                    double lam = lambdaMin + s * step;
                    current[dim] = lam;
                    double ll = ProfileLogLikelihood(data, current, sumLnY, n, p);
                    evals++;
                    if (ll > bestDimLL)
                    {
                        bestDimLL = ll;
                        bestDimLam = lam;
                    }
                }

                // A pass counts as improving if any column moved or gained more than 1e-9; a pass
                // with no change ends the search early.
                if (Math.Abs(bestDimLam - current[dim]) > 1e-9 || bestDimLL > bestLL + 1e-9)
                    improved = true;

                current[dim] = bestDimLam;
                bestLL = bestDimLL;
            }

            if (!improved)
                break;
        }

        // current is returned directly; it is a fresh array owned by the result.
        return (current, bestLL, evals);
    }

    // ---- Core likelihood ----

    /// <summary>
    /// Computes the profile log-likelihood for a given λ vector:
    ///   R = −(n/2)·ln|S| + Σ_j (λ_j − 1)·Σ_i ln(y_ji)
    ///
    /// The Jacobian term (Σ_j (λ_j-1) Σ ln y_ji) uses pre-computed
    /// sumLnY. |S| is the determinant of the sample covariance
    /// matrix of the transformed data computed with MathNet.
    /// Returns −∞ if the determinant is not positive and finite.
    /// </summary>
    private static double ProfileLogLikelihood(
        double[][] data, double[] lambdas, double[] sumLnY, int n, int p)
    {
        // Transform and compute column means
        var transformed = new double[n][];
        var colMeans = new double[p];

        for (int i = 0; i < n; i++)
        {
            transformed[i] = new double[p];
            for (int j = 0; j < p; j++)
            {
                double lam = lambdas[j];
                double y = data[i][j];
                double val = Math.Abs(lam) < 1e-10
                    ? Math.Log(y)
                    : (Math.Pow(y, lam) - 1.0) / lam;

                // Large |λ| can overflow Pow, which gives infinity; such a λ vector is ranked −∞
                // and never selected.
                if (double.IsNaN(val) || double.IsInfinity(val))
                    return double.NegativeInfinity;

                transformed[i][j] = val;
                colMeans[j] += val;
            }
        }
        for (int j = 0; j < p; j++)
            colMeans[j] /= n;

        // Sample covariance matrix S = Σ (ω_i − ω̄)(ω_i − ω̄)^T / n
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

        // Dividing by n rather than n − 1 gives the maximum-likelihood covariance used by this
        // likelihood.
        double divisor = 1.0 / n;
        for (int k = 0; k < p; k++)
            for (int l = 0; l < p; l++)
                covArr[k, l] *= divisor;

        // Determinant via MathNet
        double det;
        // Any exception from the determinant is treated like a singular matrix and ranks the λ
        // vector −∞.
        try
        {
            var covMatrix = Matrix<double>.Build.DenseOfArray(covArr);
            det = covMatrix.Determinant();
        }
        catch
        {
            return double.NegativeInfinity;
        }

        // A zero or negative determinant, e.g. from constant or collinear columns, has no real
        // log.
        if (det <= 0 || double.IsNaN(det) || double.IsInfinity(det))
            return double.NegativeInfinity;

        // Log-likelihood = −(n/2)·ln|S| + Σ_j (λ_j − 1)·Σ_i ln(y_ji)
        double ll = -0.5 * n * Math.Log(det);
        for (int j = 0; j < p; j++)
            ll += (lambdas[j] - 1.0) * sumLnY[j];

        return ll;
    }
}
