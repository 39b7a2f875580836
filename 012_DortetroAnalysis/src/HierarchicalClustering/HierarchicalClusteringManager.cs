using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MathNet.Numerics.LinearAlgebra;

using Microsoft.Extensions.Logging;

using Dortetro.Analysis.ClusterValidation;
using Dortetro.Analysis.Logging;

using Dortetro.GraphicPlots.DendrogramPlot;

namespace Dortetro.Analysis.HierarchicalClustering
{
	/// <summary>
	/// Manages agglomerative hierarchical cluster analysis with validation statistics,
	/// R/Python reproduction code, and summary evaluation.
	/// </summary>
	public class HierarchicalClusteringManager
	{

		#region Consts and private fields

		private const int MaxBootstrapDistanceCacheObservations = 4096;

		private static readonly ILogger<HierarchicalClusteringManager> _logger = LogHost.For<HierarchicalClusteringManager>();
	#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="HierarchicalClusteringManager"/> class.
		/// </summary>
		public HierarchicalClusteringManager()
		{

		}
		#endregion


		/// <summary>
		/// Performs agglomerative hierarchical clustering on multivariate data.
		/// </summary>
		/// <param name="parameter">Analysis parameters containing feature columns, linkage method, and distance metric.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>Hierarchical clustering results including dendrogram and cluster statistics.</returns>
		public HierarchicalClusteringResult PerformHierarchicalClustering(
			HierarchicalClusteringParameter parameter,
			CancellationToken cancellationToken = default)
		{
			HierarchicalClusteringResult result = new HierarchicalClusteringResult();

			int numFeatures = parameter.FeatureColumns.Count;
			if (numFeatures == 0)
			{
				return result;
			}

			int n = parameter.FeatureColumns[0].Count;
			if (n < 2)
			{
				return result;
			}

			// Build data array [n][numFeatures]
			double[][] data = new double[n][];
			for (int i = 0; i < n; i++)
			{
				data[i] = new double[numFeatures];
				for (int j = 0; j < numFeatures; j++)
				{
					data[i][j] = parameter.FeatureColumns[j][i];
				}
			}

			// Z-score standardization
			if (parameter.Standardize)
			{
				double[] colMean = new double[numFeatures];
				double[] colStd = new double[numFeatures];

				for (int j = 0; j < numFeatures; j++)
				{
					double sum = 0.0;
					for (int i = 0; i < n; i++)
					{
						sum += data[i][j];
					}
					colMean[j] = sum / n;

					double sumSq = 0.0;
					for (int i = 0; i < n; i++)
					{
						double diff = data[i][j] - colMean[j];
						sumSq += diff * diff;
					}
					// This uses the sample SD with an n-1 divisor. n >= 2 is already guaranteed
					// above, so the fallback to 1.0 never runs here.
					colStd[j] = (n > 1) ? Math.Sqrt(sumSq / (n - 1)) : 1.0;

					// A constant column would divide by zero. Using SD 1 leaves it centred at 0,
					// so it adds nothing to the distances.
					if (colStd[j] < 1e-15)
					{
						colStd[j] = 1.0;
					}
				}

				for (int i = 0; i < n; i++)
				{
					for (int j = 0; j < numFeatures; j++)
					{
						data[i][j] = (data[i][j] - colMean[j]) / colStd[j];
					}
				}
			}

			// Build labels
			string[] labels = new string[n];
			for (int i = 0; i < n; i++)
			{
				// Labels are 1-based strings for display, whereas CutDendrogram and the cophenetic
				// code use 0-based observation indices.
				labels[i] = (i + 1).ToString(CultureInfo.InvariantCulture);
			}

			// Perform hierarchical clustering
			DendrogramLinkage linkage = DendrogramLinkage.Compute(
				data, labels, parameter.LinkageMethod, parameter.DistanceMetric);

			// Store linkage results
			result.LinkageMatrix = linkage.LinkageMatrix;
			result.Labels = labels;
			result.ColumnNames = parameter.ColumnNames.ToArray();

			int K;
			if (parameter.CutDistance.HasValue)
			{
				// Cut-height mode: cut tree at specified cophenetic distance threshold
				// Count merges above the cut height to determine K
				double cutHeight = parameter.CutDistance.GetValueOrDefault();
				double[][] linkageMatrix = linkage.LinkageMatrix;
				if (linkageMatrix is not null && linkageMatrix.Length > 0)
				{
					int numMergesAbove = 0;
					for (int i = 0; i < linkageMatrix.Length; i++)
					{
						// K = (merges strictly above the cut) + 1, because each such merge would
						// split one group into two. Example: merge heights {1, 2, 5, 9} with cut 4
						// gives 2 merges above and K=3. A merge exactly at the cut height counts
						// as below.
						if (linkageMatrix[i].Length >= 3 && linkageMatrix[i][2] > cutHeight)
						{
							numMergesAbove++;
						}
					}
					K = Math.Max(1, Math.Min(numMergesAbove + 1, n));
				}
				else
				{
					// With no merges the cut height cannot be used, so the requested cluster count
					// is used instead.
					K = Math.Max(0, Math.Min(parameter.NumberOfClusters, n));
				}
			}
			else
			{
				// K-cluster mode
				K = Math.Max(0, Math.Min(parameter.NumberOfClusters, n));
			}

			result.NumberOfClusters = K;

			// Cut dendrogram into K clusters using proper dendrogram merge traversal
			if (K > 0 && linkage.LinkageMatrix.Length > 0)
			{
				result.Assignments = CutDendrogram(linkage.LinkageMatrix, n, K);

				// Count cluster sizes
				result.ClusterCounts = new int[K];
				for (int i = 0; i < n; i++)
				{
					int c = result.Assignments[i] - 1; // Assignments are 1-based
					if (c >= 0 && c < K)
					{
						result.ClusterCounts[c]++;
					}
				}
			}

			// Store raw data for member list display
			result.RawData = data;

			// Extract merge distances from linkage matrix
			int numMerges = linkage.LinkageMatrix.Length;
			result.MergeDistances = new double[numMerges];
			for (int i = 0; i < numMerges; i++)
			{
				result.MergeDistances[i] = linkage.LinkageMatrix[i][2];
			}

			// Compute cophenetic correlation coefficient
			// Build cophenetic distance matrix from linkage tree
			// Linkage matrix col 2 contains cophenetic distances at each merge.
			// Traverse the merge tree: each original observation is a leaf node.
			// For observations i,j merged at height h, coph_dist(i,j) = h.

			// Build original Euclidean pairwise distances (condensed, for correlation)
			double[] origDist = new double[n * (n - 1) / 2];
			double[] copheneticDist = new double[n * (n - 1) / 2];
			int pairIdx = 0;

			// Build cophenetic distance matrix via tree traversal
			double[,] copMatrix = ComputeCopheneticDistances(linkage.LinkageMatrix, n);

			for (int i = 0; i < n; i++)
			{
				for (int j = i + 1; j < n; j++)
				{
					// Original Euclidean distance
					double sumSq = 0.0;
					for (int f = 0; f < numFeatures; f++)
					{
						double diff = data[i][f] - data[j][f];
						sumSq += diff * diff;
					}
					origDist[pairIdx] = Math.Sqrt(sumSq);

					// copMatrix is symmetric, so reading only the upper triangle i<j matches the
					// CondensedIndex order used by ComputeMeanSilhouetteCondensed.
					copheneticDist[pairIdx] = copMatrix[i, j];
					pairIdx++;
				}
			}

			// Pearson correlation between original and cophenetic distances
			if (pairIdx > 1)
			{
				double meanOrig = Enumerable.Average(origDist);
				double meanCoph = Enumerable.Average(copheneticDist);
				double num = 0.0, denOrig = 0.0, denCoph = 0.0;
				for (int p = 0; p < pairIdx; p++)
				{
					double d1 = origDist[p] - meanOrig;
					double d2 = copheneticDist[p] - meanCoph;
					num += d1 * d2;
					denOrig += d1 * d1;
					denCoph += d2 * d2;
				}
				double den = Math.Sqrt(denOrig) * Math.Sqrt(denCoph);
				result.CopheneticCorrelation = (den > 0) ? num / den : 0.0;
			}

			// Compute AgglomerativeCoefficient
			{
				// AC = 1 - (1/n) * sum(f_k)
				// where f_k = cophenetic distance where observation k first joins a cluster
				// For the original observation nodes (index < n), f_k = the linkage matrix distance at which
				// each observation was first merged — this equals the cophenetic distance to its nearest neighbor.
				// Normalized: f_k / max_dist where max_dist = max linkage distance.

				double maxLinkageDist = (numMerges > 0) ? linkage.LinkageMatrix[numMerges - 1][2] : 1.0;
				if (maxLinkageDist <= 0.0)
				{
					maxLinkageDist = 1.0;
				}

				double[] fk = new double[n];
				bool[] fkSet = new bool[n];
				for (int s = 0; s < numMerges; s++)
				{
					int child1 = (int)linkage.LinkageMatrix[s][0];
					int child2 = (int)linkage.LinkageMatrix[s][1];
					double dist = linkage.LinkageMatrix[s][2];
					// The first row that names an observation is the height at which it first
					// joins. Example: leaf heights {1, 1, 4} with max 8 give AC = 1 - (0.125 +
					// 0.125 + 0.5)/3 = 0.75.
					if (child1 < n && !fkSet[child1])
					{
						fk[child1] = dist;
						fkSet[child1] = true;
					}
					if (child2 < n && !fkSet[child2])
					{
						fk[child2] = dist;
						fkSet[child2] = true;
					}
				}

				double sumFk = 0.0;
				for (int i = 0; i < n; i++)
				{
					sumFk += fk[i] / maxLinkageDist;
				}
				result.AgglomerativeCoefficient = 1.0 - sumFk / n;
			}

			// Compute per-observation silhouette values for the selected K (if K>=2)
			if (K >= 2 && result.Assignments is not null)
			{
				ComputeSilhouette(data, result.Assignments, n, numFeatures, K, result);
			}

			// Inconsistency coefficient — opt-in
			if (parameter.ComputeInconsistency)
			{
				result.InconsistencyCoefficients = ComputeInconsistency(linkage.LinkageMatrix, n, numMerges);
			}

			// Optimal cut K — compute gap between consecutive merge heights.
			// Gap before merge[s] = LinkageMatrix[s][2] - LinkageMatrix[s-1][2], for s=1..numMerges-1.
			// The cut height must be STRICTLY between the heights of the last merge below it and the
			// first merge above it; placing it exactly on a merge height leaves the dendrogram
			// un-snipped at that point. The K-clusters produced by a horizontal slice at a height
			// strictly in that gap equal numMerges − s when s is the gap position (1..numMerges−1).
			if (numMerges >= 2)
			{
				double maxGap = 0.0;
				// If every gap is 0 (all heights equal), this default keeps the last gap, which
				// corresponds to K=2.
				int bestMergeIdx = numMerges - 2;
				for (int s = 0; s < numMerges - 1; s++)
				{
					double gap = linkage.LinkageMatrix[s + 1][2] - linkage.LinkageMatrix[s][2];
					if (gap > maxGap)
					{
						maxGap = gap;
						bestMergeIdx = s;
					}
				}
				double lower = linkage.LinkageMatrix[bestMergeIdx][2];
				double upper = linkage.LinkageMatrix[bestMergeIdx + 1][2];
				result.OptimalCutHeight = (lower + upper) / 2.0;
				// A gap after row s means s+1 merges lie below the cut, so n-(s+1) clusters
				// remain. Example: n=10 with the largest gap after row 2 gives K=7.
				result.OptimalCutK = n - bestMergeIdx - 1;
				// K=1 is never reported, because a one-cluster cut is not useful as a suggestion.
				if (result.OptimalCutK < 2)
				{
					result.OptimalCutK = 2;
				}
			}

			// Per-K sweep metrics (Gap statistic, Silhouette)
			int maxK = Math.Min(parameter.MaxKToTest, n - 1);
			if (maxK < 2)
			{
				maxK = 2;
			}

			// Per-K silhouette for K=1..maxK
			result.SilhouettePerK = new double[maxK];
			double[] sweepGrandMean = new double[numFeatures];
			for (int f = 0; f < numFeatures; f++)
			{
				double sum = 0.0;
				for (int i = 0; i < n; i++)
				{
					sum += data[i][f];
				}
				sweepGrandMean[f] = sum / n;
			}

			// Total sum of squares for the whole data (W in gap statistic)
			double totalSS = 0.0;
			for (int i = 0; i < n; i++)
			{
				totalSS += EuclideanDistanceSq(data[i], sweepGrandMean, numFeatures);
			}

			// Per-feature min/max for uniform reference distribution
			double[] colMin = new double[numFeatures];
			double[] colMax = new double[numFeatures];
			for (int f = 0; f < numFeatures; f++)
			{
				// These are the bounds of the uniform reference box for the gap statistic. A
				// constant feature gives width 0, so every reference value equals its minimum.
				colMin[f] = double.MaxValue;
				colMax[f] = double.MinValue;
				for (int i = 0; i < n; i++)
				{
					if (data[i][f] < colMin[f])
					{
						colMin[f] = data[i][f];
					}
					if (data[i][f] > colMax[f])
					{
						colMax[f] = data[i][f];
					}
				}
			}

			// Gap statistic — per-K
			// Generate uniform reference data and compute dispersion
			if (parameter.ComputeGapStatistic)
			{
				int B = 20; // Number of reference datasets (reduced for performance)
				result.GapValues = new double[maxK];
				result.GapSE = new double[maxK];

				for (int k = 1; k <= maxK; k++)
				{
					cancellationToken.ThrowIfCancellationRequested();

					// Compute W for observed data at this K
					int[] assignK = (k > 1) ? CutDendrogram(linkage.LinkageMatrix, n, k) : null;
					double obsSS = 0.0;
					if (assignK is not null)
					{
						double[][] centroidsK = ComputeCentroids(data, assignK, n, numFeatures, k);
						for (int i = 0; i < n; i++)
						{
							obsSS += EuclideanDistanceSq(data[i], centroidsK[assignK[i] - 1], numFeatures);
						}
					}
					else
					{
						obsSS = totalSS;
					}

					// log(0) would be -infinity. A zero dispersion, for example when every point
					// is its own cluster or duplicated, is mapped to 0 instead.
					double logWk = (obsSS > 0) ? Math.Log(obsSS) : 0.0;

					// Silhouette at this K
					if (k >= 2 && assignK is not null)
					{
						result.SilhouettePerK[k - 1] = ComputeMeanSilhouetteCondensed(origDist, assignK, n, k);
					}

					// Compute log W for B reference datasets in parallel (each B uses its own
					// RNG seeded by (k, b), so output is deterministic and matches serial mode)
					double[] logWkRef = new double[B];
					var parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };
					Parallel.For(0, B, parallelOptions, b =>
					{
						// The seed depends only on (k, b), so each parallel task is independent of
						// thread scheduling and the results are repeatable. Example: k=3, b=5
						// gives seed 6047.
						var rng = new Random(42 + 2000 * k + b);
						double[][] refData = new double[n][];
						for (int i = 0; i < n; i++)
						{
							refData[i] = new double[numFeatures];
							for (int f = 0; f < numFeatures; f++)
							{
								refData[i][f] = colMin[f] + rng.NextDouble() * (colMax[f] - colMin[f]);
							}
						}

						string[] refLabels = new string[n];
						for (int i = 0; i < n; i++)
						{
							// These reference labels are 0-based and never shown. They exist only
							// to satisfy Compute.
							refLabels[i] = i.ToString(CultureInfo.InvariantCulture);
						}

						DendrogramLinkage refLinkage = DendrogramLinkage.Compute(
							refData, refLabels, parameter.LinkageMethod, parameter.DistanceMetric);

						int[] refAssign = (k > 1) ? CutDendrogram(refLinkage.LinkageMatrix, n, k) : null;
						double refSS = 0.0;
						if (refAssign is not null)
						{
							double[][] refCentroids = ComputeCentroids(refData, refAssign, n, numFeatures, k);
							for (int i = 0; i < n; i++)
							{
								refSS += EuclideanDistanceSq(refData[i], refCentroids[refAssign[i] - 1], numFeatures);
							}
						}
						else
						{
							// The grand mean does not depend on i, yet it is recomputed for each
							// observation, so this branch costs O(n^2 * features).
							for (int i = 0; i < n; i++)
							{
								double[] mean = new double[numFeatures];
								for (int f = 0; f < numFeatures; f++)
								{
									double s = 0.0;
									for (int j = 0; j < n; j++)
									{
										s += refData[j][f];
									}
									mean[f] = s / n;
								}
								refSS += EuclideanDistanceSq(refData[i], mean, numFeatures);
							}
						}

						logWkRef[b] = (refSS > 0) ? Math.Log(refSS) : 0.0;
					});

					// Compute Gap(K) and SE from reference datasets
					double meanLogWkRef = Enumerable.Average(logWkRef);
					// This is the SD over the B reference log-dispersions with a B divisor,
					// inflated by sqrt(1 + 1/B) to account for simulation error. With B=20 the
					// factor is about 1.0247.
					double gapSE = Math.Sqrt(logWkRef.Sum(v => (v - meanLogWkRef) * (v - meanLogWkRef)) / B)
						* Math.Sqrt(1.0 + 1.0 / B);

					result.GapValues[k - 1] = meanLogWkRef - logWk;
					result.GapSE[k - 1] = gapSE;
				}

				// Find optimal K using tibshirani 1-SE rule
				result.GapOptimalK = maxK;
				for (int i = 0; i < maxK - 1; i++)
				{
					// Picks the smallest K with Gap(K) >= Gap(K+1) - SE(K+1). If no K qualifies,
					// maxK is kept.
					if (result.GapValues[i] >= result.GapValues[i + 1] - result.GapSE[i + 1])
					{
						result.GapOptimalK = i + 1;
						break;
					}
				}
			}

