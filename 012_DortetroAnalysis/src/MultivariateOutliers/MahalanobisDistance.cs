/*
 * Flags multivariate outliers by measuring how far each row lies from a centre, using the squared
 * Mahalanobis distance built from the inverse covariance. Each distance is compared with the
 * chi-squared quantile at 1 - alpha with p degrees of freedom. Compute derives the classical
 * column means and sample covariance, then hands them to ComputeFromMeanAndCov.
 * ComputeFromMeanAndCov also accepts any externally supplied centre and scatter, such as a robust
 * estimate. Both return null instead of a report when there are too few rows or the covariance
 * cannot be inverted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.MultivariateOutliers
{
    /// <summary>
    /// Classical + robust Mahalanobis distance utilities.
    /// </summary>
    public static class MahalanobisDistance
    {
        /// <summary>
        /// Computes Mahalanobis squared distances from each row of
        /// <paramref name="data"/> to the column-means of the data, using
        /// the sample covariance.
        /// Returns null when the matrix is singular / under-determined.
        /// </summary>
        public static Report? Compute(double[][] data, double alpha = 0.025)
        {
            if (data is null || data.Length < 2)
                return null;

            int n = data.Length;
            // p is read from the first row only, and every later row is indexed up to p.
            int p = data[0].Length;
            // At least p + 1 rows are needed, because the sample covariance of n rows has rank at
            // most n - 1; for example, p = 3 requires n >= 4.
            if (p < 1 || n < p + 1)
                return null;

            // Column MEANS (1/n) — true Mahalanobis.
            var mean = new double[p];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++)
                    mean[j] += data[i][j];
            for (int j = 0; j < p; j++) mean[j] /= n;

            // Sample covariance (1/(n-1)).
            var cov = new double[p, p];
            // Only the upper triangle (k >= j) is accumulated, and each product is mirrored into
            // the lower triangle. The diagonal is added once because j == k skips the mirror.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++)
                    for (int k = j; k < p; k++)
                    {
                        double dj = data[i][j] - mean[j];
                        double dk = data[i][k] - mean[k];
                        cov[j, k] += dj * dk;
                        if (j != k) cov[k, j] += dj * dk;
                    }

            // This divides by n - 1 (the unbiased sample covariance). It cannot divide by zero,
            // since n >= 2 is guaranteed above.
            double inv = 1.0 / (n - 1);
            for (int j = 0; j < p; j++)
                for (int k = 0; k < p; k++) cov[j, k] *= inv;

            return ComputeFromMeanAndCov(data, mean, cov, alpha);
        }

        /// <summary>
        /// Computes squared Mahalanobis distances using the supplied mean and
        /// covariance (used by the robust MCD path).
        /// </summary>
        public static Report? ComputeFromMeanAndCov(
            double[][] data,
            double[] mean,
            double[,] cov,
            double alpha = 0.025)
        {
            int n = data.Length;
            // The dimension comes from the mean vector, so each row of data must have at least
            // mean.Length columns.
            int p = mean.Length;

            Matrix<double> sigmaInv;
            try
            {
                // Any exception from building or inverting the matrix becomes a null report
                // instead of propagating.
                sigmaInv = Matrix<double>.Build.DenseOfArray(cov).Inverse();
            }
            catch
            {
                return null;
            }

            var squaredDist = new double[n];
            for (int i = 0; i < n; i++)
            {
                var diff = new double[p];
                for (int j = 0; j < p; j++)
                    diff[j] = data[i][j] - mean[j];

                double dist2 = 0;
                for (int j = 0; j < p; j++)
                    for (int k = 0; k < p; k++)
                        dist2 += diff[j] * sigmaInv[j, k] * diff[k];

                // Small negative results from rounding are clamped to zero, so every stored
                // distance is non-negative.
                squaredDist[i] = Math.Max(0, dist2);
            }

            // For example, with p = 2 and alpha = 0.025 the 0.975 quantile of chi-squared(2) is -2
            // ln 0.025 ≈ 7.38.
            double threshold = MathNet.Numerics.Distributions.ChiSquared.InvCDF(p, 1 - alpha);

            var outliers = new List<int>();
            for (int i = 0; i < n; i++)
                if (squaredDist[i] > threshold) outliers.Add(i);

            return new Report(squaredDist, threshold, outliers);
        }

        public sealed record Report(
            IReadOnlyList<double> SquaredDistances,
            double ChiSquaredThreshold,
            IReadOnlyList<int> OutlierIndices);
    }
}
