/*
 * Turns per-sample cluster IDs and truth-label strings into a ClusterValidationResult. Compute
 * gives each distinct cluster ID a row and each distinct truth string a column, both in order of
 * first appearance. It then counts the samples into one clusters-by-truth matrix. That single
 * matrix is passed to HungarianAssignment.SolveMax and to the four ClusterValidationMetrics matrix
 * overloads, so every reported number describes the same table, and the row and column label lists
 * stay aligned with its indices.
 */
using System;
using System.Collections.Generic;

namespace Dortetro.Analysis.ClusterValidation;

/// <summary>
/// Helper-Funktionen für die anwendungsseitige Nutzung der externen
/// Cluster-Validierung. Konvertieren generische Cluster-Label-Daten
/// (Cluster-ID + Truth-Label pro Sample) in eine <see cref="ClusterValidationResult"/>:
/// Verwirrungsmatrix + ARI + NMI + Purity + Accuracy (Hungarian-optimal).
/// </summary>
public static class ClusterValidationComputation
{
    /// <summary>
    /// Berechnet die Verwirrungsmatrix zwischen Cluster-Labels und Truth-Labels.
    /// Cluster-Label-IDs werden in Reihenfolge ihrer ersten Erscheinung übernommen;
    /// Truth-Labels analog.
    /// </summary>
    public static ClusterValidationResult Compute(int[] clusterLabels, string[] truthLabels)
    {
        if (clusterLabels is null) throw new ArgumentNullException(nameof(clusterLabels));
        if (truthLabels is null) throw new ArgumentNullException(nameof(truthLabels));
        if (clusterLabels.Length != truthLabels.Length)
            throw new ArgumentException("clusterLabels und truthLabels muessen gleich lang sein.", nameof(truthLabels));

        int n = clusterLabels.Length;
        // An empty input returns a result with the default 0×0 matrix, empty label lists and every
        // metric at 0, without calling any metric code.
        if (n == 0) return new ClusterValidationResult();

        // Dictionaries map raw labels to dense indices, so sparse or negative cluster IDs need no
        // large matrix. For clusterLabels [7,3,7] and truth ["a","b","a"], the rows become
        // "Cluster 7" and "Cluster 3", the columns become "a" and "b", and the matrix is
        // [[2,0],[0,1]].
        var clusterIds = new Dictionary<int, int>();
        var clusterRows = new List<string>();
        var truthIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var truthCols = new List<string>();
        var rowIdxForSample = new int[n];
        var colIdxForSample = new int[n];

        for (int i = 0; i < n; i++)
        {
            if (!clusterIds.TryGetValue(clusterLabels[i], out var cIdx))
            {
                cIdx = clusterRows.Count;
                clusterIds[clusterLabels[i]] = cIdx;
                clusterRows.Add($"Cluster {clusterLabels[i]}");
            }
            rowIdxForSample[i] = cIdx;

            // A null truth label is counted in the same column as the empty string. The ordinal
            // comparer makes "a" and "A" separate columns.
            var truth = truthLabels[i] ?? string.Empty;
            if (!truthIds.TryGetValue(truth, out var tIdx))
            {
                tIdx = truthCols.Count;
                truthIds[truth] = tIdx;
                truthCols.Add(truth);
            }
            colIdxForSample[i] = tIdx;
        }

        int P = clusterRows.Count;
        int T = truthCols.Count;
        var confusion = new int[P, T];
        for (int i = 0; i < n; i++)
            confusion[rowIdxForSample[i], colIdxForSample[i]]++;

        var perm = HungarianAssignment.SolveMax(confusion);

        return new ClusterValidationResult
        {
            ConfusionMatrix = confusion,
            RowLabels = clusterRows,
            ColumnLabels = truthCols,
            OptimalPermutation = perm,
            AdjustedRandIndex = ClusterValidationMetrics.AdjustedRandIndex(confusion),
            NormalizedMutualInformation = ClusterValidationMetrics.NormalizedMutualInformation(confusion),
            Purity = ClusterValidationMetrics.Purity(confusion),
            Accuracy = ClusterValidationMetrics.Accuracy(confusion)
        };
    }
}
