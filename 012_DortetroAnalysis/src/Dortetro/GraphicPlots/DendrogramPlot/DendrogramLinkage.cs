using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.GraphicPlots.DendrogramPlot;

/// <summary>
/// Implements hierarchical agglomerative clustering and produces a SciPy-compatible
/// linkage matrix (Z). Each row Z[k] describes merge step k:
/// [ clusterI, clusterJ, distance, newClusterSize ] where original singletons are
/// indices 0..n-1 and internal nodes get ids n, n+1, ... in creation order.
/// </summary>
public class DendrogramLinkage
{
    /// <summary>Linkage matrix Z, with n-1 rows (n = LeafCount).</summary>
    public double[][] LinkageMatrix { get; set; }

    /// <summary>Leaf labels in cluster-id order (length = leaf count).</summary>
    public string[] Labels { get; set; }

    /// <summary>Number of original observations.</summary>
    public int LeafCount => Labels?.Length ?? 0;

    /// <summary>
    /// Compute a linkage matrix from raw observations using the requested distance
    /// metric and linkage method.
    /// </summary>
    public static DendrogramLinkage Compute(
        double[][] data,
        string[] labels,
        LinkageMethod method,
        DistanceMetric metric = DistanceMetric.Euclidean)
    {
        // With zero or one observation there is nothing to merge, so Z is empty; a missing label
        // array becomes a single label "1".
        int n = data.Length;
        if (n <= 1)
        {
            return new DendrogramLinkage { LinkageMatrix = Array.Empty<double[]>(), Labels = labels ?? new[] { "1" } };
        }

        // Compute covariance matrix for Mahalanobis if needed
        double[,] covInv = null;
        // The inverse covariance is built once from all observations and shared by every pair, so
        // each distance uses the same scaling.
        if (metric == DistanceMetric.Mahalanobis)
        {
            covInv = ComputeInverseCovarianceMatrix(data);
        }

        // Pairwise distance matrix (symmetric)
        double[][] dist = new double[n][];
        for (int i = 0; i < n; i++)
        {
            dist[i] = new double[n];
        }
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                double d = ComputeDistance(data[i], data[j], metric, covInv);
                // Ward, Centroid and Median updates expect SQUARED distances.
                if (method == LinkageMethod.Ward || method == LinkageMethod.Centroid || method == LinkageMethod.Median)
                {
                    // Squaring here pairs with the square root taken in RunLinkage, so stored
                    // merge heights come back in the metric's own units.
                    d *= d;
                }
                dist[i][j] = d;
                dist[j][i] = d;
            }
        }

        // dist is passed to RunLinkage without the diagonal filled in; RunLinkage reads only the
        // upper triangle, so the zero diagonal is never used.
        return RunLinkage(dist, labels, method);
    }

    /// <summary>
    /// Build a linkage matrix from precomputed pairwise distances and a per-merge
    /// distance update rule.
    ///
    /// Pass <paramref name="rawDistances"/> as plain (non-squared) values
    /// for Ward/Centroid/Median — they are squared internally because those methods
    /// use the "squared distance" convention.
    /// </summary>
    public static DendrogramLinkage ComputeFromDistances(
        double[][] rawDistances,
        string[] labels,
        LinkageMethod method)
    {
        int n = rawDistances.Length;
        if (n <= 1)
        {
            return new DendrogramLinkage { LinkageMatrix = Array.Empty<double[]>(), Labels = labels ?? new[] { "1" } };
        }

        // Ward / Centroid / Median operate on squared pairwise distances internally.
        if (method == LinkageMethod.Ward || method == LinkageMethod.Centroid || method == LinkageMethod.Median)
        {
            double[][] squared = new double[n][];
            for (int i = 0; i < n; i++)
            {
                squared[i] = new double[n];
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Only the upper triangle of rawDistances is read and mirrored, so an
                    // asymmetric input is made symmetric from its upper half.
                    double d = rawDistances[i][j];
                    d *= d;
                    squared[i][j] = d;
                    squared[j][i] = d;
                }
            }
            return RunLinkage(squared, labels, method);
        }

        // For Single, Complete and Average the caller's matrix is used as given; RunLinkage reads
        // it without changing it.
        return RunLinkage(rawDistances, labels, method);
    }

    /// <summary>
    /// Compute the pairwise distance matrix from raw observations using the requested metric.
    /// </summary>
    public static double[][] ComputePairwiseDistanceMatrix(double[][] data, DistanceMetric metric)
    {
        int n = data.Length;
        double[,] covInv = null;
        if (metric == DistanceMetric.Mahalanobis)
        {
            covInv = ComputeInverseCovarianceMatrix(data);
        }

        double[][] dist = new double[n][];
        for (int i = 0; i < n; i++)
        {
            dist[i] = new double[n];
        }
        for (int i = 0; i < n; i++)
        {
            // The diagonal is computed rather than assumed zero; for Correlation a constant row
            // gives 1 here, not 0.
            dist[i][i] = ComputeDistance(data[i], data[i], metric, covInv);
            for (int j = i + 1; j < n; j++)
            {
                double d = ComputeDistance(data[i], data[j], metric, covInv);
                dist[i][j] = d;
                dist[j][i] = d;
            }
        }
        return dist;
    }

    /// <summary>
    /// Internal helper: runs the agglomerative algorithm on a prepared distance matrix
    /// (squared for Ward/Centroid/Median).
    /// </summary>
    private static DendrogramLinkage RunLinkage(double[][] dist, string[] labels, LinkageMethod method)
    {
        int n = dist.Length;
        Dictionary<int, int> size = new();
        for (int i = 0; i < n; i++)
        {
            size[i] = 1;
        }

        // Cluster ids run 0..n-1 for leaves and n, n+1, ... for merges, so id m >= n is the node
        // built at step m-n of Z.
        HashSet<int> active = new HashSet<int>(Enumerable.Range(0, n));
        // Distances live in a map keyed on the sorted pair (smaller id first); every lookup below
        // must sort its pair the same way.
        Dictionary<(int a, int b), double> D = new();
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                D[(i, j)] = dist[i][j];
            }
        }

        // Build linkage matrix
        double[][] Z = new double[n - 1][];
        int nextCluster = n;
        for (int step = 0; step < n - 1; step++)
        {
            // Find valid closest pair among active clusters
            int ci = -1, cj = -1;
            double minDist = double.MaxValue;
            // The pair scan is quadratic in the active count at each of the n-1 steps, so a whole
            // run is about cubic in n.
            List<int> activeList = active.ToList();
            for (int li = 0; li < activeList.Count; li++)
            {
                for (int lj = li + 1; lj < activeList.Count; lj++)
                {
                    int a = activeList[li], b = activeList[lj];
                    var key = a < b ? (a, b) : (b, a);
                    // A strict less-than keeps the first minimal pair found, so ties go to
                    // whichever pair the active-set enumeration yields first.
                    if (D.TryGetValue(key, out double d) && d < minDist)
                    {
                        minDist = d;
                        ci = a;
                        cj = b;
                    }
                }
            }

            // This break fires only when no pair has a stored distance, in which case the
            // remaining rows of Z stay null.
            if (ci < 0 || cj < 0)
            {
                break;
            }

            // Sizes are read before the merge because the Lance-Williams updates below need the
            // sizes of both merged clusters.
            int ni = size[ci];
            int nj = size[cj];
            int newSize = ni + nj;

            // Persisted merge-height (sqrt for Ward/Centroid/Median since they're squared).
            double mergeDistance = (method == LinkageMethod.Ward || method == LinkageMethod.Centroid || method == LinkageMethod.Median)
                ? Math.Sqrt(Math.Max(minDist, 0.0))
                : minDist;

            // Ids are stored as doubles so Z matches the numeric layout of a SciPy linkage matrix.
            Z[step] = new double[] { ci, cj, mergeDistance, newSize };

            // The new id follows all ids used so far, so the ids in Z only increase; for n = 4 the
            // merges get ids 4, 5 and 6.
            int newId = nextCluster++;
            size[newId] = newSize;

            // Update distance from merged cluster to every remaining active cluster k.
            foreach (int k in active)
            {
                if (k == ci || k == cj)
                {
                    continue;
                }

                // Look up distance d(ci, k) and d(cj, k)
                var ck = ci < k ? (ci, k) : (k, ci);
                var cj2 = cj < k ? (cj, k) : (k, cj);
                // A missing pair would give 0; every active pair has an entry, so this default is
                // not expected to be used.
                double dik = D.GetValueOrDefault(ck);
                double djk = D.GetValueOrDefault(cj2);

                // For Ward with unit sizes, dik = 4, djk = 9 and dij = 1 give (2*4 + 2*9 - 1)/3 =
                // 25/3 as the new squared distance.
                double newDist = method switch
                {
                    LinkageMethod.Single => Math.Min(dik, djk),
                    LinkageMethod.Complete => Math.Max(dik, djk),
                    LinkageMethod.Average => (ni * dik + nj * djk) / (ni + nj),
                    LinkageMethod.Ward =>
                        // Lance-Williams for Ward (on squared distances):
                        // d²(merged,k) = ((n_i+n_k)·d_ik + (n_j+n_k)·d_jk − n_k·d_ij) / (n_i+n_j+n_k)
                        ((ni + size[k]) * dik + (nj + size[k]) * djk - size[k] * minDist) / (ni + nj + size[k]),
                    LinkageMethod.Centroid =>
                        // Centroid (on squared distances):
                        // (n_i·d_ik + n_j·d_jk)/(n_i+n_j) − (n_i·n_j / (n_i+n_j)²)·d_ij
                        (ni * dik + nj * djk) / (ni + nj) - (double)ni * nj / ((double)(ni + nj) * (ni + nj)) * minDist,
                    LinkageMethod.Median =>
                        // Median (on squared distances):
                        // ½·d_ik + ½·d_jk − ¼·d_ij
                        0.5 * dik + 0.5 * djk - 0.25 * minDist,
                    _ => Math.Min(dik, djk),
                };

                // Store back: keep map keyed on sorted pair (newId, k)
                var newKey = newId < k ? (newId, k) : (k, newId);
                // New distances are written before the pairs of ci and cj are removed, because the
                // update reads dik and djk.
                D[newKey] = newDist;
            }

            // Merge clusters into new ID
            active.Remove(ci);
            active.Remove(cj);
            active.Add(newId);

            // Clean up pairs involving the merged clusters
            foreach (var kv in D.Keys.Where(kv => kv.Item1 == ci || kv.Item2 == ci || kv.Item1 == cj || kv.Item2 == cj).ToList())
            {
                // The key list is copied with ToList so the dictionary can be changed while
                // looping over it.
                D.Remove(kv);
            }
        }

        return new DendrogramLinkage { LinkageMatrix = Z, Labels = labels };
    }

    /// <summary>
    /// Compute the distance between two points per the requested metric.
    /// </summary>
    private static double ComputeDistance(double[] a, double[] b, DistanceMetric metric, double[,] covInv = null)
    {
        // Only the shared leading dimensions are compared, so vectors of different lengths are cut
        // to the shorter length.
        int len = Math.Min(a.Length, b.Length);

        switch (metric)
        {
            case DistanceMetric.Manhattan:
            {
                double sum = 0;
                for (int i = 0; i < len; i++)
                {
                    sum += Math.Abs(a[i] - b[i]);
                }
                return sum;
            }
            case DistanceMetric.Cosine:
            {
                double dot = 0, normA = 0, normB = 0;
                for (int i = 0; i < len; i++)
                {
                    dot += a[i] * b[i];
                    normA += a[i] * a[i];
                    normB += b[i] * b[i];
                }
                double denom = Math.Sqrt(normA) * Math.Sqrt(normB);
                // If either vector is all zeros the cosine distance is 0, which would treat it as
                // identical to any other vector.
                return denom > 0 ? 1.0 - dot / denom : 0;
            }
            case DistanceMetric.Correlation:
            {
                // Pearson-correlation distance: 1 − r, where r is the Pearson correlation.
                double meanA = 0, meanB = 0;
                for (int i = 0; i < len; i++)
                {
                    meanA += a[i];
                    meanB += b[i];
                }
                // If len is 0 the means are NaN, and the result is NaN.
                meanA /= len;
                meanB /= len;
                double num = 0, denomA = 0, denomB = 0;
                for (int i = 0; i < len; i++)
                {
                    double da = a[i] - meanA, db = b[i] - meanB;
                    num += da * db;
                    denomA += da * da;
                    denomB += db * db;
                }
                double den = Math.Sqrt(denomA) * Math.Sqrt(denomB);
                // A constant vector has zero variance, so r becomes 0 and the distance becomes 1.
                double r = den > 0 ? num / den : 0;
                return 1.0 - r;
            }
            case DistanceMetric.Mahalanobis:
                if (covInv != null)
                {
                    var diff = new double[len];
                    for (int i = 0; i < len; i++)
                        diff[i] = a[i] - b[i];

                    double dist = 0;
                    for (int i = 0; i < len; i++)
                    {
                        for (int j = 0; j < len; j++)
                        {
                            dist += diff[i] * covInv[i, j] * diff[j];
                        }
                    }
                    // Rounding can push the quadratic form slightly below zero, and clamping keeps
                    // the square root from returning NaN.
                    return Math.Sqrt(Math.Max(dist, 0));
                }
                // Falls through to Euclidean if no inverse covariance matrix is available.
                break;
            case DistanceMetric.Chebyshev:
            {
                double maxDiff = 0;
                for (int i = 0; i < len; i++)
                {
                    maxDiff = Math.Max(maxDiff, Math.Abs(a[i] - b[i]));
                }
                return maxDiff;
            }
        }

        // Euclidean is the default: it serves Euclidean, any unlisted metric, and Mahalanobis
        // without an inverse.
        double sumSq = 0;
        for (int i = 0; i < len; i++)
        {
            double d = a[i] - b[i];
            sumSq += d * d;
        }
        return Math.Sqrt(sumSq);
    }

    /// <summary>
    /// Compute the inverse covariance matrix of the data for Mahalanobis distance.
    /// Uses MathNet.Numerics for the matrix inversion.
    /// </summary>
    private static double[,] ComputeInverseCovarianceMatrix(double[][] data)
    {
        int numObs = data.Length;
        // The dimension count comes from the first row only; shorter later rows would go out of
        // range.
        int numDims = data[0].Length;

        // Compute mean for each dimension
        var mean = new double[numDims];
        for (int i = 0; i < numObs; i++)
        {
            for (int d = 0; d < numDims; d++)
            {
                mean[d] += data[i][d];
            }
        }
        for (int d = 0; d < numDims; d++)
        {
            mean[d] /= numObs;
        }

        // Compute covariance matrix
        double[,] cov = new double[numDims, numDims];
        for (int i = 0; i < numObs; i++)
        {
            for (int j = 0; j < numDims; j++)
            {
                for (int k = 0; k < numDims; k++)
                {
                    cov[j, k] += (data[i][j] - mean[j]) * (data[i][k] - mean[k]);
                }
            }
        }
        for (int j = 0; j < numDims; j++)
        {
            for (int k = 0; k < numDims; k++)
            {
                // Dividing by n-1 gives the sample covariance; with a single observation this
                // divides by zero.
                cov[j, k] /= (numObs - 1);
            }
        }

        // Add small regularization to diagonal to avoid singularity
        for (int d = 0; d < numDims; d++)
        {
            // Adding 1e-8 to the diagonal keeps the matrix invertible when one column is constant
            // or two columns are collinear.
            cov[d, d] += 1e-8;
        }

        // Try to invert. If inversion fails, fall back to the identity matrix —
        // equivalent to Euclidean distance.
        var covMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(cov);
        // If inversion throws, the identity is returned, which makes the Mahalanobis distance
        // equal to the Euclidean distance.
        try
        {
            var invMatrix = covMatrix.Inverse();
            return invMatrix.ToArray();
        }
        catch
        {
            var identity = new double[numDims, numDims];
            for (int i = 0; i < numDims; i++)
            {
                identity[i, i] = 1;
            }
            return identity;
        }
    }
}
