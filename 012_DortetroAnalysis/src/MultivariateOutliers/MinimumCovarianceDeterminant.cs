/*
 * Estimates a robust centre and scatter by searching for the h-row subset whose covariance has the
 * smallest determinant. Each random start draws p + 1 rows and expands them to h rows with one
 * C-step. The start then runs a few more C-steps and is scored by the determinant of its subset.
 * The lowest-scoring starts are refined until their subset stops changing or 50 steps pass, and
 * the best one supplies the mean and covariance. The covariance is then scaled by a chi-squared
 * consistency factor. Without a caller-supplied Random, the seed is fixed at 0, so the same data
 * gives the same estimate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.MultivariateOutliers
{
    /// <summary>
    /// Minimum Covariance Determinant (MCD) estimator — robust multivariate
    /// location and scatter via random starts refined by C-steps.
    /// </summary>
    public static class MinimumCovarianceDeterminant
    {
        public sealed record McdEstimate(
            double[] Mean,
            double[,] Covariance,
            double Determinant,
            IReadOnlyList<int> SubsetIndices);

        public static McdEstimate? Compute(
            double[][] data,
            int randomStarts = 50,
            int initialCSteps = 2,
            int finalCandidates = 10,
            Random? random = null)
        {
            if (data is null || data.Length < 2)
                return null;

            int n = data.Length;
            int p = data[0].Length;
            // Twice p + 1 rows are required; for example, p = 2 needs at least 6 rows.
            if (p < 1 || n < 2 * (p + 1))
                return null;

            // h is integer division of n + p + 1 by 2; for example, n = 10 and p = 2 give h = 6.
            int h = (n + p + 1) / 2; // default minimum covered size
            random ??= new Random(0);

            var started = new List<(double Det, int[] Subset)>();

            for (int start = 0; start < randomStarts; start++)
            {
                // A start uses p + 1 distinct rows, the fewest whose covariance can be
                // non-singular in p dimensions.
                var initial = SampleWithoutReplacement(n, p + 1, random);
                // Expansion is a single C-step: the (p + 1)-row fit ranks all n rows, and the h
                // nearest are kept. A null result means the fit was singular, and the start is
                // dropped.
                var subset = ExpandToH(data, initial, h);
                if (subset is null) continue;

                for (int step = 0; step < initialCSteps; step++)
                {
                    var next = OneCStep(data, subset, h);
                    // Breaking keeps the last subset that produced a usable covariance.
                    if (next is null) break;
                    subset = next;
                }

                // Starts whose subset covariance has a non-positive determinant, or whose
                // determinant cannot be computed, never become candidates.
                var det = SubsetDeterminant(data, subset);
                if (det is not null)
                    started.Add((det.Value, subset));
            }

            if (started.Count == 0)
                return null;

            // Refine top candidates with more C-steps
            var finalists = started
                .OrderBy(c => c.Det)
                .Take(finalCandidates)
                .ToList();

            (double Det, int[] Subset)? best = null;
            foreach (var (_, subset) in finalists)
            {
                int[] current = subset;
                const int maxFinalSteps = 50;
                for (int step = 0; step < maxFinalSteps; step++)
                {
                    var next = OneCStep(data, current, h);
                    // Subsets come back from OneCStep as sorted index arrays, so an unchanged set
                    // means further steps would repeat it and the loop can stop.
                    if (next is null || SetEquals(current, next)) break;
                    current = next;
                }
                var det = SubsetDeterminant(data, current);
                if (det is null) continue;
                // The lowest determinant wins; on a tie, the earlier finalist is kept.
                if (best is null || det < best.Value.Det)
                    best = (det.Value, current);
            }

            if (best is null)
                return null;

            // Final estimate from best subset
            var (mcdMean, mcdCov) = ComputeMeanCov(data, best.Value.Subset);

            // Chi-squared consistency adjustment using the exact subset fraction.
            double alphaHat = (double)best.Value.Subset.Length / n;
            // This is a worked case with n = 10, p = 2, h = 6, giving alphaHat = 0.6. The critical
            // value is the chi-squared(2) quantile at 0.6, which is -2 ln 0.4 ≈ 1.833.
            double crit = MathNet.Numerics.Distributions.ChiSquared.InvCDF(p, alphaHat);
            // Continuing the example, the chi-squared(4) CDF at 1.833 is 1 - 0.4 × (1 + 0.916) ≈
            // 0.233.
            double denom = MathNet.Numerics.Distributions.ChiSquared.CDF(p + 2, crit);
            // The example factor is 0.6 / 0.233 ≈ 2.57. A zero denominator leaves the covariance
            // unscaled.
            double factor = denom > 0 ? alphaHat / denom : 1.0;

            var adjCov = (double[,])mcdCov.Clone();
            for (int i = 0; i < p; i++)
                for (int j = 0; j < p; j++)
                    adjCov[i, j] *= factor;

            // The reported determinant belongs to the scaled covariance, not to the value used to
            // rank subsets.
            double finalDet = MatrixDeterminantOrZero(adjCov);

            return new McdEstimate(mcdMean, adjCov, finalDet, best.Value.Subset);
        }

        /// <summary>
        /// Returns the determinant, or 0 when the library throws while building or evaluating the
        /// matrix.
        /// </summary>
        private static double MatrixDeterminantOrZero(double[,] cov)
        {
            try
            {
                return Matrix<double>.Build.DenseOfArray(cov).Determinant();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Fits a mean and covariance to the subset rows, computes the squared distance of all n
        /// rows from that fit, and keeps the h closest. It returns the kept row indices in
        /// ascending order. It returns null when any variance is non-positive, the correlation
        /// determinant is below 1e-15, or inversion throws.
        /// </summary>
        private static int[]? OneCStep(double[][] data, int[] subset, int h)
        {
            int n = data.Length;
            int p = data[0].Length;

            var (subMean, subCov) = ComputeMeanCov(data, subset);

            Matrix<double> covInv;
            try
            {
                var m = Matrix<double>.Build.DenseOfArray(subCov);
                var scale = new double[p];
                for (int j = 0; j < p; j++)
                {
                    // Negating the comparison also rejects NaN variances, not only zero and
                    // negative ones.
                    if (!(subCov[j, j] > 0)) return null;
                    scale[j] = 1.0 / Math.Sqrt(subCov[j, j]);
                }
                // This is the correlation matrix D^-1/2 Σ D^-1/2. Its determinant lies between 0
                // and 1 for a valid covariance, so the 1e-15 cut does not depend on the data's
                // scale.
                var corr = Matrix<double>.Build.Dense(p, p, (r, c) => subCov[r, c] * scale[r] * scale[c]);
                double det = corr.Determinant();
                // Near-singular subset covariance (judged on its correlation matrix, so the units
                // of the data do not matter) stops the step: the caller breaks or skips the start.
                if (Math.Abs(det) < 1e-15) return null;
                // The unscaled covariance is inverted, so the distances stay in the data's own
                // units.
                covInv = m.Inverse();
            }
            catch
            {
                return null;
            }

            var distances = new (double Dist, int Index)[n];
            for (int i = 0; i < n; i++)
            {
                var diff = new double[p];
                for (int j = 0; j < p; j++)
                    diff[j] = data[i][j] - subMean[j];

                double d = 0;
                for (int ii = 0; ii < p; ii++)
                    for (int jj = 0; jj < p; jj++)
                        d += diff[ii] * covInv[ii, jj] * diff[jj];

                distances[i] = (d, i);
            }

            // Array.Sort is not stable, so rows with equal distances may fall on either side of
            // the h cut.
            Array.Sort(distances, (a, b) => a.Dist.CompareTo(b.Dist));

            var newSubset = new int[h];
            for (int i = 0; i < h; i++)
                newSubset[i] = distances[i].Index;

            // Sorting makes the result a canonical form, which SetEquals relies on when it
            // compares positions.
            Array.Sort(newSubset);
            return newSubset;
        }

        private static int[]? ExpandToH(double[][] data, int[] initial, int h)
        {
            return OneCStep(data, initial, h);
        }

        /// <summary>
        /// Computes the mean over the subset rows and the covariance divided by m - 1, or by 1 when
        /// the subset has a single row.
        /// </summary>
        private static (double[] Mean, double[,] Cov) ComputeMeanCov(double[][] data, int[] subset)
        {
            int p = data[0].Length;
            int m = subset.Length;

            var mean = new double[p];
            foreach (int idx in subset)
                for (int j = 0; j < p; j++)
                    mean[j] += data[idx][j];
            for (int j = 0; j < p; j++) mean[j] /= m;

            var cov = new double[p, p];
            foreach (int idx in subset)
            {
                for (int j = 0; j < p; j++)
                {
                    for (int k = j; k < p; k++)
                    {
                        double val = (data[idx][j] - mean[j]) * (data[idx][k] - mean[k]);
                        cov[j, k] += val;
                        if (j != k) cov[k, j] += val;
                    }
                }
            }

            double inv = m > 1 ? 1.0 / (m - 1) : 1.0;
            for (int j = 0; j < p; j++)
                for (int k = 0; k < p; k++) cov[j, k] *= inv;

            return (mean, cov);
        }

        /// <summary>
        /// Scores a subset by its covariance determinant. It returns null for a non-positive
        /// determinant or when the library throws.
        /// </summary>
        private static double? SubsetDeterminant(double[][] data, int[] subset)
        {
            var (_, cov) = ComputeMeanCov(data, subset);
            try
            {
                var det = Matrix<double>.Build.DenseOfArray(cov).Determinant();
                return det > 0 ? det : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Draws k distinct indices from 0..n-1 by iterating i from n - k to n - 1 and picking j in
        /// [0, i]. If j is already taken, i is added instead; i is always new because earlier picks
        /// never exceeded i - 1. The returned order follows the HashSet, not sorted.
        /// </summary>
        private static int[] SampleWithoutReplacement(int n, int k, Random rng)
        {
            // Asking for at least n indices returns every index 0..n-1.
            if (k >= n)
                return Enumerable.Range(0, n).ToArray();

            var set = new HashSet<int>();
            for (int i = n - k; i < n; i++)
            {
                int j = rng.Next(0, i + 1);
                if (!set.Add(j)) set.Add(i);
            }
            return set.ToArray();
        }

        /// <summary>
        /// Compares element by element, so it is true only when both arrays list the same indices
        /// in the same order.
        /// </summary>
        private static bool SetEquals(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
