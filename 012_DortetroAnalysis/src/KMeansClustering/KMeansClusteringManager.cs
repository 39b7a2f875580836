/*
 * Runs K-means clustering on columns of numeric features and fills one result object with the
 * partition, fit statistics, indexes for choosing K, and optional extras. PerformKMeansClustering
 * copies the columns into rows, optionally z-scores them, and keeps the best of several seeded
 * Lloyd runs. It then reports sums of squares in the original units, while silhouette,
 * Davies-Bouldin, Dunn, PAM, stability and PCA work in the working scale. RunLloydWithDiagnostics,
 * seeded by KMeansPlusPlusInit, is the one fitting routine reused by restarts, the gap scan,
 * bootstraps and SplitCluster. RecalculateMetrics rebuilds the core fields from PlotData and
 * Assignments after MergeClusters or SplitCluster relabel observations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.ClusterValidation;

namespace Dortetro.Analysis.KMeansClustering
{
    /// <summary>
    /// Has no instance fields: every method works only from its arguments and the result object it
    /// fills. RecalculateMetrics and MergeClusters are static, but SplitCluster needs an instance
    /// because it calls the instance method RunLloyd.
    /// </summary>
    public class KMeansClusteringManager
    {
        /// <summary>
        /// Above this many observations, no condensed distance cache is built and silhouette
        /// recomputes each distance on the fly. At 4096 the cache holds 4096·4095/2 = 8,386,560
        /// doubles, about 64 MiB.
        /// </summary>
        private const int MaxPairwiseCacheObservations = 4096;

        private static readonly ILogger<KMeansClusteringManager> _logger = LogHost.For<KMeansClusteringManager>();

        /// <summary>
        /// Works in one fixed order: build rows, standardize, fit, un-standardize, compute core
        /// sums of squares, scan K for gap, silhouette, CH and elbow, and take a consensus vote.
        /// After that come the optional blocks, each gated by its own parameter flag. Later blocks
        /// read assignments, bestCentroids, data and plotData from earlier ones, so their relative
        /// order matters.
        /// </summary>
        public KMeansClusteringResult PerformKMeansClustering(
            KMeansClusteringParameter parameter,
            CancellationToken cancellationToken = default)
        {
            // With no feature columns or no rows, this empty result is returned and every array on
            // it stays unset.
            KMeansClusteringResult result = new KMeansClusteringResult();
            int numFeatures = parameter.FeatureColumns.Count;

            if (numFeatures == 0)
            {
                return result;
            }
            // n is taken from the first column. Every other feature column must hold at least n
            // values, or the copy below throws IndexOutOfRangeException.
            int n = parameter.FeatureColumns[0].Count;
            if (n == 0)
            {
                return result;
            }

            // Clamps K into 1..n. For example, K = 0 becomes 1, and K = 10 with only 4
            // observations becomes 4, so Lloyd never needs more centroids than there are points.
            int K = Math.Max(1, Math.Min(parameter.K, n));

            // Build data matrix: data[i][j] = observation i, feature j
            double[][] data = new double[n][];
            for (int i = 0; i < n; i++)
            {
                data[i] = new double[numFeatures];
                for (int j = 0; j < numFeatures; j++)
                {
                    // Transposes column-major input into one row array per observation, so every
                    // distance routine below can take a row as a double[].
                    data[i][j] = parameter.FeatureColumns[j][i];
                }
            }

            // Standardize columns if requested — compute mean/sd and transform in-place
            double[] colMeans = new double[numFeatures];
            // The means and sample SDs are kept even without standardization, because
            // un-standardizing centroids and plotData reads them only when Standardize is set.
            double[] colSDs = new double[numFeatures];
            for (int j = 0; j < numFeatures; j++)
            {
                double sum = 0;
                for (int i = 0; i < n; i++) sum += data[i][j];
                colMeans[j] = sum / n;

                double sumSq = 0;
                for (int i = 0; i < n; i++)
                {
                    double diff = data[i][j] - colMeans[j];
                    sumSq += diff * diff;
                }
                // The sample SD uses n − 1. A single observation gets SD 1, because n − 1 would be
                // zero.
                colSDs[j] = n > 1 ? Math.Sqrt(sumSq / (n - 1)) : 1;
                // A constant column would give SD 0 and NaN z-scores. Forcing it to 1 makes the
                // standardized column all zeros instead.
                if (colSDs[j] < 1e-15) colSDs[j] = 1;
            }

            // After this block, data holds z-scores. Lloyd, gap, silhouette, Davies-Bouldin, Dunn,
            // stability, feature-importance permutations, PAM, Mahalanobis and PCA all run on that
            // scale. Centroids, plotData and the sums of squares are returned in the original
            // units.
            if (parameter.Standardize)
            {
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < numFeatures; j++)
                    {
                        data[i][j] = (data[i][j] - colMeans[j]) / colSDs[j];
                    }
                }
            }

            // nstart: run Lloyd's algorithm multiple times, keep lowest SSE
            int nRestarts = Math.Max(1, parameter.NRestarts);
            // The best-so-far slots start empty, with SSE at double.MaxValue, so the first restart
            // to finish with a finite SSE fills them. They are written only inside the lock below.
            double[][] bestCentroids = null;
            int[] bestAssignments = null;
            int bestIterations = 0;
            double bestSSE = double.MaxValue;
            List<double> bestConvergenceHistory = null;
            List<int> bestAssignmentChanges = null;

            // Guards the best-so-far slots, which several restart threads compare and replace at
            // once.
            object lockObj = new object();
            // Passing the token to Parallel.For stops new restarts from starting after
            // cancellation. Each running restart also checks the same token once per Lloyd
            // iteration.
            ParallelOptions parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };
            Parallel.For(0, nRestarts, parallelOptions, restart =>
            {
                // Each restart builds its own Random, because System.Random must not be shared
                // across threads. Seeding it with Seed + restart means, for example, that Seed 42
                // with three restarts gives seeds 42, 43 and 44 whatever the thread scheduling.
                Random rng = new Random(parameter.Seed + restart);
                var (centroids, assignments, iters, convHistory, assignChanges) =
                    RunLloydWithDiagnostics(data, K, n, numFeatures, parameter.MaxIterations, rng,
                        parameter.ShowConvergenceDiagnostics, cancellationToken);

                // Compute SSE for this restart
                double sse = 0;
                for (int i = 0; i < n; i++)
                {
                    // Restarts are ranked by SSE in the working scale, which is the z-score scale
                    // when standardizing. Every restart shares that scale, so the ranking is
                    // consistent.
                    sse += EuclideanDistanceSq(data[i], centroids[assignments[i]], numFeatures);
                }

                // The compare and the replacement of all six slots happen together under the lock,
                // so the kept centroids, assignments and diagnostics always come from the same
                // restart.
                lock (lockObj)
                {
                    if (sse < bestSSE)
                    {
                        bestSSE = sse;
                        bestCentroids = centroids;
                        bestAssignments = assignments;
                        bestIterations = iters;
                        bestConvergenceHistory = convHistory;
                        bestAssignmentChanges = assignChanges;
                    }
                }
            });

            // nRestarts is at least 1, so at least one restart has offered its result to the
            // comparison above.
            int[] assignments = bestAssignments;
            int iterationsRan = bestIterations;

            // The convergence curves reported are those of the winning restart only. The losing
            // restarts' lists are discarded.
            if (parameter.ShowConvergenceDiagnostics)
            {
                result.ConvergenceHistory = bestConvergenceHistory;
                result.AssignmentChangesPerIteration = bestAssignmentChanges;
            }

            // Un-standardize centroids if we standardized
            double[][] centroids = new double[K][];
            // Maps each centroid back with x = z·sd + mean. For example, a z-centroid of 1.5 on a
            // feature with mean 10 and SD 2 becomes 13. Because the map is linear per feature, the
            // result equals the mean of the cluster's original values.
            for (int k = 0; k < K; k++)
            {
                centroids[k] = new double[numFeatures];
                for (int j = 0; j < numFeatures; j++)
                {
                    if (parameter.Standardize)
                        centroids[k][j] = bestCentroids[k][j] * colSDs[j] + colMeans[j];
                    else
                        centroids[k][j] = bestCentroids[k][j];
                }
            }

            // Compute plot data (unstandardized original values)
            double[][] plotData;
            // Standardized data is mapped back into new arrays, so data keeps its z-scores for the
            // later blocks.
            if (parameter.Standardize)
            {
                plotData = new double[n][];
                for (int i = 0; i < n; i++)
                {
                    plotData[i] = new double[numFeatures];
                    for (int j = 0; j < numFeatures; j++)
                    {
                        plotData[i][j] = data[i][j] * colSDs[j] + colMeans[j];
                    }
                }
            }
            else
            {
                // Without standardization, plotData is the very same array of rows as data, so
                // result.PlotData shares those row arrays.
                plotData = data;
            }

            // Compute distance to centroid for each observation
            double[] distToCentroid = new double[n];
            // Distances to centroids are taken in the original units, because plotData and
            // centroids are both un-standardized here.
            for (int i = 0; i < n; i++)
            {
                distToCentroid[i] = Math.Sqrt(
                    EuclideanDistanceSq(plotData[i], centroids[assignments[i]], numFeatures));
            }

            // Per-cluster metrics
            int[] clusterCounts = new int[K];
            double[] clusterSS = new double[K];
            // Counts and within-cluster sums of squares come from the final assignments, using the
            // same original-unit centroids.
            for (int i = 0; i < n; i++)
            {
                int k = assignments[i];
                clusterCounts[k]++;
                double d = EuclideanDistanceSq(plotData[i], centroids[k], numFeatures);
                clusterSS[k] += d;
            }

            // Sums the per-cluster SS into the total within-cluster SS.
            double totalWithinSS = clusterSS.Sum();

            // Grand centroid
            double[] grandCentroid = new double[numFeatures];
            for (int j = 0; j < numFeatures; j++)
            {
                double sum = 0;
                for (int i = 0; i < n; i++) sum += plotData[i][j];
                grandCentroid[j] = sum / n;
            }

            // The total SS is measured around the grand mean. By the usual decomposition it splits
            // into within and between parts, which is why the between-cluster SS below is found by
            // subtraction.
            double totalSS = 0;
            for (int i = 0; i < n; i++)
            {
                totalSS += EuclideanDistanceSq(plotData[i], grandCentroid, numFeatures);
            }

            // For example, TSS = 100 and WSS = 30 give BSS = 70 and a BSS/TSS ratio of 0.7.
            double betweenClusterSS = totalSS - totalWithinSS;

            // Store core results
            result.Centroids = centroids;
            result.Assignments = assignments;
            result.DistanceToCentroid = distToCentroid;
            result.ClusterCounts = clusterCounts;
            result.WithinClusterSS = clusterSS;
            result.TotalWithinSS = totalWithinSS;
            result.TotalSS = totalSS;
            result.BetweenClusterSS = betweenClusterSS;
            // The ratio is set to 0 when TSS is 0, which happens when all observations are
            // identical, to avoid a 0/0 division.
            result.BetweenTotalRatio = totalSS > 0 ? betweenClusterSS / totalSS : 0;
            result.IterationsRun = iterationsRan;
            result.ColumnNames = parameter.ColumnNames.ToArray();

            // Gap Statistic (Tibshirani, Walther, Hastie 2001)
            // Adaptive kMax: max(K+2, min(maxKToTest, n-1))
            int kMax = Math.Max(K + 2, Math.Min(parameter.MaxKToTest, n - 1));
            if (kMax < 2) kMax = 2;
            // For each k, nRef uniform reference datasets are clustered. The mean and spread of
            // their log dispersions give the gap and its standard error.
            int nRef = 20;

            // Every per-K array uses index k − 1 for k = 1..gapKCount. The k = 1 entries of
            // SilhouettePerK and CalinskiHarabaszValues are never written and stay 0.
            int gapKCount = kMax;
            result.GapValues = new double[gapKCount];
            result.GapSE = new double[gapKCount];
            result.CalinskiHarabaszValues = new double[gapKCount];
            result.WSSPerK = new double[gapKCount];
            result.SilhouettePerK = new double[gapKCount];

            // Precompute reference bounding box from the observed data.
            double[] refMin = new double[numFeatures];
            double[] refMax = new double[numFeatures];
            // The reference box is taken from data, so it lies in z-score units when
            // standardizing, matching the observed fits in the loop below.
            for (int j = 0; j < numFeatures; j++)
            {
                refMin[j] = double.MaxValue;
                refMax[j] = double.MinValue;
                for (int i = 0; i < n; i++)
                {
                    if (data[i][j] < refMin[j]) refMin[j] = data[i][j];
                    if (data[i][j] > refMax[j]) refMax[j] = data[i][j];
                }
            }

            // Precompute a pairwise-distance matrix for the observed data. Silhouette uses the same data for every k, so recomputing
            // O(n^2 * p) values once per k would dominate the run time.
            double[] pairDist = n <= MaxPairwiseCacheObservations
                ? ComputePairwiseDistances(data, n, numFeatures)
                : null;

            // Each k costs 1 + nRef Lloyd runs, which is 21 here, plus a silhouette pass. All of
            // them are seeded from Seed and k, so the same input and Seed give the same scan.
            for (int k = 1; k <= gapKCount; k++)
            {
                // Cancellation is checked between K values, in addition to the per-iteration
                // checks inside Lloyd.
                cancellationToken.ThrowIfCancellationRequested();

                // The Seed + 1000 + k offset keeps these seeds apart from the restart seeds, which
                // are Seed + restart, as long as fewer than 1001 restarts are used.
                Random rng = new Random(parameter.Seed + 1000 + k);
                var (centK, assignK, _, _, _) = RunLloydWithDiagnostics(data, k, n, numFeatures, parameter.MaxIterations, rng, false, cancellationToken);

                // Within-cluster dispersion for observed data
                double wk = 0;
                for (int i = 0; i < n; i++)
                {
                    wk += EuclideanDistanceSq(data[i], centK[assignK[i]], numFeatures);
                }
                // wk is 0 when every point sits on its centroid, for example when k reaches the
                // number of distinct rows. The log is then taken as 0 rather than negative
                // infinity.
                double logWk = wk > 0 ? Math.Log(wk) : 0;
                result.WSSPerK[k - 1] = wk;

                // Silhouette for this k
                if (k >= 2)
                {
                    // Uses the shared pairwise cache when n is within the cap, so this per-k
                    // silhouette costs O(n²) lookups instead of O(n²·p) distance work.
                    double[] silValues = ComputeSilhouetteValues(data, assignK, n, numFeatures, k, pairDist);
                    double sum = 0;
                    for (int i = 0; i < n; i++) sum += silValues[i];
                    result.SilhouettePerK[k - 1] = sum / n;
                }

                // Calinski-Harabasz Index for this k
                if (k >= 2 && n > k)
                {
                    // Compute grand centroid
                    double[] grandCentroidK = new double[numFeatures];
                    for (int j = 0; j < numFeatures; j++)
                    {
                        double sum = 0;
                        for (int i = 0; i < n; i++) sum += data[i][j];
                        grandCentroidK[j] = sum / n;
                    }
                    // Total dispersion around the grand centroid; the between-cluster part is total minus within.
                    double bk = 0;
                    for (int i = 0; i < n; i++)
                    {
                        bk += EuclideanDistanceSq(data[i], grandCentroidK, numFeatures);
                    }
                    // CH = (between SS / (k − 1)) / (within SS / (n − k)). For example, n = 10, k
                    // = 2, total SS 100 and wk 20 give (80 / 1) / (20 / 8) = 32.
                    double ch = ((bk - wk) / (k - 1)) / (wk / (n - k));
                    result.CalinskiHarabaszValues[k - 1] = ch;
                }

                // Reference: uniform values in single-variable range, bounded by the observed feature box.
                double[] logWkRef = new double[nRef];
                for (int b = 0; b < nRef; b++)
                {
                    // Each reference set has its own seed, Seed + 2000·k + b. The same refRng then
                    // also drives the K-means++ start of that set's Lloyd run.
                    Random refRng = new Random(parameter.Seed + 2000 * k + b);
                    double[][] referenceData = new double[n][];
                    for (int i = 0; i < n; i++)
                    {
                        referenceData[i] = new double[numFeatures];
                        for (int j = 0; j < numFeatures; j++)
                        {
                            // Draws each value uniformly between that feature's observed minimum
                            // and maximum, independently per feature, so the reference has no
                            // cluster structure.
                            referenceData[i][j] = refMin[j] + refRng.NextDouble() * (refMax[j] - refMin[j]);
                        }
                    }

                    var (centRef, assignRef, _, _, _) = RunLloydWithDiagnostics(referenceData, k, n, numFeatures, parameter.MaxIterations, refRng, false, cancellationToken);
                    double wkRef = 0;
                    for (int i = 0; i < n; i++)
                    {
                        wkRef += EuclideanDistanceSq(referenceData[i], centRef[assignRef[i]], numFeatures);
                    }
                    logWkRef[b] = wkRef > 0 ? Math.Log(wkRef) : 0;
                }

                // The mean log dispersion over the reference sets estimates the expected log W_k
                // under no structure.
                double meanLogRef = logWkRef.Average();
                // The spread is divided by nRef, not nRef − 1, so it is the population SD of the
                // reference log dispersions.
                double sdLog = Math.Sqrt(logWkRef.Sum(v => (v - meanLogRef) * (v - meanLogRef)) / nRef);
                // The SD is scaled by sqrt(1 + 1/nRef), which is sqrt(1.05) ≈ 1.0247 for 20
                // reference sets.
                double se = sdLog * Math.Sqrt(1.0 + 1.0 / nRef);

                // The gap is positive when the observed data is more compact than uniform data of
                // the same size and box.
                result.GapValues[k - 1] = meanLogRef - logWk;
                result.GapSE[k - 1] = se;
            }

            // Optimal K (Gap): smallest K where Gap(K) >= Gap(K+1) - SE(K+1)
            result.GapOptimalK = gapKCount;
            // Takes the first k that passes the rule. For example, Gap = [0.2, 0.5, 0.48] and SE =
            // [0.02, 0.03, 0.04] give: k = 1 fails because 0.2 < 0.47, and k = 2 passes because
            // 0.5 ≥ 0.44, so the result is 2. If no k passes, the largest tested K is kept, and k
            // = 1 can be chosen.
            for (int k = 0; k < gapKCount - 1; k++)
            {
                if (result.GapValues[k] >= result.GapValues[k + 1] - result.GapSE[k + 1])
                {
                    result.GapOptimalK = k + 1;
                    break;
                }
            }

            // Compute optimal K from Calinski-Harabasz (highest index, minimum K=2)
            result.CalinskiOptimalK = 2;
            // Starting from 0 means that a scan with no positive CH value leaves the choice at K =
            // 2. The strict comparison keeps the smaller K when two values tie.
            double maxCH = 0;
            for (int k = 1; k < gapKCount; k++) // index 0 = K=1, index 1 = K=2
            {
                if (result.CalinskiHarabaszValues[k] > maxCH)
                {
                    maxCH = result.CalinskiHarabaszValues[k];
                    result.CalinskiOptimalK = k + 1; // +1 because index 0 = K=1
                }
            }

            // Compute optimal K from Elbow (Kneedle algorithm on WSS per K)
            result.ElbowOptimalK = DetectElbowKneedle(result.WSSPerK, gapKCount);

            // Compute optimal K from Silhouette (highest average width, minimum K=2)
            result.SilhouetteOptimalK = 2;
            // Starting at double.MinValue guarantees that the K = 2 entry is always taken first.
            // The strict comparison then keeps the smaller K on ties.
            double maxSil = double.MinValue;
            for (int k = 1; k < gapKCount; k++)
            {
                if (result.SilhouettePerK[k] > maxSil)
                {
                    maxSil = result.SilhouettePerK[k];
                    result.SilhouetteOptimalK = k + 1;
                }
            }

            // Compute consensus optimal K (majority vote among Gap, Silhouette, CH, Elbow)
            {
                // Counts votes per suggested K. Silhouette, CH and Elbow always return at least 2,
                // so the dictionary never ends up empty.
                Dictionary<int, int> votes = new Dictionary<int, int>();
                void AddVote(int optimalK)
                {
                    // Only the gap rule can suggest K = 1, and that vote is dropped here.
                    if (optimalK < 2) return;
                    votes[optimalK] = votes.TryGetValue(optimalK, out int ex) ? ex + 1 : 1;
                }
                AddVote(result.GapOptimalK);
                AddVote(result.SilhouetteOptimalK);
                AddVote(result.CalinskiOptimalK);
                AddVote(result.ElbowOptimalK);

                // Majority vote, tie-breaker = smaller K
                result.ConsensusOptimalK = K;
                // The tie-break makes the result independent of dictionary order. For example, {3:
                // 2, 2: 1, 4: 1} gives 3, and {5: 2, 2: 2} gives 2 whichever key is seen first.
                int maxVotes = 0;
                foreach (var vote in votes)
                {
                    if (vote.Value > maxVotes || (vote.Value == maxVotes && vote.Key < result.ConsensusOptimalK))
                    {
                        maxVotes = vote.Value;
                        result.ConsensusOptimalK = vote.Key;
                    }
                }
            }

            // Silhouette for current K
            if (K >= 2 && n > K)
            {
                // These per-observation silhouette values use the fitted K's assignments and the
                // same pairwise cache as the scan.
                result.SilhouetteValues = ComputeSilhouetteValues(data, assignments, n, numFeatures, K, pairDist);
                result.SilhouetteScore = result.SilhouetteValues.Average();

                // Davies-Bouldin Index
                double[] clusterCentroidForScatter = new double[K];
                // clusterCentroidForScatter ends up holding each cluster's scatter: the mean
                // Euclidean distance of its members to the cluster centroid, measured in data's
                // scale against bestCentroids. Empty clusters keep a scatter of 0.
                int[] clusterPopulation = new int[K];
                for (int i = 0; i < n; i++)
                {
                    int c = assignments[i];
                    clusterCentroidForScatter[c] += Math.Sqrt(EuclideanDistanceSq(data[i], bestCentroids[c], numFeatures));
                    clusterPopulation[c]++;
                }
                for (int c = 0; c < K; c++) if (clusterPopulation[c] > 0) clusterCentroidForScatter[c] /= clusterPopulation[c];

                double dbSum = 0;
                // Davies-Bouldin averages, over clusters, the worst (S_i + S_j) / d_ij. For
                // example, S = [1, 2] with centroids 6 apart gives 0.5 for both clusters and an
                // index of 0.5. Pairs with coincident centroids are skipped.
                for (int i = 0; i < K; i++)
                {
                    double maxRatio = 0;
                    for (int j = 0; j < K; j++)
                    {
                        if (i == j) continue;
                        double centroidDist = Math.Sqrt(EuclideanDistanceSq(bestCentroids[i], bestCentroids[j], numFeatures));
                        if (centroidDist > 0)
                        {
                            double ratio = (clusterCentroidForScatter[i] + clusterCentroidForScatter[j]) / centroidDist;
                            if (ratio > maxRatio) maxRatio = ratio;
                        }
                    }
                    dbSum += maxRatio;
                }
                result.DaviesBouldinIndex = dbSum / K;

                // Dunn Index
                double minInterClusterDist = double.MaxValue;
                // The smallest distance between two points in different clusters is found by
                // scanning all n² point pairs for each of the K(K − 1)/2 cluster pairs, without
                // the pairwise cache. The cost is about O(K²·n²) distance evaluations.
                for (int i = 0; i < K; i++)
                    for (int j = i + 1; j < K; j++)
                    {
                        for (int a = 0; a < n; a++)
                        {
                            if (assignments[a] != i) continue;
                            for (int b = 0; b < n; b++)
                            {
                                if (assignments[b] != j) continue;
                                double d = Math.Sqrt(EuclideanDistanceSq(data[a], data[b], numFeatures));
                                if (d < minInterClusterDist) minInterClusterDist = d;
                            }
                        }
                    }
                // The largest diameter is the greatest distance between two points of the same
                // cluster, over all clusters.
                double maxIntraCluster = 0;
                for (int i = 0; i < K; i++)
                    for (int a = 0; a < n; a++)
                    {
                        if (assignments[a] != i) continue;
                        for (int b = a + 1; b < n; b++)
                        {
                            if (assignments[b] != i) continue;
                            double d = Math.Sqrt(EuclideanDistanceSq(data[a], data[b], numFeatures));
                            if (d > maxIntraCluster) maxIntraCluster = d;
                        }
                    }
                // Dunn = closest cross-cluster pair / widest cluster. For example, 2 / 4 = 0.5.
                // The index is 0 when every cluster has zero diameter.
                result.DunnIndex = maxIntraCluster > 0 ? minInterClusterDist / maxIntraCluster : 0;

                // Bootstrap Cluster Stability — Jaccard similarity
                if (parameter.ComputeStability)
                {
                    // Refits K-means on 20 resamples and compares each original cluster with its
                    // best-matching resampled cluster.
                    int nBoot = 20;
                    result.BootstrapJaccard = new double[K];
                    double[] jaccardSum = new double[K];
                    int[] jaccardCount = new int[K];
                    result.TransitionMatrix = new int[K, K];

                    for (int b = 0; b < nBoot; b++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // The bootstrap seeds are Seed + 5000 + b. bootRng both draws the resample
                        // and seeds the refit.
                        Random bootRng = new Random(parameter.Seed + 5000 + b);
                        int[] boottIdx = new int[n];
                        // Draws n row indices with replacement, so some observations repeat and
                        // others are left out.
                        for (int i = 0; i < n; i++) boottIdx[i] = bootRng.Next(n);

                        double[][] bootData = new double[n][];
                        // The bootstrap rows reference data's row arrays instead of copying them.
                        // This is possible because Lloyd only reads its input rows.
                        for (int i = 0; i < n; i++) bootData[i] = data[boottIdx[i]];

                        var (_, bootAssign, _, _, _) = RunLloydWithDiagnostics(bootData, K, n, numFeatures, parameter.MaxIterations, bootRng, false, cancellationToken);

                        // Cluster matching: greedy Jaccard between per-class index-sets
                        int[] matchMap = MatchClusters(assignments, bootAssign, boottIdx, n, K);

                        for (int c = 0; c < K; c++)
                        {
                            HashSet<int> origSet = new HashSet<int>();
                            for (int i = 0; i < n; i++) if (assignments[i] == c) origSet.Add(i);
                            int bootLabel = matchMap[c];
                            HashSet<int> bootSet = new HashSet<int>();
                            // Boot members are mapped back to original observation numbers through
                            // boottIdx, and repeated draws collapse in the set. For example, orig
                            // {0, 1, 2, 3} and boot {1, 2, 5} share 2 of 5 distinct ids, giving a
                            // Jaccard of 0.4.
                            for (int i = 0; i < n; i++) if (bootAssign[i] == bootLabel) bootSet.Add(boottIdx[i]);
                            int intercept = 0;
                            foreach (int id in origSet) if (bootSet.Contains(id)) intercept++;
                            int union = origSet.Count + bootSet.Count - intercept;
                            double jaccard = union > 0 ? (double)intercept / union : 0;
                            jaccardSum[c] += jaccard;
                            jaccardCount[c]++;
                        }

                        // Transition matrix
                        for (int i = 0; i < n; i++)
                        {
                            // Each bootstrap row counts one move, from its observation's original
                            // cluster to the original cluster whose matched boot label it
                            // received.
                            int orig = assignments[boottIdx[i]];
                            int target = -1;
                            for (int k = 0; k < K; k++)
                                if (matchMap[k] == bootAssign[i]) { target = k; break; }
                            // target stays −1 when no original cluster was matched to that boot
                            // label, and such a row is not counted.
                            if (target >= 0 && orig < K && target < K)
                                result.TransitionMatrix[orig, target]++;
                        }
                    }

                    // Each cluster's stability is its mean Jaccard over the resamples. Each count
                    // is nBoot here, so the zero fallback is never needed.
                    for (int c = 0; c < K; c++)
                        result.BootstrapJaccard[c] = jaccardCount[c] > 0 ? jaccardSum[c] / jaccardCount[c] : 0;
                    result.MeanJaccardStability = result.BootstrapJaccard.Average();
                }
            }

            // Separation matrix for rendering
            if (K >= 2 && parameter.ShowSeparationMatrix)
            {
                // Holds centroid-to-centroid Euclidean distances in the original units. The matrix
                // is symmetric with a zero diagonal.
                result.SeparationMatrix = new double[K, K];
                for (int i = 0; i < K; i++)
                    for (int j = i + 1; j < K; j++)
                    {
                        double d = Math.Sqrt(EuclideanDistanceSq(centroids[i], centroids[j], numFeatures));
                        result.SeparationMatrix[i, j] = d;
                        result.SeparationMatrix[j, i] = d;
                    }
            }

            // Feature importance (drop in BSS/TSS when a feature is permuted)
            if (parameter.ComputeFeatureImportance && K >= 2)
            {
                // The baseline ratio is the BSS/TSS computed earlier from plotData and the
                // un-standardized centroids.
                double baselineBSSTotal = totalSS > 0 ? betweenClusterSS / totalSS : 0;
                result.FeatureImportance = new double[numFeatures];
                // Each feature is shuffled nPerm = 20 times, and the mean of the resulting ratios
                // is compared with the baseline.
                int nPerm = 20;
                for (int f = 0; f < numFeatures; f++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    double sumPermBSS = 0;
                    for (int p = 0; p < nPerm; p++)
                    {
                        // The seed Seed + 8000 + f·nPerm + p gives every (feature, permutation)
                        // pair its own reproducible stream.
                        Random permRng = new Random(parameter.Seed + 8000 + f * nPerm + p);
                        double[][] permDataData = new double[n][];
                        int[] shuffledIdx = Enumerable.Range(0, n).ToArray();
                        // Fisher–Yates shuffle: Next(i + 1) picks j in 0..i, so every ordering of
                        // the indexes is equally likely.
                        for (int i = n - 1; i > 0; i--)
                        {
                            int j = permRng.Next(i + 1);
                            int tmp = shuffledIdx[i]; shuffledIdx[i] = shuffledIdx[j]; shuffledIdx[j] = tmp;
                        }
                        for (int i = 0; i < n; i++)
                        {
                            permDataData[i] = new double[numFeatures];
                            Array.Copy(data[i], permDataData[i], numFeatures);
                            // Only column f is taken from the shuffled row, which breaks that
                            // feature's link to the clusters while keeping its values.
                            permDataData[i][f] = data[shuffledIdx[i]][f];
                        }
                        double[] grandCent = new double[numFeatures];
                        for (int j = 0; j < numFeatures; j++)
                        {
                            double sum = 0; for (int i = 0; i < n; i++) sum += permDataData[i][j];
                            grandCent[j] = sum / n;
                        }
                        double permTSS = 0;
                        for (int i = 0; i < n; i++)
                            permTSS += EuclideanDistanceSq(permDataData[i], grandCent, numFeatures);
                        // The assignments and bestCentroids stay fixed instead of being refit, so
                        // permBSS measures how well the existing partition still explains the
                        // shuffled data and can even go negative.
                        double permWSSTotal = 0;
                        for (int i = 0; i < n; i++)
                        {
                            int k = assignments[i];
                            permWSSTotal += EuclideanDistanceSq(permDataData[i], bestCentroids[k], numFeatures);
                        }
                        double permBSS = permTSS - permWSSTotal;
                        double permBSSTotal = permTSS > 0 ? permBSS / permTSS : 0;
                        sumPermBSS += permBSSTotal;
                    }
                    sumPermBSS /= nPerm;
                    // A shuffle that does not lower the ratio gives importance 0, never a negative
                    // value.
                    result.FeatureImportance[f] = Math.Max(0, baselineBSSTotal - sumPermBSS);
                }
            }

            // Mahalanobis distances from centroids
            if (parameter.UseMahalanobis && numFeatures >= 2)
            {
                // Requires at least two features. The distances are measured from bestCentroids in
                // data's scale.
                result.MahalanobisDistances = ComputeMahalanobisDistances(
                    data, assignments, bestCentroids, n, numFeatures, K);
            }

            // Within-cluster correlation matrices
            if (parameter.ShowWithinClusterCorrelations && numFeatures >= 2)
            {
                result.WithinClusterCorrelations = new List<double[,]>();
                for (int k = 0; k < K; k++)
                {
                    List<int> members = new List<int>();
                    for (int i = 0; i < n; i++)
                        if (assignments[i] == k) members.Add(i);
                    double[,] corrMat = new double[numFeatures, numFeatures];
                    // Clusters with fewer than 3 members get an all-zero matrix, including a zero
                    // diagonal.
                    if (members.Count > 2)
                    {
                        double[] clusterMean = new double[numFeatures];
                        double[] clusterSD = new double[numFeatures];
                        int nc = members.Count;
                        for (int f = 0; f < numFeatures; f++)
                        {
                            double sum = 0;
                            foreach (int idx in members) sum += data[idx][f];
                            clusterMean[f] = sum / nc;
                            double sumSq = 0;
                            foreach (int idx in members)
                            {
                                double d = data[idx][f] - clusterMean[f];
                                sumSq += d * d;
                            }
                            // nc ≥ 3 here, so nc − 1 is never zero.
                            clusterSD[f] = Math.Sqrt(sumSq / (nc - 1));
                            if (clusterSD[f] < 1e-15) clusterSD[f] = 1;
                        }
                        for (int f1 = 0; f1 < numFeatures; f1++)
                        {
                            corrMat[f1, f1] = 1.0;
                            for (int f2 = f1 + 1; f2 < numFeatures; f2++)
                            {
                                double sumXY = 0;
                                foreach (int idx in members)
                                    sumXY += (data[idx][f1] - clusterMean[f1]) * (data[idx][f2] - clusterMean[f2]);
                                // This is Pearson's r from sample moments. When a constant feature
                                // has its SD forced to 1, sumXY is 0 and r comes out 0 instead of
                                // NaN.
                                double r = sumXY / ((nc - 1) * clusterSD[f1] * clusterSD[f2]);
                                corrMat[f1, f2] = r;
                                corrMat[f2, f1] = r;
                            }
                        }
                    }
                    result.WithinClusterCorrelations.Add(corrMat);
                }
            }

            // Silhouette plot data
            if (parameter.ShowSilhouettePlotData && result.SilhouetteValues != null)
            {
                // Only runs when silhouette values exist, which requires K ≥ 2 and n > K.
                List<(int cluster, double value)> silhouettePlot = new List<(int, double)>();
                for (int i = 0; i < n; i++)
                    silhouettePlot.Add((assignments[i], result.SilhouetteValues[i]));
                // Sorts by cluster in ascending order, and within a cluster by silhouette from
                // highest to lowest, the usual silhouette-plot layout.
                silhouettePlot.Sort((a, b) =>
                {
                    int cc = a.cluster.CompareTo(b.cluster);
                    if (cc != 0) return cc;
                    return b.value.CompareTo(a.value);
                });
                result.SilhouettePlotData = silhouettePlot;
            }

            // Extended profiles
            if (parameter.ShowExtendedProfiles)
            {
                // The profiles are computed from plotData, so every statistic is in the original
                // units.
                result.ExtendedProfiles = new List<List<(double mean, double sd, double median, double iqr, double skewness, double zScore)>>();
                // Grand mean and SD per feature, used for the z-scores.
                double[] grandMean = new double[numFeatures];
                double[] grandSd = new double[numFeatures];
                for (int f = 0; f < numFeatures; f++)
                {
                    double gSum = 0;
                    for (int i = 0; i < n; i++) gSum += plotData[i][f];
                    grandMean[f] = gSum / n;
                    double gSumSq = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double d = plotData[i][f] - grandMean[f];
                        gSumSq += d * d;
                    }
                    grandSd[f] = n > 1 ? Math.Sqrt(gSumSq / (n - 1)) : 1.0;
                    if (grandSd[f] < 1e-15) grandSd[f] = 1;
                }

                for (int k = 0; k < K; k++)
                {
                    List<(double mean, double sd, double median, double iqr, double skewness, double zScore)> profiles = new List<(double, double, double, double, double, double)>();
                    for (int f = 0; f < numFeatures; f++)
                    {
                        List<double> vals = new List<double>();
                        for (int i = 0; i < n; i++)
                            if (assignments[i] == k) vals.Add(plotData[i][f]);
                        // An empty cluster gets a row of zeros for every statistic.
                        if (vals.Count == 0) { profiles.Add((0, 0, 0, 0, 0, 0)); continue; }
                        double mean = vals.Average();
                        // The sample SD uses Count − 1, and a single value gets SD 0.
                        double sd = vals.Count > 1 ? Math.Sqrt(vals.Sum(v => (v - mean) * (v - mean)) / (vals.Count - 1)) : 0;
                        // Percentile expects ascending input, so the list is sorted before the
                        // three quantiles are taken.
                        vals.Sort();
                        double median = Percentile(vals, 0.5);
                        double q1 = Percentile(vals, 0.25);
                        double q3 = Percentile(vals, 0.75);
                        double iqr = q3 - q1;
                        double skewness = ClusterProfileMoments.SampleSkewness(vals);
                        // For example, a cluster mean of 12 against a grand mean of 10 with grand
                        // SD 4 gives z = 0.5.
                        double zScore = (grandSd[f] > 1e-15) ? (mean - grandMean[f]) / grandSd[f] : 0;
                        profiles.Add((mean, sd, median, iqr, skewness, zScore));
                    }
                    result.ExtendedProfiles.Add(profiles);
                }
            }

            // K-Medoids (PAM) metrics
            if (parameter.RunKMedoids && K >= 2)
            {
                // PAM starts from medoids nearest the K-means cluster means, then refines them by
                // single swaps. It writes only Medoid* fields on the result.
                RunPAM(data, K, n, numFeatures, result);
            }

            // Diagnostic plot data
            if (parameter.ShowDiagnosticPlotData && result.SilhouetteValues != null)
            {
                // Pairs each observation's original-unit distance to its centroid with its
                // silhouette and its cluster.
                result.DiagnosticPlotData = new List<(double distToCenter, double silValue, int cluster)>();
                for (int i = 0; i < n; i++)
                    result.DiagnosticPlotData.Add((distToCentroid[i], result.SilhouetteValues[i], assignments[i]));
            }

            // Store plot data
            result.PlotData = plotData;
            // RecalculateMetrics reads PlotData and NumFeatures from the result, so both must be
            // set for later edits.
            result.NumFeatures = numFeatures;

            // PCA for visualization (when numFeatures >= 2)
            if (numFeatures >= 2)
            {
                // PCA runs on data, so it uses the z-scored features when standardizing, and a
                // correlation-like matrix in that case.
                double[] mean = new double[numFeatures];
                for (int j = 0; j < numFeatures; j++)
                {
                    double sum = 0;
                    for (int i = 0; i < n; i++) sum += data[i][j];
                    mean[j] = sum / n;
                }

                // The sample covariance (n − 1) is computed on the upper triangle and mirrored, so
                // the matrix is exactly symmetric.
                double[,] covMatrix = new double[numFeatures, numFeatures];
                for (int j = 0; j < numFeatures; j++)
                {
                    for (int k = j; k < numFeatures; k++)
                    {
                        double sum = 0;
                        for (int i = 0; i < n; i++)
                        {
                            sum += (data[i][j] - mean[j]) * (data[i][k] - mean[k]);
                        }
                        covMatrix[j, k] = sum / (n - 1);
                        covMatrix[k, j] = covMatrix[j, k];
                    }
                }

                // Only the real parts of the eigenvalues are used. For a symmetric covariance
                // matrix the imaginary parts are zero.
                var evd = Matrix<double>.Build.DenseOfArray(covMatrix).Evd(Symmetricity.Unknown);
                double[] eigenValues = evd.EigenValues.Select(c => c.Real).ToArray();
                Matrix<double> eigenVectors = evd.EigenVectors;

                // Eigenvalues are ranked from largest to smallest, and the original indexes are
                // kept to select matching eigenvector columns.
                var indexedEigen = eigenValues.Select((v, i) => (value: v, index: i)).OrderByDescending(x => x.value).ToArray();
                int pc1Idx = indexedEigen[0].index;
                int pc2Idx = indexedEigen[1].index;
                // With exactly two features there is no third component, so the third score column
                // repeats the second.
                int pc3Idx = indexedEigen.Length >= 3 ? indexedEigen[2].index : indexedEigen[Math.Min(1, indexedEigen.Length - 1)].index;

                // Each share is eigenvalue / sum of eigenvalues. The third share is 0 when there
                // are fewer than three features.
                double totalEigenSum = eigenValues.Sum();
                result.PCAExplainedVariance = new double[]
                {
                    totalEigenSum > 0 ? indexedEigen[0].value / totalEigenSum : 0,
                    totalEigenSum > 0 ? indexedEigen[1].value / totalEigenSum : 0,
                    indexedEigen.Length >= 3 && totalEigenSum > 0 ? indexedEigen[2].value / totalEigenSum : 0
                };

                // A score is the dot product of the centered row with an eigenvector, which
                // projects the row onto that component.
                result.PCAScores = new double[n, 3];
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < numFeatures; j++)
                    {
                        double diff = data[i][j] - mean[j];
                        result.PCAScores[i, 0] += diff * eigenVectors[j, pc1Idx];
                        result.PCAScores[i, 1] += diff * eigenVectors[j, pc2Idx];
                        result.PCAScores[i, 2] += diff * eigenVectors[j, pc3Idx];
                    }
                }

                // The centroids are projected with the same mean and eigenvectors as the scores,
                // so they plot in the same space.
                result.PCACentroids = new double[K, 3];
                for (int k = 0; k < K; k++)
                {
                    for (int j = 0; j < numFeatures; j++)
                    {
                        double diff = bestCentroids[k][j] - mean[j];
                        result.PCACentroids[k, 0] += diff * eigenVectors[j, pc1Idx];
                        result.PCACentroids[k, 1] += diff * eigenVectors[j, pc2Idx];
                        result.PCACentroids[k, 2] += diff * eigenVectors[j, pc3Idx];
                    }
                }

                // A loading is an eigenvector entry times the square root of its eigenvalue. A
                // non-positive eigenvalue uses factor 1 instead.
                result.PCALoadings = new double[numFeatures, 2];
                double sqrtEig1 = indexedEigen[0].value > 0 ? Math.Sqrt(indexedEigen[0].value) : 1;
                double sqrtEig2 = indexedEigen[1].value > 0 ? Math.Sqrt(indexedEigen[1].value) : 1;
                for (int j = 0; j < numFeatures; j++)
                {
                    result.PCALoadings[j, 0] = eigenVectors[j, pc1Idx] * sqrtEig1;
                    result.PCALoadings[j, 1] = eigenVectors[j, pc2Idx] * sqrtEig2;
                }
            }

            // Generate APA text, code, summaries, etc.
            if (parameter.ShowAPAFormat)
            {
                // The text-generation steps read fields already filled above, so they must stay
                // after every metric block.
                result.APAText = GenerateAPA(result, parameter, n, K, numFeatures);
            }
            if (parameter.ShowAssumptionSummary)
            {
                result.AssumptionSummary = GenerateAssumptionSummary(result, parameter, n, K, numFeatures);
            }
            if (parameter.ShowOmnibusSummary)
            {
                result.OmnibusSummary = GenerateOmnibusSummary(result, K);
            }
            if (parameter.ShowReproductionCode)
            {
                // Writes RCode and PythonCode directly on the result instead of returning a value.
                GenerateReproductionCode(result, parameter, K);
            }

            // External validation against ground-truth labels. Skip when there are no labels or when the label and prediction
            // lengths disagree.
            if (!string.IsNullOrEmpty(parameter.GroundTruthColumn))
            {
                // External validation runs only when a ground-truth column is named and non-empty.
                List<string> truth = parameter.GroundTruthValues;
                if (truth != null && truth.Count > 0)
                {
                    int[] predicted = result.Assignments;
                    // Labels and predictions must have one entry per observation. A length
                    // mismatch skips validation silently.
                    if (predicted != null && predicted.Length > 0 && truth.Count == predicted.Length)
                    {
                        result.ClusterValidation = Dortetro.Analysis.ClusterValidation.ClusterValidationComputation.Compute(predicted, truth.ToArray());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lloyd's K-means with K-means++ initialization and optional diagnostics tracking.
        /// </summary>
        internal (double[][] centroids, int[] assignments, int iterationsRan,
                  List<double> convergenceHistory, List<int> assignmentChanges)
            RunLloydWithDiagnostics(double[][] data, int K, int n, int numFeatures, int maxIter, Random rng, bool trackDiagnostics, CancellationToken cancellationToken = default)
        {
            // The returned centroids are fresh copies of data rows, so the in-place updates below
            // never alter data.
            double[][] centroids = KMeansPlusPlusInit(data, K, n, numFeatures, rng);
            // All assignments start at 0. In the first pass, points whose nearest centroid is
            // cluster 0 are not counted as changes.
            int[] assignments = new int[n];
            int iterationsRan = 0;

            List<double> convergenceHistory = trackDiagnostics ? new List<double>() : null;
            List<int> assignmentChanges = trackDiagnostics ? new List<int>() : null;

            for (int iter = 0; iter < maxIter; iter++)
            {
                // Cancellation is checked once per iteration, so a cancelled run stops within one
                // assign-update cycle.
                cancellationToken.ThrowIfCancellationRequested();

                // iterationsRan also counts the final pass, which only confirms that no assignment
                // changed.
                iterationsRan++;
                bool converged = true;
                int changesThisIter = 0;

                // Step 1: Assign each point to nearest centroid
                for (int i = 0; i < n; i++)
                {
                    int bestCluster = 0;
                    double bestDist = EuclideanDistanceSq(data[i], centroids[0], numFeatures);
                    for (int k = 1; k < K; k++)
                    {
                        double dist = EuclideanDistanceSq(data[i], centroids[k], numFeatures);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestCluster = k;
                        }
                    }
                    // Ties keep the lower cluster index, because the comparison above is strict.
                    if (assignments[i] != bestCluster)
                    {
                        assignments[i] = bestCluster;
                        converged = false;
                        changesThisIter++;
                    }
                }

                // Track diagnostics
                if (trackDiagnostics)
                {
                    // The SSE is measured right after assignment, against the centroids used to
                    // assign, before they are moved.
                    double currentSSE = 0;
                    for (int i = 0; i < n; i++)
                    {
                        currentSSE += EuclideanDistanceSq(data[i], centroids[assignments[i]], numFeatures);
                    }
                    convergenceHistory.Add(currentSSE);
                    assignmentChanges.Add(changesThisIter);
                }

                // Requiring iter > 0 makes sure the centroids are recomputed at least once, even
                // if the first pass changed nothing.
                if (converged && iter > 0)
                    break;

                // Step 2: Recompute centroids
                int[] counts = new int[K];
                double[][] newCentroids = new double[K][];
                for (int k = 0; k < K; k++)
                    newCentroids[k] = new double[numFeatures];

                for (int i = 0; i < n; i++)
                {
                    int k = assignments[i];
                    counts[k]++;
                    for (int j = 0; j < numFeatures; j++)
                    {
                        newCentroids[k][j] += data[i][j];
                    }
                }

                // Centroids are overwritten in place, cluster by cluster.
                for (int k = 0; k < K; k++)
                {
                    if (counts[k] > 0)
                    {
                        for (int j = 0; j < numFeatures; j++)
                        {
                            centroids[k][j] = newCentroids[k][j] / counts[k];
                        }
                    }
                    else
                    {
                        // An empty cluster is reseeded at the point farthest from its assigned
                        // centroid. Clusters with lower indexes have already been updated in this
                        // pass, so their new centroids are used for that distance. If all
                        // distances are 0, point 0 is taken.
                        int farthestPoint = 0;
                        double maxDist = 0;
                        for (int i = 0; i < n; i++)
                        {
                            double d = EuclideanDistanceSq(data[i], centroids[assignments[i]], numFeatures);
                            if (d > maxDist)
                            {
                                maxDist = d;
                                farthestPoint = i;
                            }
                        }
                        // The point is copied into the existing centroid array rather than
                        // aliased, so data is never written through it.
                        Array.Copy(data[farthestPoint], centroids[k], numFeatures);
                    }
                }
            }

            return (centroids, assignments, iterationsRan, convergenceHistory, assignmentChanges);
        }

        /// <summary>
        /// Lloyd's K-means with K-means++ initialization: assign → update centroids → repeat.
        /// </summary>
        internal (double[][] centroids, int[] assignments, int iterationsRan)
            RunLloyd(double[][] data, int K, int n, int numFeatures, int maxIter, Random rng)
        {
            // Same fit without diagnostics and without a cancellation token, so this call cannot
            // be cancelled.
            var (centroids, assignments, iterations, _, _) =
                RunLloydWithDiagnostics(data, K, n, numFeatures, maxIter, rng, false);
            return (centroids, assignments, iterations);
        }

        /// <summary>
        /// K-means++ initialization: select centroids proportional to D(x)^2
        /// </summary>
        private double[][] KMeansPlusPlusInit(double[][] data, int K, int n, int numFeatures, Random rng)
        {
            double[][] centroids = new double[K][];

            // First centroid: random
            int firstIdx = rng.Next(n);
            // Cloned because Lloyd later overwrites centroid arrays in place, and sharing a data
            // row would change the input data.
            centroids[0] = (double[])data[firstIdx].Clone();

            // Track min distance for each point to any chosen centroid
            double[] minDist = new double[n];
            // minDist[i] is always the squared distance from point i to its nearest chosen
            // centroid so far.
            for (int i = 0; i < n; i++)
            {
                minDist[i] = EuclideanDistanceSq(data[i], centroids[0], numFeatures);
            }

            for (int k = 1; k < K; k++)
            {
                double sumDist = 0;
                for (int i = 0; i < n; i++)
                    sumDist += minDist[i];

                // A zero sum means every point lies on a chosen centroid. The next centroid is
                // then drawn uniformly.
                if (sumDist <= 0)
                {
                    // All points are at chosen centroids
                    centroids[k] = (double[])data[rng.Next(n)].Clone();
                }
                else
                {
                    // Picks a point with probability proportional to minDist. For example, minDist
                    // = [0, 4, 1] gives sum 5, and a threshold of 3.0 is first reached at index 1,
                    // whose cumulative sum is 4.
                    double threshold = rng.NextDouble() * sumDist;
                    double cumSum = 0;
                    // n − 1 is the fallback in case rounding leaves cumSum just below the
                    // threshold.
                    int chosen = n - 1;
                    for (int i = 0; i < n; i++)
                    {
                        cumSum += minDist[i];
                        if (cumSum >= threshold)
                        {
                            chosen = i;
                            break;
                        }
                    }
                    centroids[k] = (double[])data[chosen].Clone();
                }

                // Update minimum distances
                for (int i = 0; i < n; i++)
                {
                    double d = EuclideanDistanceSq(data[i], centroids[k], numFeatures);
                    if (d < minDist[i])
                        minDist[i] = d;
                }
            }

            return centroids;
        }

        /// <summary>
        /// K-medoids (PAM) algorithm: select actual points as medoids, minimizing total
        /// within-cluster dissimilarity. More robust to outliers than K-means.
        /// </summary>
        private void RunPAM(double[][] data, int K, int n, int numFeatures, KMeansClusteringResult result)
        {
            // Compute pairwise distance matrix for medoid selection
            double[][] dist = new double[n][];
            // The full n×n matrix is built whatever the cache cap, so memory grows as n². At n =
            // 1000 that is one million doubles.
            for (int i = 0; i < n; i++)
            {
                dist[i] = new double[n];
                for (int j = i + 1; j < n; j++)
                {
                    double d = Math.Sqrt(EuclideanDistanceSq(data[i], data[j], numFeatures));
                    dist[i][j] = d;
                    dist[j][i] = d;
                }
            }

            // Initialize medoids from the K-means centroids (closest data points)
            int[] medoids = new int[K];
            // Starting medoids are the points nearest each K-means cluster mean, computed from
            // result.Assignments in the same scale as data. Two centroids can pick the same
            // point, which gives a duplicate medoid.
            double[][] startCentroids = new double[K][];
            int[] startCounts = new int[K];
            for (int k = 0; k < K; k++) startCentroids[k] = new double[numFeatures];
            for (int i = 0; i < n; i++)
            {
                int c = result.Assignments[i];
                startCounts[c]++;
                for (int j = 0; j < numFeatures; j++) startCentroids[c][j] += data[i][j];
            }
            for (int k = 0; k < K; k++)
                if (startCounts[k] > 0)
                    for (int j = 0; j < numFeatures; j++) startCentroids[k][j] /= startCounts[k];
            for (int k = 0; k < K; k++)
            {
                double minDist = double.MaxValue;
                // A tie for the nearest point keeps the lower row index.
                int bestPoint = 0;
                for (int i = 0; i < n; i++)
                {
                    double d = EuclideanDistanceSq(data[i], startCentroids[k], numFeatures);
                    if (d < minDist) { minDist = d; bestPoint = i; }
                }
                medoids[k] = bestPoint;
            }

            int[] bestAssign = new int[n];
            // The cost is the sum of plain (not squared) distances to the nearest medoid.
            double bestCost = AssignToMedoids(dist, medoids, bestAssign, n, K);
            bool improved = true;

            int maxPAMIter = 100;
            // A pass tries every (medoid slot, non-medoid point) swap. The loop stops after a pass
            // with no accepted swap, or after 100 passes.
            for (int iter = 0; iter < maxPAMIter && improved; iter++)
            {
                improved = false;
                for (int k = 0; k < K; k++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // Current medoids are skipped, so a swap never makes a medoid replace
                        // itself.
                        if (Array.IndexOf(medoids, i) >= 0) continue;

                        int oldMedoid = medoids[k];
                        medoids[k] = i;

                        int[] tempAssign = new int[n];
                        // Each trial reassigns all n points, so one pass costs about K·n·n·K
                        // distance lookups.
                        double cost = AssignToMedoids(dist, medoids, tempAssign, n, K);

                        // A swap is kept only if it lowers the cost by more than 1e-10. Rounding
                        // noise therefore cannot keep the loop swapping back and forth forever.
                        if (cost < bestCost - 1e-10)
                        {
                            bestCost = cost;
                            Array.Copy(tempAssign, bestAssign, n);
                            improved = true;
                        }
                        else
                        {
                            // A rejected swap puts the old medoid back, so medoids always matches
                            // bestAssign.
                            medoids[k] = oldMedoid;
                        }
                    }
                }
            }

            // Store medoid results
            result.MedoidCentroids = new double[K][];
            // The medoids are copies of data rows, in data's scale, which is z-scores when
            // standardizing.
            for (int k = 0; k < K; k++)
            {
                result.MedoidCentroids[k] = (double[])data[medoids[k]].Clone();
            }
            result.MedoidAssignments = bestAssign;
            result.MedoidTotalCost = bestCost;

            // Silhouette for PAM
            if (K >= 2)
            {
                // The PAM silhouette is computed from the precomputed distance matrix and the PAM
                // assignments, with the same a/b rule as the K-means silhouette.
                double silSum = 0;
                for (int i = 0; i < n; i++)
                {
                    int ci = bestAssign[i];
                    double sa = 0;
                    int sameCount = 0;
                    for (int j = 0; j < n; j++)
                        if (j != i && bestAssign[j] == ci) { sa += dist[i][j]; sameCount++; }
                    sa = sameCount > 0 ? sa / sameCount : 0;

                    double sb = double.MaxValue;
                    for (int k = 0; k < K; k++)
                    {
                        if (k == ci) continue;
                        double avg = 0;
                        int cnt = 0;
                        for (int j = 0; j < n; j++)
                            if (bestAssign[j] == k) { avg += dist[i][j]; cnt++; }
                        if (cnt > 0) avg /= cnt;
                        if (avg < sb) sb = avg;
                    }
                    double max = Math.Max(sa, sb);
                    silSum += max > 0 ? (sb - sa) / max : 0;
                }
                result.MedoidSilhouetteScore = silSum / n;
            }
        }

        /// <summary>
        /// Fills assignments with the slot of each point's nearest medoid, keeping the lower slot
        /// on ties, and returns the total distance. The caller owns the assignments array, which is
        /// overwritten.
        /// </summary>
        private static double AssignToMedoids(double[][] dist, int[] medoids, int[] assignments, int n, int K)
        {
            double totalCost = 0;
            for (int i = 0; i < n; i++)
            {
                int best = 0;
                double bestDist = dist[i][medoids[0]];
                for (int k = 1; k < K; k++)
                {
                    double d = dist[i][medoids[k]];
                    if (d < bestDist) { bestDist = d; best = k; }
                }
                assignments[i] = best;
                totalCost += bestDist;
            }
            return totalCost;
        }

        /// <summary>
        /// Compute Mahalanobis distance of each observation from its cluster centroid.
        /// Uses each cluster's own covariance matrix.
        /// </summary>
        private static double[] ComputeMahalanobisDistances(
            double[][] data, int[] assignments, double[][] centroids,
            int n, int numFeatures, int K)
        {
            // Clusters skipped below leave their members at distance 0.
            double[] mahalanobis = new double[n];

            for (int k = 0; k < K; k++)
            {
                // Collect members of this cluster
                List<int> members = new List<int>();
                for (int i = 0; i < n; i++)
                    if (assignments[i] == k) members.Add(i);
                // With nc ≤ numFeatures the sample covariance has rank below numFeatures and
                // cannot be inverted, so such clusters are skipped.
                if (members.Count <= numFeatures) continue; // need more obs than features for covariance

                // Compute cluster mean
                double[] mean = new double[numFeatures];
                int nc = members.Count;
                for (int j = 0; j < numFeatures; j++)
                {
                    double sum = 0;
                    foreach (int idx in members) sum += data[idx][j];
                    mean[j] = sum / nc;
                }

                // Compute covariance matrix
                double[,] cov = new double[numFeatures, numFeatures];
                for (int j = 0; j < numFeatures; j++)
                {
                    for (int l = j; l < numFeatures; l++)
                    {
                        double sum = 0;
                        foreach (int idx in members)
                            sum += (data[idx][j] - mean[j]) * (data[idx][l] - mean[l]);
                        // Uses the sample covariance (nc − 1) over the cluster's own members.
                        cov[j, l] = sum / (nc - 1);
                        cov[l, j] = cov[j, l];
                    }
                }

                // Invert covariance matrix
                try
                {
                    // Any exception from building or inverting the matrix sends the whole cluster
                    // to the Euclidean branch below.
                    var covMat = MathNet.Numerics.LinearAlgebra.CreateMatrix.DenseOfArray(cov);
                    var covInv = covMat.Inverse();

                    foreach (int idx in members)
                    {
                        double[] diff = new double[numFeatures];
                        for (int j = 0; j < numFeatures; j++) diff[j] = data[idx][j] - centroids[k][j];

                        // The squared distance is the quadratic form diffᵀ · Σ⁻¹ · diff.
                        double dist2 = 0;
                        for (int j = 0; j < numFeatures; j++)
                            for (int l = 0; l < numFeatures; l++)
                                dist2 += diff[j] * covInv[j, l] * diff[l];

                        // Rounding can make the form slightly negative, so it is clamped at 0
                        // before the square root.
                        mahalanobis[idx] = Math.Sqrt(Math.Max(0, dist2));
                    }
                }
                catch
                {
                    // Singular covariance — fall back to Euclidean
                    foreach (int idx in members)
                        mahalanobis[idx] = Math.Sqrt(EuclideanDistanceSq(data[idx], centroids[k], numFeatures));
                }
            }

            return mahalanobis;
        }

        // ===================== CLUSTER DIAGNOSTIC HELPERS =====================

        /// <summary>
        /// Detect elbow K* via the Kneedle algorithm on a normalized WSS(K) curve:
        /// transform to the line from (1, WSS(1)) to (K_max, WSS(K_max)), find the
        /// point of maximum difference from that chord, and return K* = argmax + 1.
        /// </summary>
        private static int DetectElbowKneedle(double[] wssPerK, int kMax)
        {
            // The curve needs at least three K values to have an interior point, so shorter curves
            // default to K = 2.
            if (kMax < 3) return 2;

            double xMin = 1.0, xMax = kMax;
            double yMax = wssPerK[kMax - 1];
            double yMin = wssPerK[0];
            // A curve whose ends coincide cannot be normalized, because that would divide by zero.
            if (Math.Abs(yMin - yMax) < 1e-15) return 2; // flat curve
            double bestDiff = 0;
            int bestK = 2;

            for (int k = 0; k < kMax; k++)
            {
                // Rescales K to 0..1, and the line below rescales WSS so that WSS(1) maps to 1 and
                // WSS(kMax) maps to 0.
                double xN = ((k + 1) - xMin) / (xMax - xMin);
                double yN = (wssPerK[k] - yMax) / (yMin - yMax);
                // The difference is measured below the falling diagonal y = 1 − x. Example with
                // kMax = 5, WSS = [100, 40, 30, 25, 20]: K = 2 gives yN = 0.25 and xN = 0.25, so
                // diff = 0.75 − 0.25 = 0.5, the largest on the curve, and K = 2 is returned.
                double diff = (1.0 - xN) - yN;
                if (diff > bestDiff)
                {
                    bestDiff = diff;
                    bestK = k + 1;
                }
            }

            // K = 1 is never returned, even if the largest difference fell there.
            return Math.Max(2, bestK);
        }

        /// <summary>
        /// Match identities between two partitions via greedy Jaccard on
        /// per-class index-sets. Returns an array of size K where index = original
        /// class label and value = matched bootstrap class label.
        /// </summary>
        private static int[] MatchClusters(int[] origAssign, int[] bootAssign, int[] bootIdx, int n, int K)
        {
            // For each original cluster, finds the bootstrap label whose members, mapped back to
            // original ids, overlap it most by Jaccard.
            int[] matchMap = new int[K];

            // Compute Jaccard for each (orig cluster, boot cluster) pair
            for (int c = 0; c < K; c++)
            {
                var origSet = new HashSet<int>();
                for (int i = 0; i < n; i++) if (origAssign[i] == c) origSet.Add(i);

                double best = -1;
                int bestB = 0;
                for (int g = 0; g < K; g++)
                {
                    var bootSet = new HashSet<int>();
                    for (int i = 0; i < n; i++) if (bootAssign[i] == g) bootSet.Add(bootIdx[i]);

                    int inter = 0;
                    foreach (int id in origSet) if (bootSet.Contains(id)) inter++;
                    int union = origSet.Count + bootSet.Count - inter;
                    double jac = union > 0 ? (double)inter / union : 0;
                    // The strict comparison keeps the lower boot label on ties. Starting at −1
                    // makes sure a label is chosen even when every Jaccard is 0.
                    if (jac > best) { best = jac; bestB = g; }
                }
                // The mapping is not forced to be one-to-one, so two original clusters can match
                // the same boot label.
                matchMap[c] = bestB;
            }

            return matchMap;
        }

        /// <summary>
        /// Builds one paragraph from fields already on the result. It must run after ClusterCounts,
        /// BetweenTotalRatio and SilhouetteScore are set.
        /// </summary>
        private static string GenerateAPA(KMeansClusteringResult result, KMeansClusteringParameter parameter, int n, int K, int numFeatures)
        {
            string varNames = string.Join(", ", result.ColumnNames);
            string text = $"A K-means cluster analysis was performed on {n} observations across {numFeatures} variables ({varNames}) " +
                $"with K = {K} clusters";
            if (parameter.Standardize)
                text += " (variables were standardized prior to analysis)";
            // The restart count printed is the raw parameter value.
            text += $". The algorithm converged in {result.IterationsRun} iterations with {parameter.NRestarts} random restarts. ";
            text += $"The ratio of between-cluster to total sum of squares was {result.BetweenTotalRatio:F3}";
            if (K >= 2 && !double.IsNaN(result.SilhouetteScore))
                text += $", with a mean silhouette score of {result.SilhouetteScore:F3}";
            // Cluster sizes are taken from ClusterCounts.
            text += $". Cluster sizes ranged from {result.ClusterCounts.Min()} to {result.ClusterCounts.Max()}.";
            return text;
        }

        private static List<(string diagnostic, string result, string indicator)>
            GenerateAssumptionSummary(KMeansClusteringResult result, KMeansClusteringParameter parameter,
                                     int n, int K, int numFeatures)
        {
            var items = new List<(string, string, string)>();

            // Sample size
            int minRecommended = Math.Max((int)Math.Pow(2, numFeatures), 10 * K);
            // For example, 3 features and K = 4 give max(2³, 40) = 40, so N = 35 is flagged as a
            // warning.
            string sizeInd = n >= minRecommended ? "OK" : "WARNING";
            items.Add(sizeInd == "OK" ?
                ("Sample Size", "OK", $"N={n} >= {minRecommended} (recommended minimum)") :
                ("Sample Size", "WARNING", $"N={n} < {minRecommended} — results may be unreliable"));

            // Cluster balance
            double balanceRatio = (double)result.ClusterCounts.Max() / Math.Max(1, result.ClusterCounts.Min());
            // The divisor is floored at 1 so that an empty cluster does not divide by zero. For
            // example, sizes [50, 8] give a ratio of 6.3, which is a warning.
            items.Add(balanceRatio <= 5 ?
                ("Cluster Balance", "OK", $"Max/Min ratio = {balanceRatio:F1}") :
                ("Cluster Balance", "WARNING", $"Max/Min ratio = {balanceRatio:F1} — highly imbalanced clusters"));

            // Silhouette quality
            if (K >= 2)
            {
                // A silhouette of 0.5 or above is OK, 0.25 up to 0.5 is a warning, and anything
                // lower fails.
                string sil = result.SilhouetteScore >= 0.5 ? "OK" : (result.SilhouetteScore >= 0.25 ? "WARNING" : "FAIL");
                items.Add(("Silhouette Score", sil, $"{result.SilhouetteScore:F3}"));
            }

            // Stability
            if (result.BootstrapJaccard != null)
            {
                // A mean Jaccard of 0.75 or above is OK, 0.5 up to 0.75 is a warning, and anything
                // lower fails. This row is present only when stability was computed.
                string stab = result.MeanJaccardStability >= 0.75 ? "OK" : (result.MeanJaccardStability >= 0.5 ? "WARNING" : "FAIL");
                items.Add(("Bootstrap Stability", stab, $"Mean Jaccard = {result.MeanJaccardStability:F3}"));
            }

            // Standardization
            items.Add(parameter.Standardize ?
                ("Standardization", "OK", "Features standardized (z-scores)") :
                ("Standardization", "WARNING", "Features not standardized — scale differences may dominate"));

            return items;
        }

        private static List<(string metric, string value, string interpretation)>
            GenerateOmnibusSummary(KMeansClusteringResult result, int K)
        {
            var items = new List<(string, string, string)>();

            // Each row gives a metric, its value to four decimals and a fixed-threshold verdict.
            items.Add(("BSS / TSS", $"{result.BetweenTotalRatio:F4}",
                result.BetweenTotalRatio >= 0.5 ? "Good separation" : "Weak separation"));

            if (K >= 2)
            {
                items.Add(("Silhouette Score", $"{result.SilhouetteScore:F4}",
                    result.SilhouetteScore >= 0.5 ? "Strong structure" : (result.SilhouetteScore >= 0.25 ? "Reasonable structure" : "Weak/no structure")));
                items.Add(("Davies-Bouldin Index", $"{result.DaviesBouldinIndex:F4}",
                    result.DaviesBouldinIndex < 1.0 ? "Good separation" : "Overlapping clusters"));
                items.Add(("Dunn Index", $"{result.DunnIndex:F4}",
                    result.DunnIndex > 0.5 ? "Good separation" : "Possible overlap"));
            }

            if (result.BootstrapJaccard != null)
                items.Add(("Mean Jaccard Stability", $"{result.MeanJaccardStability:F4}",
                    result.MeanJaccardStability >= 0.75 ? "Stable" : (result.MeanJaccardStability >= 0.5 ? "Moderate" : "Unstable")));

            // Optimal K suggestions
            items.Add(("Gap Optimal K", $"{result.GapOptimalK}", ""));
            items.Add(("Silhouette Optimal K", $"{result.SilhouetteOptimalK}", ""));
            items.Add(("CH Optimal K", $"{result.CalinskiOptimalK}", ""));
            items.Add(("Elbow Optimal K", $"{result.ElbowOptimalK}", ""));
            items.Add(("Consensus Optimal K", $"{result.ConsensusOptimalK}", "Majority vote"));

            return items;
        }

        private static void GenerateReproductionCode(KMeansClusteringResult result, KMeansClusteringParameter parameter, int K)
        {
            // The column names are wrapped in double quotes to form the variable list in both
            // scripts.
            string varList = string.Join(", ", result.ColumnNames.Select(c => "\"" + c + "\""));

            // The R script scales the selected variables and passes the seed, K, restart count and
            // iteration limit from this run to kmeans.
            result.RCode = "# K-Means Clustering — R reproduction code\r\n" +
                "library(factoextra)\r\nlibrary(cluster)\r\n\r\n" +
                "# Select variables\r\n" +
                $"vars <- c({varList})\r\n" +
                "df_scaled <- scale(df[, vars])\r\n\r\n" +
                $"# K-Means\r\nset.seed({parameter.Seed})\r\n" +
                $"km <- kmeans(df_scaled, centers = {K}, nstart = {parameter.NRestarts}, iter.max = {parameter.MaxIterations})\r\n\r\n" +
                "# Validation\r\n" +
                "library(NbClust)\r\n" +
                "fviz_nbclust(df_scaled, kmeans, method = \"wss\")    # Elbow\r\n" +
                "fviz_nbclust(df_scaled, kmeans, method = \"silhouette\")  # Silhouette\r\n" +
                "fviz_nbclust(df_scaled, kmeans, method = \"gap_stat\")    # Gap\r\n\r\n" +
                "# Visualization\r\nfviz_cluster(km, data = df_scaled)\r\n" +
                "\r\n# Silhouette\r\nsil <- silhouette(km$cluster, dist(df_scaled))\r\nfviz_silhouette(sil)\r\n";

            // The Python script mirrors the R one with scikit-learn. Its elbow range runs from 2
            // up to max(3, MaxKToTest + 1).
            result.PythonCode = "# K-Means Clustering — Python reproduction code\r\n" +
                "import numpy as np\r\nimport pandas as pd\r\nfrom sklearn.cluster import KMeans\r\nfrom sklearn.preprocessing import StandardScaler\r\n" +
                "from sklearn.metrics import silhouette_score, davies_bouldin_score, calinski_harabasz_score\r\n\r\n" +
                "# Select variables\r\n" +
                $"vars = [{varList}]\r\nX = df[vars].values\r\nscaler = StandardScaler()\r\nX_scaled = scaler.fit_transform(X)\r\n\r\n" +
                $"# K-Means\r\nkm = KMeans(n_clusters={K}, n_init={parameter.NRestarts}, max_iter={parameter.MaxIterations},\r\n" +
                $"            random_state={parameter.Seed})\r\nlabels = km.fit_predict(X_scaled)\r\n\r\n" +
                "# Validation\r\n" +
                "print(f\"Silhouette Score: {silhouette_score(X_scaled, labels):.4f}\")\r\n" +
                "print(f\"Davies-Bouldin Index: {davies_bouldin_score(X_scaled, labels):.4f}\")\r\n" +
                "print(f\"Calinski-Harabasz Index: {calinski_harabasz_score(X_scaled, labels):.4f}\")\r\n\r\n" +
                "# Elbow & Silhouette over K\r\n" +
                "from yellowbrick.cluster import KElbowVisualizer, SilhouetteVisualizer\r\n" +
                $"visualizer = KElbowVisualizer(KMeans(random_state={parameter.Seed}), k=(2, {Math.Max(3, parameter.MaxKToTest + 1)}))\r\n" +
                "visualizer.fit(X_scaled)\r\nvisualizer.show()\r\n";
        }

        // Squared Euclidean distance
        private static double EuclideanDistanceSq(double[] a, double[] b, int dim)
        {
            // Only the first dim entries of each array are compared, so both arrays need at least
            // dim values.
            double sum = 0;
            for (int j = 0; j < dim; j++)
            {
                double diff = a[j] - b[j];
                sum += diff * diff;
            }
            return sum;
        }

        private static int CondensedIndex(int i, int j, int n)
        {
            // Maps the pair i < j to its slot in the row-by-row upper triangle. For n = 4,
            // (0,1)→0, (0,3)→2, (1,2)→3 and (2,3)→5. Callers must order the pair so that i < j.
            return i * (n - 1) - i * (i - 1) / 2 + (j - i - 1);
        }

        /// <summary>
        /// Computes the distances for all pairs i &lt; j as a flat upper-triangular array, indexed with CondensedIndex(i, j, n).
        /// </summary>
        private static double[] ComputePairwiseDistances(double[][] data, int n, int numFeatures)
        {
            // The pairs are filled in the same row-by-row order that CondensedIndex assumes.
            double[] dist = new double[n * (n - 1) / 2];
            int idx = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    dist[idx++] = Math.Sqrt(EuclideanDistanceSq(data[i], data[j], numFeatures));
                }
            }
            return dist;
        }

        private static double[] ComputeSilhouetteValues(double[][] data, int[] assignments, int n, int numFeatures, int K, double[] pairDist)
        {
            // Cluster sums are gathered in one pass over the other points, so each observation
            // costs O(n) instead of O(n·K).
            double[] silValues = new double[n];
            double[] partDist = new double[K];
            int[] partCount = new int[K];

            for (int i = 0; i < n; i++)
            {
                // The per-cluster accumulators are reused across observations, so they are cleared
                // each time.
                System.Array.Clear(partDist, 0, K);
                System.Array.Clear(partCount, 0, K);
                int ci = assignments[i];

                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    // The cached pair is looked up with the smaller index first. Above the cache
                    // cap, the distance is recomputed instead.
                    double d = pairDist != null
                        ? pairDist[i < j ? CondensedIndex(i, j, n) : CondensedIndex(j, i, n)]
                        : Math.Sqrt(EuclideanDistanceSq(data[i], data[j], numFeatures));
                    int cj = assignments[j];
                    partDist[cj] += d;
                    partCount[cj]++;
                }

                // a is the mean distance to the other members of the observation's own cluster,
                // and 0 when it has no other members.
                double sa = partCount[ci] > 0 ? partDist[ci] / partCount[ci] : 0;

                // b is the smallest mean distance to any other cluster.
                double sb = double.MaxValue;
                for (int k = 0; k < K; k++)
                {
                    if (k == ci) continue;
                    double dist = partDist[k];
                    if (partCount[k] > 0) dist /= partCount[k];
                    if (dist < sb) sb = dist;
                }

                double maxAB = Math.Max(sa, sb);
                // For example, a = 1 and b = 3 give (3 − 1) / 3 ≈ 0.667. The value is 0 when both
                // a and b are 0.
                silValues[i] = maxAB > 0 ? (sb - sa) / maxAB : 0;
            }
            return silValues;
        }

        private static double Percentile(List<double> sorted, double p)
        {
            // An empty list gives 0, and a single value is returned as is.
            if (sorted.Count == 0) return 0;
            if (sorted.Count == 1) return sorted[0];
            // Interpolates linearly between sorted neighbours. For example, [1, 2, 3, 4] at p =
            // 0.25 gives index 0.75 and 1·0.25 + 2·0.75 = 1.75, and the median gives 2.5.
            double index = p * (sorted.Count - 1);
            int low = (int)Math.Floor(index);
            int high = low + 1;
            double weight = index - low;
            if (high >= sorted.Count) return sorted[low];
            return sorted[low] * (1 - weight) + sorted[high] * weight;
        }

        /// <summary>
        /// Recalculate all cluster metrics after manual reassignment.
        /// </summary>
        public static void RecalculateMetrics(KMeansClusteringResult result)
        {
            // PlotData holds the data in the original units, so after this call centroids and SS
            // stay in the original units.
            double[][] plotData = result.PlotData;
            // Only the fields set below are refreshed. Davies-Bouldin, Dunn, stability, profiles,
            // PAM and the plot lists keep their earlier values.
            int n = plotData.Length;
            int numFeatures = result.NumFeatures;
            // K comes from the length of Centroids, so callers must first size Centroids to the
            // new label count, as MergeClusters and SplitCluster do.
            int K = result.Centroids.Length;

            // Recalculate centroids from current assignments
            int[] clusterCounts = new int[K];
            double[][] newCentroids = new double[K][];
            for (int k = 0; k < K; k++) newCentroids[k] = new double[numFeatures];

            for (int i = 0; i < n; i++)
            {
                int c = result.Assignments[i];
                clusterCounts[c]++;
                for (int j = 0; j < numFeatures; j++)
                    newCentroids[c][j] += plotData[i][j];
            }

            for (int k = 0; k < K; k++)
            {
                // A cluster left with no members gets a zero centroid.
                result.Centroids[k] = new double[numFeatures];
                if (clusterCounts[k] > 0)
                    for (int j = 0; j < numFeatures; j++)
                        result.Centroids[k][j] = newCentroids[k][j] / clusterCounts[k];
            }

            result.ClusterCounts = clusterCounts;

            // Recalculate SS
            result.WithinClusterSS = new double[K];
            result.DistanceToCentroid = new double[n];
            for (int i = 0; i < n; i++)
            {
                int c = result.Assignments[i];
                double d = EuclideanDistanceSq(plotData[i], result.Centroids[c], numFeatures);
                result.WithinClusterSS[c] += d;
                result.DistanceToCentroid[i] = Math.Sqrt(d);
            }
            result.TotalWithinSS = result.WithinClusterSS.Sum();

            // The grand mean and TSS are recomputed from PlotData, so the BSS/TSS ratio stays in
            // the original units.
            double[] grandMean = new double[numFeatures];
            for (int j = 0; j < numFeatures; j++)
            {
                double sum = 0;
                for (int i = 0; i < n; i++) sum += plotData[i][j];
                grandMean[j] = sum / n;
            }

            result.TotalSS = 0;
            for (int i = 0; i < n; i++)
                result.TotalSS += EuclideanDistanceSq(plotData[i], grandMean, numFeatures);
            result.BetweenClusterSS = result.TotalSS - result.TotalWithinSS;
            result.BetweenTotalRatio = result.TotalSS > 0 ? result.BetweenClusterSS / result.TotalSS : 0;

            // Recalculate silhouette
            if (K >= 2)
            {
                // Silhouette is recomputed directly on PlotData without the pairwise cache,
                // costing O(n²·K) distance evaluations.
                result.SilhouetteValues = new double[n];
                for (int i = 0; i < n; i++)
                {
                    int ci = result.Assignments[i];
                    double a = 0;
                    int aCount = 0;
                    double minB = double.MaxValue;

                    for (int j = 0; j < n; j++)
                    {
                        if (j == i) continue;
                        if (result.Assignments[j] == ci)
                        {
                            a += Math.Sqrt(EuclideanDistanceSq(plotData[i], plotData[j], numFeatures));
                            aCount++;
                        }
                    }
                    a = aCount > 0 ? a / aCount : 0;

                    for (int k = 0; k < K; k++)
                    {
                        if (k == ci) continue;
                        double b = 0;
                        int bCount = 0;
                        for (int j = 0; j < n; j++)
                        {
                            if (result.Assignments[j] == k)
                            {
                                b += Math.Sqrt(EuclideanDistanceSq(plotData[i], plotData[j], numFeatures));
                                bCount++;
                            }
                        }
                        if (bCount > 0) b /= bCount;
                        if (b < minB) minB = b;
                    }

                    double maxAB = Math.Max(a, minB);
                    result.SilhouetteValues[i] = maxAB > 0 ? (minB - a) / maxAB : 0;
                }
                result.SilhouetteScore = result.SilhouetteValues.Average();
            }

            // Recalculate PCA centroids if PCA scores exist
            if (result.PCAScores != null && result.PCACentroids != null)
            {
                // The PCA centroids become the mean of each cluster's stored scores, keeping the
                // stored score count per row. An empty cluster stays at 0.
                int nPC = result.PCAScores.GetLength(1);
                result.PCACentroids = new double[K, nPC];
                for (int k = 0; k < K; k++)
                {
                    int pCount = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (result.Assignments[i] == k)
                        {
                            for (int p = 0; p < nPC; p++)
                                result.PCACentroids[k, p] += result.PCAScores[i, p];
                            pCount++;
                        }
                    }
                    if (pCount > 0)
                        for (int p = 0; p < nPC; p++)
                            result.PCACentroids[k, p] /= pCount;
                }
            }
        }

        /// <summary>
        /// merge two clusters by reassigning all members of cluster B to cluster A,
        /// rebuilding the cluster metrics and decrementing the label space.
        /// </summary>
        public static void MergeClusters(KMeansClusteringResult result, int clusterA, int clusterB)
        {
            // Labels must lie in 0..K−1, and clusterB's members are absorbed into clusterA.
            int n = result.Assignments.Length;
            int K = result.Centroids.Length;

            // Reassign B's members to A
            for (int i = 0; i < n; i++)
                if (result.Assignments[i] == clusterB) result.Assignments[i] = clusterA;

            // Compact cluster labels to fill the gap left by B
            int newK = K - 1;
            // Labels above B shift down by one. For example, with K = 4, merging A = 3 and B = 1
            // turns labels 2 and 3 into 1 and 2, and A's members move along with it.
            for (int i = 0; i < n; i++)
                if (result.Assignments[i] > clusterB)
                    result.Assignments[i]--;

            // Resize centroid entries for the reduced cluster count
            result.Centroids = new double[newK][];
            // Centroids is reallocated with newK empty rows because RecalculateMetrics reads K
            // from its length.
            for (int k = 0; k < newK; k++)
                result.Centroids[k] = new double[result.NumFeatures];

            // Recalculate all metrics from plot data with new assignments
            RecalculateMetrics(result);
        }

        /// <summary>
        /// split a cluster by running local 2-means on its members only,
        /// using the same seed for deterministic re-run. The result is placed
        /// as a newly added label (cluster list grows by 1).
        /// </summary>
        public void SplitCluster(KMeansClusteringResult result, int cluster, int seed = 42)
        {
            // Takes n, the feature count and K from the result.
            int n = result.Assignments.Length;
            int numFeatures = result.NumFeatures;
            int K = result.Centroids.Length;

            List<int> members = new List<int>();
            for (int i = 0; i < n; i++)
                if (result.Assignments[i] == cluster) members.Add(i);

            // A cluster with fewer than two members cannot be split, so the result is left
            // unchanged.
            if (members.Count < 2) return;

            double[][] subsetData = new double[members.Count][];
            // The subset rows reference PlotData's row arrays, which is possible because Lloyd
            // only reads its input rows.
            for (int i = 0; i < members.Count; i++)
                subsetData[i] = result.PlotData[members[i]];

            Random rng = new Random(seed);
            // 2-means runs with at most 100 iterations, seeded so that the same seed gives the
            // same split.
            var (subCentroids, subAssignments, _) = RunLloyd(subsetData, 2, members.Count, numFeatures, 100, rng);

            // Members of sub-cluster 1 get the new label K, and members of sub-cluster 0 keep the
            // original label.
            int newLabel = K;
            for (int i = 0; i < members.Count; i++)
            {
                if (subAssignments[i] == 1)
                    result.Assignments[members[i]] = newLabel;
            }

            // Expand centroids array to K+1
            result.Centroids = new double[K + 1][];
            // Centroids grows to K + 1 empty rows so that RecalculateMetrics sees the new label
            // count.
            for (int k = 0; k <= K; k++) result.Centroids[k] = new double[numFeatures];

            RecalculateMetrics(result);
        }

    }
}