			// Silhouette optimal K (from the per-K values computed above)
			result.SilhouetteOptimalK = 2;
			double bestSilhouette = double.MinValue;
			// This starts at index 1 because index 0 is K=1, where the silhouette is undefined.
			// Ties keep the smaller K because the comparison is strict.
			for (int k = 1; k < maxK; k++) // K=2..maxK is index 1..maxK-1
			{
				if (result.SilhouettePerK[k] > bestSilhouette)
				{
					bestSilhouette = result.SilhouettePerK[k];
					result.SilhouetteOptimalK = k + 1;
				}
			}

			// CH and DB indices — compute only for the selected K (not maxK iterations)
			if (K >= 2 && result.Assignments is not null)
			{
				double[][] centroids = ComputeCentroids(data, result.Assignments, n, numFeatures, K);

				// Compute within-cluster and between-cluster sum of squares
				double totalW = 0.0;
				double totalB = 0.0;
				for (int i = 0; i < n; i++)
				{
					totalW += EuclideanDistanceSq(data[i], centroids[result.Assignments[i] - 1], numFeatures);
				}
				// Between SS = total SS - within SS. This decomposition holds because the
				// centroids are the cluster means of the same data.
				totalB = totalSS - totalW;

				// CH Index = (B/K-1) / (W/n-K)
				if (totalW > 0 && n > K)
				{
					// Calinski-Harabasz = (B/(K-1)) / (W/(n-K)). Example: B=60, W=20, n=12, K=3
					// gives 30/2.222 = 13.5. If W=0 or n=K the property keeps its default.
					result.CalinskiHarabaszIndex = (totalB / (K - 1)) / (totalW / (n - K));
				}

				// Davies-Bouldin Index (centroid-based)
				double[] withinClusterDist = new double[K];
				int[] clusterCount = new int[K];
				for (int i = 0; i < n; i++)
				{
					int c = result.Assignments[i] - 1;
					withinClusterDist[c] += Math.Sqrt(EuclideanDistanceSq(data[i], centroids[c], numFeatures));
					clusterCount[c]++;
				}
				for (int k = 0; k < K; k++)
				{
					if (clusterCount[k] > 0)
					{
						withinClusterDist[k] /= clusterCount[k];
					}
				}

				double dbSum = 0.0;
				for (int i = 0; i < K; i++)
				{
					double maxRatio = 0.0;
					for (int j = 0; j < K; j++)
					{
						if (j == i)
						{
							continue;
						}
						double betweenDist = Math.Sqrt(EuclideanDistanceSq(centroids[i], centroids[j], numFeatures));
						// Coincident centroids would divide by zero, so that pair is skipped
						// instead of counted as infinite.
						if (betweenDist > 0)
						{
							double ratio = (withinClusterDist[i] + withinClusterDist[j]) / betweenDist;
							if (ratio > maxRatio)
							{
								maxRatio = ratio;
							}
						}
					}
					dbSum += maxRatio;
				}
				result.DaviesBouldinIndex = dbSum / K;

				// Dunn Index — min inter-cluster distance / max intra-cluster distance
				double minInterDist = double.MaxValue;
				for (int c1 = 0; c1 < K; c1++)
				{
					for (int c2 = c1 + 1; c2 < K; c2++)
					{
						for (int i = 0; i < n; i++)
						{
							if (result.Assignments[i] - 1 == c1)
							{
								for (int j = 0; j < n; j++)
								{
									if (result.Assignments[j] - 1 == c2)
									{
										double d = Math.Sqrt(EuclideanDistanceSq(data[i], data[j], numFeatures));
										if (d < minInterDist)
										{
											minInterDist = d;
										}
									}
								}
							}
						}
					}
				}
				double maxIntraDist = 0.0;
				for (int c = 0; c < K; c++)
				{
					for (int i = 0; i < n; i++)
					{
						if (result.Assignments[i] - 1 == c)
						{
							for (int j = i + 1; j < n; j++)
							{
								if (result.Assignments[j] - 1 == c)
								{
									double d = Math.Sqrt(EuclideanDistanceSq(data[i], data[j], numFeatures));
									if (d > maxIntraDist)
									{
										maxIntraDist = d;
									}
								}
							}
						}
					}
				}
				// When every cluster is a singleton there is no intra-cluster spread, so the Dunn
				// index is reported as 0 instead of infinity.
				result.DunnIndex = (maxIntraDist > 0) ? minInterDist / maxIntraDist : 0.0;

				// Separation matrix — opt-in
				if (parameter.ShowSeparationMatrix)
				{
					result.SeparationMatrix = new double[K, K];
					for (int c1 = 0; c1 < K; c1++)
					{
						for (int c2 = c1 + 1; c2 < K; c2++)
						{
							double dist = Math.Sqrt(EuclideanDistanceSq(centroids[c1], centroids[c2], numFeatures));
							result.SeparationMatrix[c1, c2] = dist;
							result.SeparationMatrix[c2, c1] = dist;
						}
					}
				}

				// Per-point distance to centroid
				result.DistanceToCentroid = new double[n];
				for (int i = 0; i < n; i++)
				{
					result.DistanceToCentroid[i] = Math.Sqrt(
						EuclideanDistanceSq(data[i], centroids[result.Assignments[i] - 1], numFeatures));
				}

				// Mahalanobis distance — opt-in
				if (parameter.UseMahalanobis && numFeatures >= 2)
				{
					result.MahalanobisDistances = ComputeMahalanobisDistances(data, result.Assignments, centroids, n, numFeatures, K);
				}

				// Permutation-based feature importance (between-cluster SS variance explained per feature)
				if (parameter.ComputeFeatureImportance)
				{
					// This is the fraction of variance that lies between clusters with the
					// original data. Each feature's importance is how far that fraction drops when
					// only that feature is shuffled.
					double fullBetweenSS = (totalSS > 0) ? totalB / totalSS : 0.0;
					result.FeatureImportance = new double[numFeatures];
					int featurePermutations = 20;
					for (int f = 0; f < numFeatures; f++)
					{
						cancellationToken.ThrowIfCancellationRequested();
						double betweenSSSum = 0.0;
						for (int perm = 0; perm < featurePermutations; perm++)
						{
							// The seed is unique per (feature, permutation), so the shuffles are
							// reproducible. The following loop is a Fisher-Yates shuffle of the
							// row indices.
							Random permRng = new Random(8042 + f * featurePermutations + perm);
							double[][] pData = new double[n][];
							int[] idx = Enumerable.Range(0, n).ToArray();
							for (int i = n - 1; i > 0; i--)
							{
								int j = permRng.Next(i + 1);
								(idx[i], idx[j]) = (idx[j], idx[i]);
							}
							for (int i = 0; i < n; i++)
							{
								pData[i] = new double[numFeatures];
								Array.Copy(data[i], pData[i], numFeatures);
								pData[i][f] = data[idx[i]][f];
							}
							double[] pGrand = new double[numFeatures];
							for (int fd = 0; fd < numFeatures; fd++)
							{
								double s = 0.0;
								for (int i = 0; i < n; i++)
								{
									s += pData[i][fd];
								}
								pGrand[fd] = s / n;
							}
							double pTotalSS = 0.0;
							for (int i = 0; i < n; i++)
							{
								pTotalSS += EuclideanDistanceSq(pData[i], pGrand, numFeatures);
							}
							double pTotalWithin = 0.0;
							for (int i = 0; i < n; i++)
							{
								// The centroids and assignments from the original data are
								// deliberately kept, so the measure shows how much the fixed
								// clustering still explains once the feature is scrambled.
								pTotalWithin += EuclideanDistanceSq(pData[i], centroids[result.Assignments[i] - 1], numFeatures);
							}
							double pBetweenSS = pTotalSS - pTotalWithin;
							betweenSSSum += (pTotalSS > 0) ? pBetweenSS / pTotalSS : 0.0;
						}
						betweenSSSum /= featurePermutations;
						// Random shuffles can increase the fraction explained, so negative drops
						// are clamped to 0.
						result.FeatureImportance[f] = Math.Max(0.0, fullBetweenSS - betweenSSSum);
					}
				}

				// Within-cluster Pearson correlation matrices — opt-in
				if (parameter.ShowWithinClusterCorrelations && numFeatures >= 2)
				{
					result.WithinClusterCorrelations = new List<double[,]>();
					for (int c = 0; c < K; c++)
					{
						List<int> clusterIndices = new List<int>();
						for (int i = 0; i < n; i++)
						{
							if (result.Assignments[i] - 1 == c)
							{
								clusterIndices.Add(i);
							}
						}

						double[,] corrMatrix = new double[numFeatures, numFeatures];
						// Clusters with 2 or fewer members leave an all-zero matrix, including a
						// zero diagonal.
						if (clusterIndices.Count > 2)
						{
							// Compute means and stds for this cluster
							double[] mean = new double[numFeatures];
							double[] std = new double[numFeatures];
							int nc = clusterIndices.Count;
							for (int f = 0; f < numFeatures; f++)
							{
								double sum = 0.0;
								foreach (int i in clusterIndices)
								{
									sum += data[i][f];
								}
								mean[f] = sum / nc;

								double sumSq = 0.0;
								foreach (int i in clusterIndices)
								{
									double d = data[i][f] - mean[f];
									sumSq += d * d;
								}
								std[f] = Math.Sqrt(sumSq / (nc - 1));
								// A constant feature within the cluster gets SD 1. Its covariance
								// is 0, so its correlations come out as 0 instead of NaN.
								if (std[f] < 1e-15)
								{
									std[f] = 1.0;
								}
							}

							// Compute Pearson correlation for each feature pair
							for (int f1 = 0; f1 < numFeatures; f1++)
							{
								corrMatrix[f1, f1] = 1.0;
								for (int f2 = f1 + 1; f2 < numFeatures; f2++)
								{
									double cov = 0.0;
									foreach (int i in clusterIndices)
									{
										cov += (data[i][f1] - mean[f1]) * (data[i][f2] - mean[f2]);
									}
									double r = cov / ((nc - 1) * std[f1] * std[f2]);
									corrMatrix[f1, f2] = r;
									corrMatrix[f2, f1] = r;
								}
							}
						}
						result.WithinClusterCorrelations.Add(corrMatrix);
					}
				}

				// Extended cluster profiles: quartiles, skewness, z-scores — opt-in
				if (parameter.ShowExtendedProfiles)
				{
					// Grand-mean per feature for z-score computation
					double[] grandMean = new double[numFeatures];
					double[] grandStd = new double[numFeatures];
					for (int f = 0; f < numFeatures; f++)
					{
						double sum = 0.0;
						for (int i = 0; i < n; i++)
						{
							// Profiles use the raw feature values, not standardized data, so their
							// means and quantiles are in the original units.
							sum += parameter.FeatureColumns[f][i];
						}
						grandMean[f] = sum / n;
						double sumSq = 0.0;
						for (int i = 0; i < n; i++)
						{
							double d = parameter.FeatureColumns[f][i] - grandMean[f];
							sumSq += d * d;
						}
						grandStd[f] = (n > 1) ? Math.Sqrt(sumSq / (n - 1)) : 1.0;
						if (grandStd[f] < 1e-15)
						{
							grandStd[f] = 1.0;
						}
					}

					result.ExtendedProfiles = new List<List<(double Mean, double Std, double Median, double IQR, double Skewness, double ZScore)>>();
					for (int c = 0; c < K; c++)
					{
						var clusterProfile = new List<(double Mean, double Std, double Median, double IQR, double Skewness, double ZScore)>();
						for (int f = 0; f < numFeatures; f++)
						{
							// Collect values for this cluster and feature
							var values = new List<double>();
							for (int i = 0; i < n; i++)
							{
								if (result.Assignments[i] - 1 == c)
								{
									values.Add(parameter.FeatureColumns[f][i]);
								}
							}

							if (values.Count == 0)
							{
								clusterProfile.Add((0, 0, 0, 0, 0, 0));
								continue;
							}

							double mean = values.Average();
							double std = values.Count > 1
								? Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1))
								: 0.0;

							values.Sort();
							double median = Percentile(values, 0.5);
							double iqr = Percentile(values, 0.75) - Percentile(values, 0.25);

							// Skewness
							double skewness = ClusterProfileMoments.SampleSkewness(values);

							// Z-score: (cluster mean - grand mean) / grand std
							double zScore = (grandStd[f] > 1e-15)
								? (mean - grandMean[f]) / grandStd[f]
								: 0.0;

							clusterProfile.Add((mean, std, median, iqr, skewness, zScore));
						}
						result.ExtendedProfiles.Add(clusterProfile);
					}
				}

