/*
 * Computes external cluster-validation scores from a contingency matrix whose rows are predicted
 * clusters and whose columns are true classes. The int-array overloads validate both arrays, build
 * that matrix with the label values used directly as indices, and delegate to the matrix
 * overloads; ClusterValidationComputation also calls those matrix overloads directly. ARI and NMI
 * treat rows and columns alike through their sums. Purity takes row maxima and Accuracy sums cells
 * chosen per row, so those two depend on which axis holds the clusters.
 */
using System;

namespace Dortetro.Analysis.ClusterValidation;

/// <summary>
/// CA-047: Externe Cluster-Validierung für Prognosegüte. Eingabe pro Sample sind
/// numerische Labels für Prediction und Ground Truth (jeweils <c>int[]</c>, Werte &gt;= 0).
///
/// Alle Metriken arbeiten auf einer regulären <c>|P| × |T|</c>-Verwirrungsmatrix,
/// in der Zeilen Predictions und Spalten wahre Labels indizieren. Für die Metriken,
/// die nicht-symmetrisch in Zeile/Spalte sind (Purity, Accuracy), lässt sich der
/// andere Aufbau per Transponierung erreichen.
/// </summary>
public static class ClusterValidationMetrics
{
    /// <summary>
    /// Adjusted Rand Index (Hubert &amp; Arabie 1985). 1 = perfekte Übereinstimmung,
    /// 0 = Zufall (erwartet bei zufälliger Clusterung), &lt; 0 möglich.
    /// </summary>
    public static double AdjustedRandIndex(int[] truth, int[] pred)
    {
        ValidateParallel(truth, pred);
        // With fewer than two samples there are no pairs, so ARI is reported as 1 before any
        // matrix is built.
        if (truth.Length < 2) return 1.0;
        var confusion = BuildConfusion(truth, pred);
        return AdjustedRandIndex(confusion);
    }

    public static double AdjustedRandIndex(int[,] confusion)
    {
        int P = confusion.GetLength(0), T = confusion.GetLength(1);
        long n = 0;
        for (int i = 0; i < P; i++)
            for (int j = 0; j < T; j++) n += confusion[i, j];
        // The same under-two rule also guards this overload, which callers reach directly with a
        // prebuilt matrix.
        if (n < 2) return 1.0;

        // Pair counts n(n−1)/2 are computed in long, so large cells stay exact. For [[2,0],[0,2]]
        // the cell pairs sum to 2, and the row pairs and column pairs each sum to 2.
        long sumPairsIJ = 0;
        for (int i = 0; i < P; i++)
            for (int j = 0; j < T; j++)
            {
                long nij = confusion[i, j];
                sumPairsIJ += nij * (nij - 1) / 2;
            }
        long sumPairsA = 0;
        for (int i = 0; i < P; i++)
        {
            long ai = 0;
            for (int j = 0; j < T; j++) ai += confusion[i, j];
            sumPairsA += ai * (ai - 1) / 2;
        }
        long sumPairsB = 0;
        for (int j = 0; j < T; j++)
        {
            long bj = 0;
            for (int i = 0; i < P; i++) bj += confusion[i, j];
            sumPairsB += bj * (bj - 1) / 2;
        }

        // Continuing [[2,0],[0,2]]: totalPairs is 6, expected is 2·2/6 ≈ 0.667 and maxIndex is 2,
        // so ARI = (2 − 0.667)/(2 − 0.667) = 1.
        double totalPairs = n * (n - 1) / 2.0;
        double expected = (double)sumPairsA * sumPairsB / totalPairs;
        double maxIndex = (sumPairsA + sumPairsB) / 2.0;
        double denom = maxIndex - expected;
        // The denominator is zero when both partitions are a single group, e.g. [[3]] with all
        // pair sums 3 and expected 3, or when both are all singletons. Such a case is reported as
        // perfect agreement.
        if (denom == 0) return 1.0;
        return (sumPairsIJ - expected) / denom;
    }

    /// <summary>
    /// Normalized Mutual Information (Strehl &amp; Ghosh 2002, Geometric-Mean-
    /// Normalisierung). 1 = perfekt, 0 = statistisch unabhängig.
    /// </summary>
    public static double NormalizedMutualInformation(int[] truth, int[] pred)
    {
        ValidateParallel(truth, pred);
        var confusion = BuildConfusion(truth, pred);
        return NormalizedMutualInformation(confusion);
    }