				// Cluster stability — bootstrap Jaccard similarity (opt-in)
				if (parameter.ComputeStability)
				{
					int numBootstraps = 20;
					result.BootstrapJaccard = new double[K];
					double[][] jaccardPerBoot = new double[numBootstraps][];

					// Precompute original cluster memberships (read-only inside parallel loop)
					HashSet<int>[] origSets = new HashSet<int>[K];
					for (int k = 0; k < K; k++)
					{
						origSets[k] = new HashSet<int>();
						for (int i = 0; i < n; i++)
						{
							if (result.Assignments[i] - 1 == k)
							{
								origSets[k].Add(i);
							}
						}
					}

					// Precompute original pairwise distance matrix once for non-Mahalanobis metrics.
					// For Mahalanobis, per-resample recomputation is still needed.
					double[][] baseDist = null;
					// A cached full distance matrix costs n^2 doubles, which is about 134 MB at
					// 4096. Above that limit, or for Mahalanobis, each resample recomputes from
					// the data.
					if (parameter.DistanceMetric != DistanceMetric.Mahalanobis && n <= MaxBootstrapDistanceCacheObservations)
					{
						baseDist = DendrogramLinkage.ComputePairwiseDistanceMatrix(data, parameter.DistanceMetric);
					}

					var stabilityParallelOptions = new ParallelOptions { CancellationToken = cancellationToken };
					Parallel.For(0, numBootstraps, stabilityParallelOptions, b =>
					{
						var rng = new Random(5042 + b);
						int[] bootstrapIndices = new int[n];
						for (int i = 0; i < n; i++)
						{
							// Sampling with replacement means duplicates are expected and some
							// observations are left out.
							bootstrapIndices[i] = rng.Next(n);
						}

						DendrogramLinkage bootstrapLinkage;
						if (baseDist is not null)
						{
							double[][] subDist = new double[n][];
							for (int i = 0; i < n; i++)
							{
								subDist[i] = new double[n];
								double[] srcRow = baseDist[bootstrapIndices[i]];
								for (int j = 0; j < n; j++)
								{
									// The resampled matrix is built by indexing the cached one, so
									// no distances are recomputed.
									subDist[i][j] = srcRow[bootstrapIndices[j]];
								}
							}
							bootstrapLinkage = DendrogramLinkage.ComputeFromDistances(subDist, null, parameter.LinkageMethod);
						}
						else
						{
							double[][] bootstrapData = new double[n][];
							string[] bootstrapLabels = new string[n];
							for (int i = 0; i < n; i++)
							{
								// Rows are shared by reference, not copied. Duplicated indices
								// point to the same array.
								bootstrapData[i] = data[bootstrapIndices[i]];
								bootstrapLabels[i] = i.ToString(CultureInfo.InvariantCulture);
							}
							bootstrapLinkage = DendrogramLinkage.Compute(
								bootstrapData, bootstrapLabels, parameter.LinkageMethod, parameter.DistanceMetric);
						}

						int[] bootstrapAssignments = CutDendrogram(bootstrapLinkage.LinkageMatrix, n, K);

						jaccardPerBoot[b] = new double[K];
						HashSet<int>[] bootstrapSets = new HashSet<int>[K];
						for (int k = 0; k < K; k++)
						{
							bootstrapSets[k] = new HashSet<int>();
						}
						for (int i = 0; i < n; i++)
						{
							int c = bootstrapAssignments[i] - 1;
							if (c >= 0 && c < K)
							{
								// Sets hold original observation indices, so duplicates collapse
								// and the sets can be compared with origSets.
								bootstrapSets[c].Add(bootstrapIndices[i]);
							}
						}

						// Each original cluster is matched to its most similar bootstrap cluster
						// by Jaccard = |A∩B| / |A∪B|. Example: A={1,2,3}, B={2,3,4} gives 2/4 =
						// 0.5.
						for (int k = 0; k < K; k++)
						{
							double bestJaccard = 0.0;
							for (int v = 0; v < K; v++)
							{
								int intersection = 0;
								foreach (int idx in origSets[k])
								{
									if (bootstrapSets[v].Contains(idx))
									{
										intersection++;
									}
								}
								int union = origSets[k].Count + bootstrapSets[v].Count - intersection;
								double jaccard = (union > 0) ? (double)intersection / union : 0.0;
								if (jaccard > bestJaccard)
								{
									bestJaccard = jaccard;
								}
							}
							jaccardPerBoot[b][k] = bestJaccard;
						}
					});

					// Average across bootstraps per cluster
					for (int k = 0; k < K; k++)
					{
						double sum = 0.0;
						for (int b = 0; b < numBootstraps; b++)
						{
							sum += jaccardPerBoot[b][k];
						}
						result.BootstrapJaccard[k] = sum / numBootstraps;
					}

					result.MeanJaccardStability = result.BootstrapJaccard.Average();
				}