    public static double NormalizedMutualInformation(int[,] confusion)
    {
        int P = confusion.GetLength(0), T = confusion.GetLength(1);
        long n = 0;
        var rowSum = new long[P];
        var colSum = new long[T];
        for (int i = 0; i < P; i++)
            for (int j = 0; j < T; j++)
            {
                n += confusion[i, j];
                rowSum[i] += confusion[i, j];
                colSum[j] += confusion[i, j];
            }
        // An empty or all-zero matrix scores 0 instead of dividing by zero.
        if (n == 0) return 0;

        double mi = 0;
        for (int i = 0; i < P; i++)
            for (int j = 0; j < T; j++)
            {
                long nij = confusion[i, j];
                // Empty cells are skipped because their term tends to 0 while Math.Log(0) would
                // yield negative infinity.
                if (nij == 0) continue;
                double pij = (double)nij / n;
                double pi = (double)rowSum[i] / n;
                double pj = (double)colSum[j] / n;
                mi += pij * Math.Log(pij / (pi * pj));
            }

        double hPred = 0;
        for (int i = 0; i < P; i++)
        {
            if (rowSum[i] == 0) continue;
            double p = (double)rowSum[i] / n;
            hPred -= p * Math.Log(p);
        }
        double hTruth = 0;
        for (int j = 0; j < T; j++)
        {
            if (colSum[j] == 0) continue;
            double p = (double)colSum[j] / n;
            hTruth -= p * Math.Log(p);
        }
        // The mutual information is normalised by the geometric mean of the two natural-log
        // entropies. For [[2,0],[0,2]], MI, H(pred) and H(truth) all equal ln 2, which gives 1. If
        // either side has only one occupied group, its entropy is 0 and the result is 0.
        double denom = Math.Sqrt(hPred * hTruth);
        if (denom == 0) return 0;
        return mi / denom;
    }

    /// <summary>Purity (Manning et al. 2008). Anteil der Samples, die mit der
    /// häufigsten wahren Klasse in ihrem Cluster übereinstimmen.</summary>
    public static double Purity(int[,] confusion)
    {
        int P = confusion.GetLength(0), T = confusion.GetLength(1);
        long n = 0, sum = 0;
        for (int i = 0; i < P; i++)
        {
            // maxInRow starts at 0, so empty rows add nothing. For [[3,1],[0,2]] purity is (3+2)/6
            // ≈ 0.833.
            int maxInRow = 0;
            for (int j = 0; j < T; j++)
            {
                n += confusion[i, j];
                if (confusion[i, j] > maxInRow) maxInRow = confusion[i, j];
            }
            sum += maxInRow;
        }
        if (n == 0) return 0;
        return (double)sum / n;
    }

    /// <summary>Accuracy nach optimaler 1-zu-1-Permutation der Cluster-Zeilen
    /// (Hungarian-Algorithmus). Vergleichbarkeit zwischen Methoden mit unter-
    /// schiedlicher Cluster-Nummerierung.</summary>
    public static double Accuracy(int[,] confusion)
    {
        int P = confusion.GetLength(0), T = confusion.GetLength(1);
        long n = 0;
        for (int i = 0; i < P; i++)
            for (int j = 0; j < T; j++) n += confusion[i, j];
        if (n == 0) return 0;
        // Each row's column comes from perm[i]. Indices outside 0..T−1 are skipped, so such rows
        // add nothing to the numerator while their samples still count in n.
        var perm = HungarianAssignment.SolveMax(confusion);
        long sum = 0;
        for (int i = 0; i < P; i++)
        {
            int j = perm[i];
            if (j >= 0 && j < T) sum += confusion[i, j];
        }
        return (double)sum / n;
    }

    private static void ValidateParallel(int[] a, int[] b)
    {
        if (a is null) throw new ArgumentNullException(nameof(a));
        if (b is null) throw new ArgumentNullException(nameof(b));
        if (a.Length != b.Length) throw new ArgumentException("truth und pred muessen gleiche Laenge haben.", nameof(b));
    }

    private static int[,] BuildConfusion(int[] truth, int[] pred)
    {
        // The matrix size comes from the largest label: labels {0,5} give six rows or columns,
        // four of them all zero, and ARI and NMI ignore such empty lines. Empty input arrays
        // produce a 1×1 zero matrix.
        int maxP = 0, maxT = 0;
        for (int i = 0; i < truth.Length; i++)
        {
            // Negative labels are rejected because they would be out-of-range array indices below.
            if (truth[i] < 0) throw new ArgumentException("Labels muessen >= 0 sein.", nameof(truth));
            if (pred[i] < 0) throw new ArgumentException("Labels muessen >= 0 sein.", nameof(pred));
            if (truth[i] > maxT) maxT = truth[i];
            if (pred[i] > maxP) maxP = pred[i];
        }
        var confusion = new int[maxP + 1, maxT + 1];
        for (int i = 0; i < truth.Length; i++)
            confusion[pred[i], truth[i]]++;
        return confusion;
    }
}