				// Silhouette plot data — per-Observation (cluster, silhouette) sorted for plotting
				if (parameter.ShowSilhouettePlotData && result.SilhouetteValues is not null)
				{
					var plotData = new List<(int Cluster, double Value)>();
					for (int i = 0; i < n; i++)
					{
						plotData.Add((result.Assignments[i], result.SilhouetteValues[i]));
					}
					// Sorted by cluster ascending, then by silhouette descending within each
					// cluster, which is the usual silhouette plot order.
					plotData.Sort((a, b) =>
					{
						int cCmp = a.Cluster.CompareTo(b.Cluster);
						if (cCmp != 0)
						{
							return cCmp;
						}
						return b.Value.CompareTo(a.Value);
					});
					result.SilhouettePlotData = plotData;
				}

				// Diagnostic plot data — (distanceToCentroid, silhouette, cluster) for scatter
				if (parameter.ShowDiagnosticPlotData && result.SilhouetteValues is not null)
				{
					result.DiagnosticPlotData = new List<(double Distance, double Silhouette, int Cluster)>();
					for (int i = 0; i < n; i++)
					{
						result.DiagnosticPlotData.Add((
							result.DistanceToCentroid[i],
							result.SilhouetteValues[i],
							result.Assignments[i]));
					}
				}
			}

			// Linkage method comparison — opt-in
			if (parameter.CompareLinkageMethods)
			{
				result.LinkageComparison = new List<(string, double)>();
				LinkageMethod[] methods = new[] { LinkageMethod.Ward, LinkageMethod.Complete, LinkageMethod.Average, LinkageMethod.Single };
				double bestCoph = -1.0;
				string bestMethod = parameter.LinkageMethod.ToString();
				foreach (LinkageMethod method in methods)
				{
					double coph;
					if (method == parameter.LinkageMethod)
					{
						coph = result.CopheneticCorrelation;
					}
					else
					{
						// Trial linkages are scored against the same Euclidean origDist, so the
						// methods are compared on a common baseline.
						DendrogramLinkage trial = DendrogramLinkage.Compute(data, labels, method, parameter.DistanceMetric);
						double[,] trialCoph = ComputeCopheneticDistances(trial.LinkageMatrix, n);
						double[] trialOrig = new double[n * (n - 1) / 2];
						int idx3 = 0;
						for (int i = 0; i < n; i++)
						{
							for (int j = i + 1; j < n; j++)
							{
								// The array is named trialOrig but holds the trial's cophenetic
								// distances, in the same pair order as origDist.
								trialOrig[idx3++] = trialCoph[i, j];
							}
						}

						double meanOrig = origDist.Average();
						double meanTrial = trialOrig.Average();
						double num = 0.0, d1 = 0.0, d2 = 0.0;
						for (int p = 0; p < idx3; p++)
						{
							double a1 = origDist[p] - meanOrig;
							double b1 = trialOrig[p] - meanTrial;
							num += a1 * b1;
							d1 += a1 * a1;
							d2 += b1 * b1;
						}
						double den2 = Math.Sqrt(d1) * Math.Sqrt(d2);
						coph = (den2 > 0) ? num / den2 : 0.0;
					}
					result.LinkageComparison.Add((method.ToString(), coph));
					// The strict comparison means ties keep the earlier method in the fixed order
					// Ward, Complete, Average, Single.
					if (coph > bestCoph)
					{
						bestCoph = coph;
						bestMethod = method.ToString();
					}
				}
				result.RecommendedLinkage = bestMethod;
			}

			// APA-format interpretation text
			if (parameter.ShowAPAFormat)
			{
				string featNames = string.Join(", ", result.ColumnNames);
				string apa = $"A hierarchical cluster analysis using {parameter.LinkageMethod} linkage with {parameter.DistanceMetric} distance was performed on {n} observations across {numFeatures} variables ({featNames})";
				if (parameter.Standardize)
				{
					apa += " (variables were standardized prior to analysis)";
				}
				apa += ".";
				apa += $" The cophenetic correlation was {result.CopheneticCorrelation:F3} and the agglomerative coefficient was {result.AgglomerativeCoefficient:F3}.";
				if (K >= 2)
				{
					apa += $" The dendrogram was cut at K = {K} clusters";
					if (result.SilhouetteValues is not null)
					{
						apa += $" with a mean silhouette score of {result.SilhouetteScore:F3}";
					}
					apa += $". Cluster sizes ranged from {result.ClusterCounts.Min()} to {result.ClusterCounts.Max()}.";
				}
				result.APAText = apa;
			}

			// Assumption summary — opt-in
			if (parameter.ShowAssumptionSummary)
			{
				result.AssumptionSummary = new List<(string Check, string Verdict, string Details)>();

				// Sample size check
				int sampleSize = Math.Max((int)Math.Pow(2, numFeatures), 10 * K);
				result.AssumptionSummary.Add(n >= sampleSize
					? ("Sample Size", "OK", $"N={n} >= {sampleSize}")
					: ("Sample Size", "WARNING", $"N={n} < {sampleSize}"));

				// Cophenetic fit
				result.AssumptionSummary.Add(result.CopheneticCorrelation >= 0.7
					? ("Cophenetic Correlation", "OK", $"{result.CopheneticCorrelation:F3} >= 0.70")
					: result.CopheneticCorrelation >= 0.5
						? ("Cophenetic Correlation", "WARNING", $"{result.CopheneticCorrelation:F3}")
						: ("Cophenetic Correlation", "FAIL", $"{result.CopheneticCorrelation:F3} < 0.50"));

				// Standardization
				result.AssumptionSummary.Add(parameter.Standardize
					? ("Standardization", "OK", "Features standardized")
					: ("Standardization", "WARNING", "Not standardized"));

				// Cluster balance
				if (K >= 2)
				{
					// Dividing by Math.Max(1, min) keeps the ratio finite if a cluster count is 0.
					double ratio = (double)result.ClusterCounts.Max() / Math.Max(1, result.ClusterCounts.Min());
					result.AssumptionSummary.Add(ratio <= 5.0
						? ("Cluster Balance", "OK", $"Max/Min = {ratio:F1}")
						: ("Cluster Balance", "WARNING", $"Max/Min = {ratio:F1}"));

					// Silhouette
					if (result.SilhouetteValues is not null)
					{
						string v = result.SilhouetteScore >= 0.5 ? "OK" : result.SilhouetteScore >= 0.25 ? "WARNING" : "FAIL";
						result.AssumptionSummary.Add(("Silhouette Score", v, $"{result.SilhouetteScore:F3}"));
					}
				}

				// Stability
				if (result.BootstrapJaccard is not null)
				{
					string v = result.MeanJaccardStability >= 0.75 ? "OK" : result.MeanJaccardStability >= 0.5 ? "WARNING" : "FAIL";
					result.AssumptionSummary.Add(("Bootstrap Stability", v, $"Mean Jaccard = {result.MeanJaccardStability:F3}"));
				}
			}

			// Omnibus summary — opt-in compact diagnostic
			if (parameter.ShowOmnibusSummary)
			{
				result.OmnibusSummary = new List<(string Metric, string Value, string Remark)>();
				result.OmnibusSummary.Add(("Cophenetic Correlation", $"{result.CopheneticCorrelation:F4}", result.CopheneticCorrelation >= 0.7 ? "Good preservation" : "Moderate"));
				result.OmnibusSummary.Add(("Agglomerative Coefficient", $"{result.AgglomerativeCoefficient:F4}", result.AgglomerativeCoefficient >= 0.7 ? "Strong structure" : "Moderate"));
				if (K >= 2)
				{
					if (result.SilhouetteValues is not null)
					{
						result.OmnibusSummary.Add(("Silhouette Score", $"{result.SilhouetteScore:F4}", result.SilhouetteScore >= 0.5 ? "Strong" : result.SilhouetteScore >= 0.25 ? "Reasonable" : "Weak"));
					}
					if (!double.IsNaN(result.CalinskiHarabaszIndex))
					{
						result.OmnibusSummary.Add(("Calinski-Harabasz", $"{result.CalinskiHarabaszIndex:F2}", "Higher = better"));
					}
					if (!double.IsNaN(result.DaviesBouldinIndex))
					{
						result.OmnibusSummary.Add(("Davies-Bouldin", $"{result.DaviesBouldinIndex:F4}", result.DaviesBouldinIndex < 1.0 ? "Good" : "Overlapping"));
					}
					if (!double.IsNaN(result.DunnIndex))
					{
						result.OmnibusSummary.Add(("Dunn Index", $"{result.DunnIndex:F4}", result.DunnIndex > 0.5 ? "Good" : "Possible overlap"));
					}
				}
				if (result.BootstrapJaccard is not null)
				{
					result.OmnibusSummary.Add(("Mean Jaccard Stability", $"{result.MeanJaccardStability:F4}", result.MeanJaccardStability >= 0.75 ? "Stable" : result.MeanJaccardStability >= 0.5 ? "Moderate" : "Unstable"));
				}
				if (result.GapValues is not null)
				{
					result.OmnibusSummary.Add(("Gap Optimal K", $"{result.GapOptimalK}", ""));
				}
				result.OmnibusSummary.Add(("Silhouette Optimal K", $"{result.SilhouetteOptimalK}", ""));
				result.OmnibusSummary.Add(("Optimal Cut K (max gap)", $"{result.OptimalCutK}", ""));
				if (!string.IsNullOrEmpty(result.RecommendedLinkage))
				{
					result.OmnibusSummary.Add(("Recommended Linkage", result.RecommendedLinkage, "Highest cophenetic"));
				}
			}

			// R and Python code — opt-in for reproducibility
			if (parameter.ShowReproductionCode)
			{
				// Ward maps to R's ward.D2 and SciPy's ward. Other linkage names are lower-cased,
				// so enum names must match the names R and SciPy expect.
				string rMethod = parameter.LinkageMethod == LinkageMethod.Ward ? "ward.D2" : parameter.LinkageMethod.ToString().ToLowerInvariant();
				string pyMethod = parameter.LinkageMethod == LinkageMethod.Ward ? "ward" : parameter.LinkageMethod.ToString().ToLowerInvariant();
				string featRef = string.Join(", ", result.ColumnNames.Select(c => $"\"{c}\""));

				// The generated code always scales the data, even when Standardize is off, so its
				// output can differ from these results in that case.
				result.RCode = $@"# Hierarchical Clustering — R reproduction code
vars <- c({featRef})
df_scaled <- scale(df[, vars])

# Hierarchical clustering
d <- dist(df_scaled, method = ""{parameter.DistanceMetric.ToString().ToLowerInvariant()}"")
hc <- hclust(d, method = ""{rMethod}"")

# Dendrogram
plot(hc, hang = -1)
rect.hclust(hc, k = {K}, border = ""red"")

# Cut
clusters <- cutree(hc, k = {K})

# Cophenetic correlation
coph <- cor(d, cophenetic(hc))
cat(""Cophenetic correlation:"", coph, ""\n"")

# Silhouette
library(cluster)
sil <- silhouette(clusters, d)
plot(sil)

# Validation
library(factoextra)
fviz_nbclust(df_scaled, hcut, method = ""silhouette"")
fviz_nbclust(df_scaled, hcut, method = ""gap_stat"")
";

				result.PythonCode = $@"# Hierarchical Clustering — Python reproduction code
import numpy as np
from scipy.cluster.hierarchy import linkage, fcluster, cophenet
from scipy.spatial.distance import pdist
from sklearn.preprocessing import StandardScaler
from sklearn.metrics import silhouette_score

# Select variables
vars = [{featRef}]
X = df[vars].values
X_scaled = StandardScaler().fit_transform(X)

# Linkage
Z = linkage(X_scaled, method='{pyMethod}', metric='{parameter.DistanceMetric.ToString().ToLowerInvariant()}')

# Cut
labels = fcluster(Z, t={K}, criterion='maxclust')

# Cophenetic correlation
c, coph_dists = cophenet(Z, pdist(X_scaled))
print(f""Cophenetic correlation: {{c:.4f}}"")
print(f""Silhouette score: {{silhouette_score(X_scaled, labels):.4f}}"")

# Dendrogram
from scipy.cluster.hierarchy import dendrogram
import matplotlib.pyplot as plt
dendrogram(Z, truncate_mode='lastp', p=30)
plt.show()
";
			}

			// Opt-in ground-truth external validation. Only fires when
			// `GroundTruthColumn` is set.
			if (!string.IsNullOrEmpty(parameter.GroundTruthColumn))
			{
				List<string> groundTruth = parameter.GroundTruthValues;
				if (groundTruth is not null && groundTruth.Count > 0)
				{
					int[] assignmentsForValidation = result.Assignments;
					if (assignmentsForValidation is not null
						&& assignmentsForValidation.Length > 0
						&& groundTruth.Count == assignmentsForValidation.Length)
					{
						result.ClusterValidation = ClusterValidationComputation.Compute(
							assignmentsForValidation, groundTruth.ToArray());

						// Optional per-K sweep. Cap at 20 levels to keep the cost bounded.
						int obsCount = result.Labels?.Length ?? assignmentsForValidation.Length;
						int kMax = Math.Min(20, obsCount);
						double[][] mergeHeights = linkage.LinkageMatrix;
						if (mergeHeights is not null && mergeHeights.Length > 0 && kMax >= 2)
						{
							// Pre-compute sorted merge heights for cut-height derivation.
							List<double> sortedHeights = new List<double>();
							foreach (double[] mergeRow in mergeHeights)
							{
								if (mergeRow.Length >= 3)
								{
									sortedHeights.Add(mergeRow[2]);
								}
							}
							sortedHeights.Sort();

							List<ClusterValidationSweepEntry> sweepResults = new List<ClusterValidationSweepEntry>(kMax - 1);
							string[] groundTruthArray = groundTruth.ToArray();
							for (int k = 2; k <= kMax; k++)
							{
								// Cuts always take linkage rows in their stored order, whereas
								// cutAt comes from sorted heights, so the two agree only when the
								// stored heights are ascending.
								int[] assignAtK = CutDendrogram(linkage.LinkageMatrix, obsCount, k);
								ClusterValidationResult sweepVal = ClusterValidationComputation.Compute(
									assignAtK, groundTruthArray);

								// Cut height that yields `k` clusters corresponds to the midpoint
								// between the (obsCount - k - 1)-th and (obsCount - k)-th sorted merge heights.
								double cutAt;
								// With n-1 ascending heights, K clusters remain after the first
								// n-K merges, so the cut lies between sorted indices n-K-1 and
								// n-K. Example: n=10, K=3 gives the midpoint of indices 6 and 7.
								int lowerIdx = obsCount - k - 1;
								int upperIdx = lowerIdx + 1;
								if (lowerIdx >= 0 && upperIdx < sortedHeights.Count)
								{
									cutAt = (sortedHeights[lowerIdx] + sortedHeights[upperIdx]) / 2.0;
								}
								else if (lowerIdx >= 0 && lowerIdx < sortedHeights.Count)
								{
									cutAt = sortedHeights[lowerIdx];
								}
								else if (upperIdx >= 0 && upperIdx < sortedHeights.Count)
								{
									cutAt = sortedHeights[upperIdx];
								}
								else
								{
									cutAt = 0.0;
								}

								sweepResults.Add(new ClusterValidationSweepEntry
								{
									K = k,
									CutDistance = cutAt,
									AdjustedRandIndex = sweepVal.AdjustedRandIndex,
									NormalizedMutualInformation = sweepVal.NormalizedMutualInformation,
									Purity = sweepVal.Purity,
									Accuracy = sweepVal.Accuracy,
								});
							}
							result.ClusterValidationSweep = sweepResults;
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Compute per-observation silhouette values and their mean for the given assignments.
		/// </summary>
		private static void ComputeSilhouette(
			double[][] data,
			int[] assignments,
			int n,
			int numFeatures,
			int K,
			HierarchicalClusteringResult result)
		{
			result.SilhouetteValues = new double[n];

			for (int i = 0; i < n; i++)
			{
				int ci = assignments[i];

				// Mean intra-cluster distance
				double sumIntra = 0.0;
				int countIntra = 0;

				for (int j = 0; j < n; j++)
				{
					if (j == i)
					{
						continue;
					}
					if (assignments[j] == ci)
					{
						sumIntra += Math.Sqrt(EuclideanDistanceSq(data[i], data[j], numFeatures));
						countIntra++;
					}
				}

				double a = (countIntra > 0) ? sumIntra / countIntra : 0.0;

				// Min mean inter-cluster distance
				double b = double.MaxValue;
				// Cluster labels are 1..K here, matching CutDendrogram output, whereas the
				// condensed variant works with 0-based indices.
				for (int c = 1; c <= K; c++)
				{
					if (c == ci)
					{
						continue;
					}
					double sumInter = 0.0;
					int countInter = 0;
					for (int j = 0; j < n; j++)
					{
						if (assignments[j] == c)
						{
							sumInter += Math.Sqrt(EuclideanDistanceSq(data[i], data[j], numFeatures));
							countInter++;
						}
					}
					if (countInter > 0)
					{
						sumInter /= countInter;
					}
					// An empty cluster leaves sumInter at 0, which becomes the minimum, so b=0 for
					// this observation.
					if (sumInter < b)
					{
						b = sumInter;
					}
				}

				double maxAB = Math.Max(a, b);
				// s = (b - a) / max(a, b) and lies in [-1, 1]. Example: a=2, b=5 gives 0.6. When
				// both are 0 the value is defined as 0 to avoid dividing by zero.
				result.SilhouetteValues[i] = (maxAB > 0) ? (b - a) / maxAB : 0.0;
			}

			result.SilhouetteScore = result.SilhouetteValues.Average();
		}

		/// <summary>
		/// Cut a dendrogram into exactly K clusters by performing the first (n-K) merges.
		/// Uses a union-find structure over the merges of the linkage matrix.
		/// </summary>
		private static int[] CutDendrogram(double[][] linkageMatrix, int n, int K)
		{
			// Each merge in linkageMatrix[i] = (node1, node2, distance)
			// Node indices 0..n-1 are original observations, n..n+(n-2) are merge nodes
			int numMerges = linkageMatrix.Length;
			// Performing the first n-K merges leaves exactly K disjoint sets, so K clusters.
			// Example: n=10, K=3 performs merges 0..6. K >= n performs none and every observation
			// becomes its own cluster.
			int mergeCount = Math.Max(0, n - K);

			// Union-find structure: parent[i] = parent node of node i
			// Node indices: 0..n-1 = leaves, n..2n-2 = merge nodes
			int totalNodes = 2 * n - 1;
			int[] parent = new int[totalNodes];
			for (int i = 0; i < totalNodes; i++)
			{
				parent[i] = i;
			}

			// Perform the first mergeCount merges
			for (int i = 0; i < mergeCount && i < numMerges; i++)
			{
				int left = (int)linkageMatrix[i][0];
				int right = (int)linkageMatrix[i][1];
				// The merge node index is n + i
				int mergeNode = n + i;
				// Union: left's subtree and right's subtree into mergeNode
				parent[Find(parent, left)] = mergeNode;
				parent[Find(parent, right)] = mergeNode;
			}

			// Assign clusters to leaves based on which union set they belong to
			// Map each leaf to its root (cluster)
			Dictionary<int, int> rootToCluster = new Dictionary<int, int>();
			// Cluster numbers are 1-based and given in order of first appearance by observation
			// index. Observation 0 is therefore always in cluster 1, and numbering can differ
			// between two cuts of the same tree.
			int nextCluster = 1;
			int[] assignments = new int[n];

			for (int i = 0; i < n; i++)
			{
				int root = Find(parent, i);
				if (!rootToCluster.ContainsKey(root))
				{
					rootToCluster[root] = nextCluster++;
				}
				assignments[i] = rootToCluster[root];
			}

			return assignments;
		}

		private static int Find(int[] parent, int x)
		{
			// Path compression
			while (parent[x] != x)
			{
				// This is path halving. Each visited node is pointed at its grandparent, so later
				// lookups are shorter without needing recursion.
				parent[x] = parent[parent[x]];
				x = parent[x];
			}
			return x;
		}

		private static double EuclideanDistanceSq(double[] a, double[] b, int dim)
		{
			double sum = 0.0;
			for (int d = 0; d < dim; d++)
			{
				double diff = a[d] - b[d];
				sum += diff * diff;
			}
			return sum;
		}

		/// <summary>
		/// Compute Mean Silhouette Score from a condensed upper-triangle distance matrix.
		/// Uses linear indexing instead of recomputing Euclidean distances.
		/// </summary>
		private static double ComputeMeanSilhouetteCondensed(double[] condensedDist, int[] assignments, int n, int K)
		{
			double totalSilhouette = 0.0;

			double[] clusterSum = new double[K];
			int[] clusterCount = new int[K];

			for (int i = 0; i < n; i++)
			{
				// The per-cluster accumulators are reused for every observation, so they must be
				// zeroed first. Otherwise sums from the previous observation would leak in.
				Array.Clear(clusterSum, 0, K);
				Array.Clear(clusterCount, 0, K);

				int myCluster = assignments[i] - 1;

				for (int j = 0; j < n; j++)
				{
					if (j == i)
					{
						continue;
					}
					int ci = (i < j) ? CondensedIndex(i, j, n) : CondensedIndex(j, i, n);
					double cij = condensedDist[ci];
					int cj = assignments[j] - 1;
					clusterSum[cj] += cij;
					clusterCount[cj]++;
				}

				// A singleton cluster has no other members, so its mean intra-cluster distance is
				// taken as 0. Its silhouette then becomes 1 whenever the nearest other cluster is
				// at a positive distance.
				double meanIntra = (clusterCount[myCluster] > 0) ? clusterSum[myCluster] / clusterCount[myCluster] : 0.0;

				double minMeanInter = double.MaxValue;
				for (int c = 0; c < K; c++)
				{
					if (c == myCluster)
					{
						continue;
					}
					// An empty cluster keeps a sum of 0 and counts as mean distance 0. That pulls
					// minMeanInter to 0 for every observation.
					double meanInter = clusterSum[c];
					if (clusterCount[c] > 0)
					{
						meanInter /= clusterCount[c];
					}
					if (meanInter < minMeanInter)
					{
						minMeanInter = meanInter;
					}
				}

				double maxAB = Math.Max(meanIntra, minMeanInter);
				totalSilhouette += (maxAB > 0.0) ? (minMeanInter - meanIntra) / maxAB : 0.0;
			}

			return totalSilhouette / n;
		}

		/// <summary>
		/// Maps the pair (i, j) with i &lt; j to a position in the row-major upper triangle without
		/// the diagonal. Example: n=4 gives (0,1)-&gt;0, (0,3)-&gt;2, (1,2)-&gt;3, (2,3)-&gt;5.
		/// Callers must swap the pair so that i &lt; j.
		/// </summary>
		private static int CondensedIndex(int i, int j, int n)
		{
			// i*(i-1)/2 is exact integer division, because i*(i-1) is always even.
			return i * (n - 1) - i * (i - 1) / 2 + (j - i - 1);
		}

		private static double[][] ComputeCentroids(double[][] data, int[] assignments, int n, int numFeatures, int K)
		{
			double[][] centroids = new double[K][];
			int[] counts = new int[K];

			for (int k = 0; k < K; k++)
			{
				centroids[k] = new double[numFeatures];
			}

			for (int i = 0; i < n; i++)
			{
				int c = assignments[i] - 1;
				if (c >= 0 && c < K)
				{
					counts[c]++;
					for (int f = 0; f < numFeatures; f++)
					{
						centroids[c][f] += data[i][f];
					}
				}
			}

			for (int k = 0; k < K; k++)
			{
				if (counts[k] > 0)
				{
					for (int f = 0; f < numFeatures; f++)
					{
						centroids[k][f] /= counts[k];
					}
				}
			}

			return centroids;
		}

		private static double Percentile(List<double> sorted, double p)
		{
			if (sorted.Count == 0)
			{
				return 0.0;
			}
			if (sorted.Count == 1)
			{
				return sorted[0];
			}
			// Linear interpolation between the closest ranks. Example: sorted {1,2,3,4} with
			// p=0.25 gives index 0.75, so 1*0.25 + 2*0.75 = 1.75. The list must already be sorted
			// ascending.
			double index = p * (sorted.Count - 1);
			int low = (int)Math.Floor(index);
			int high = low + 1;
			double frac = index - low;
			// This is reached only when p=1, where index lands exactly on the last element.
			if (high >= sorted.Count)
			{
				return sorted[low];
			}
			return sorted[low] * (1.0 - frac) + sorted[high] * frac;
		}

		/// <summary>
		/// Compute inconsistency coefficients for each merge in the linkage matrix.
		/// Mean and SD of heights over depth-1 neighbor links, plus Z-score.
		/// </summary>
		private static List<(double MeanHeight, double StdHeight, int Links, double ZScore)> ComputeInconsistency(
			double[][] linkageMatrix, int n, int numMerges)
		{
			var result = new List<(double MeanHeight, double StdHeight, int Links, double ZScore)>();

			for (int i = 0; i < numMerges; i++)
			{
				// The merge height is linkageMatrix[i][2]; it is compared with
				// the heights of the merges that formed its two children.
				double mergeHeight = linkageMatrix[i][2];

				var neighboringHeights = new List<double> { mergeHeight };

				// Find the merges that led to it (children merges)
				int child1 = (int)linkageMatrix[i][0];
				int child2 = (int)linkageMatrix[i][1];

				// A child index of n or more refers to merge row child - n. Leaves contribute no
				// height, so a merge of two leaves has one link, std 0 and z-score 0.
				if (child1 >= n && child1 - n < numMerges)
				{
					neighboringHeights.Add(linkageMatrix[child1 - n][2]);
				}
				if (child2 >= n && child2 - n < numMerges)
				{
					neighboringHeights.Add(linkageMatrix[child2 - n][2]);
				}

				double mean = neighboringHeights.Average();
				// This is the sample SD over at most three heights, using an n-1 divisor.
				double std = (neighboringHeights.Count > 1)
					? Math.Sqrt(neighboringHeights.Sum(v => (v - mean) * (v - mean)) / (neighboringHeights.Count - 1))
					: 0.0;
				double zScore = (std > 1e-15) ? (mergeHeight - mean) / std : 0.0;

				result.Add((mean, std, neighboringHeights.Count, zScore));
			}

			return result;
		}

		/// <summary>
		/// Compute per-Observation Mahalanobis distance to its cluster centroid.
		/// Uses each cluster's covariance matrix for the Mahalanobis metric.
		/// </summary>
		private static double[] ComputeMahalanobisDistances(double[][] data, int[] assignments,
			double[][] centroids, int n, int numFeatures, int K)
		{
			double[] result = new double[n];

			for (int k = 0; k < K; k++)
			{
				// Collect observations in cluster
				List<int> clusterIndices = new List<int>();
				for (int i = 0; i < n; i++)
				{
					if (assignments[i] - 1 == k)
					{
						clusterIndices.Add(i);
					}
				}

				// At least numFeatures+1 members are needed for the sample covariance to have a
				// chance of being invertible. Members of smaller clusters keep distance 0.
				if (clusterIndices.Count <= numFeatures)
				{
					continue; // Not enough Observations for Mahalanobis
				}

				// Compute mean
				double[] mean = new double[numFeatures];
				int nc = clusterIndices.Count;
				for (int f = 0; f < numFeatures; f++)
				{
					double sum = 0.0;
					foreach (int i in clusterIndices)
					{
						sum += data[i][f];
					}
					mean[f] = sum / nc;
				}

				// Compute covariance matrix
				double[,] cov = new double[numFeatures, numFeatures];
				for (int f1 = 0; f1 < numFeatures; f1++)
				{
					for (int f2 = f1; f2 < numFeatures; f2++)
					{
						double sum = 0.0;
						foreach (int i in clusterIndices)
						{
							sum += (data[i][f1] - mean[f1]) * (data[i][f2] - mean[f2]);
						}
						// The divisor nc-1 gives the unbiased covariance. The loop fills only the
						// upper triangle and mirrors it, so the matrix stays exactly symmetric.
						cov[f1, f2] = sum / (nc - 1);
						cov[f2, f1] = cov[f1, f2];
					}
				}

				// Invert covariance matrix using MathNet
				try
				{
					var cov2d = Matrix<double>.Build.DenseOfArray(cov);
					// A singular covariance, for example from collinear features within a cluster,
					// can make the inversion throw. That case falls through to the Euclidean
					// branch below.
					var invMatrix = cov2d.Inverse();
					double[,] invCov = invMatrix.ToArray();

					// Compute Mahalanobis distance = sqrt((x - mean)^T Σ^-1 (x - mean))
					foreach (int i in clusterIndices)
					{
						double[] diff = new double[numFeatures];
						for (int f = 0; f < numFeatures; f++)
						{
							diff[f] = data[i][f] - centroids[k][f];
						}

						double sum = 0.0;
						for (int f1 = 0; f1 < numFeatures; f1++)
						{
							for (int f2 = 0; f2 < numFeatures; f2++)
							{
								sum += diff[f1] * invCov[f1, f2] * diff[f2];
							}
						}
						// Rounding can make the quadratic form slightly negative, so it is clamped
						// at 0 before taking the square root.
						result[i] = Math.Sqrt(Math.Max(0.0, sum));
					}
				}
				catch
				{
					// Failed — fall back to Euclidean for this cluster
					foreach (int i in clusterIndices)
					{
						result[i] = Math.Sqrt(EuclideanDistanceSq(data[i], centroids[k], numFeatures));
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Construct cophenetic distance matrix from linkage matrix.
		/// Cophenetic distance between two observations = the linkage height where they first merge.
		/// </summary>
		private static double[,] ComputeCopheneticDistances(double[][] linkageMatrix, int n)
		{
			double[,] copDist = new double[n, n];

			// Each observation starts as its own cluster
			Dictionary<int, List<int>> clusters = new Dictionary<int, List<int>>();
			for (int i = 0; i < n; i++)
			{
				clusters[i] = new List<int> { i };
			}

			int numMerges = linkageMatrix.Length;
			for (int s = 0; s < numMerges; s++)
			{
				int child1 = (int)linkageMatrix[s][0];
				int child2 = (int)linkageMatrix[s][1];
				double distance = linkageMatrix[s][2];

				// Node indices: 0..n-1 = leaves, n..n+numMerges-1 = merge nodes
				List<int> c1Members = clusters.TryGetValue(child1, out List<int> a) ? a : new List<int>();
				List<int> c2Members = clusters.TryGetValue(child2, out List<int> b) ? b : new List<int>();

				// All pairs between c1 and c2 now have distance = merge distance
				foreach (int i in c1Members)
				{
					foreach (int j in c2Members)
					{
						// Each pair is written only once, at the height where its two sides first
						// join, because later merges only pair members of different subtrees.
						// Pairs that never join keep 0.
						copDist[i, j] = distance;
						copDist[j, i] = distance;
					}
				}

				// Create merged cluster
				List<int> merged = new List<int>(c1Members);
				merged.AddRange(c2Members);
				clusters[n + s] = merged;
			}

			return copDist;
		}

		private static string FormatNodeLabel(int nodeIndex, int n)
		{
			return nodeIndex < n ? $"Obs {nodeIndex + 1}" : $"Merge {nodeIndex - n + 1}";
		}
	}
}
