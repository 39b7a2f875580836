using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.CovarianceTests;

/// <summary>
/// Box-M-Test nach Box (1949) mit Chi-Quadrat-Approximation.
/// </summary>
public static class BoxMTest
{
    /// <summary>
    /// Parameter:
    ///   <c>Groups</c> — je Gruppe die Beobachtungen, jede Gruppe ist ein Jagged-Array
    ///                   <c>[Zeile][Variable]</c> (K Gruppen).
    /// </summary>
    /// <returns>Null wenn weniger als 2 Gruppen, eine Gruppe n&le;p hat (Stichprobenkonsistenz
    /// verletzt) oder eine Kovarianzmatrix singulaer ist.</returns>
    public static BoxMResult? Compute(IReadOnlyList<double[][]> groups)
    {
        if (groups is null || groups.Count < 2) return null;

        int k = groups.Count;
        // p is taken from the first row of the first group. Every row in every group is read as
        // having p columns.
        int p = groups[0] is { Length: > 0 } first ? first[0]?.Length ?? 0 : 0;
        if (p < 1) return null;

        // Je Gruppe: Stichprobenkovarianz S_i (verzerrungsfreier Schaetzer, /(n_i − 1))
        var groupSizes = new int[k];
        var pooled = new double[p, p];          // gepooltes S (gewichtet n_i − 1)
        var luPerGroup = new Matrix<double>[k];           // S_i als quadratische Matrix (für Determinanten)
        var logDets = new double[k];             // log|S_i|
        int totalN = 0;

        for (int gi = 0; gi < k; gi++)
        {
            var g = groups[gi];
            int ni = g.Length;
            // n_i ≥ p+1 is required because with n_i ≤ p the matrix S_i has rank below p and its
            // determinant is 0.
            if (ni < p + 1) return null; // n ≤ p → Kovarianzmatrix degeneriert
            groupSizes[gi] = ni;
            totalN += ni;

            // Mittelwertsvektor der Gruppe i
            var mean = new double[p];
            for (int r = 0; r < ni; r++)
                for (int c = 0; c < p; c++)
                    mean[c] += g[r][c];
            for (int c = 0; c < p; c++) mean[c] /= ni;

            // Stichprobenkovarianzmatrix S_i
            var cov = new double[p, p];
            // Only the upper triangle is accumulated, and each off-diagonal term is mirrored so
            // cov stays symmetric.
            for (int r = 0; r < ni; r++)
                for (int cj = 0; cj < p; cj++)
                    for (int ck = cj; ck < p; ck++)
                    {
                        var v = (g[r][cj] - mean[cj]) * (g[r][ck] - mean[ck]);
                        cov[cj, ck] += v;
                        if (cj != ck) cov[ck, cj] += v;
                    }
            double inv = 1.0 / (ni - 1);
            for (int a = 0; a < p; a++)
                for (int b = 0; b < p; b++)
                    cov[a, b] *= inv;

            try
            {
                var matrix = Matrix<double>.Build.DenseOfArray(cov);
                var det = matrix.Determinant();
                // A determinant ≤ 0, from singularity or rounding, makes log|S_i| undefined, so
                // null is returned.
                if (det <= 0) return null;
                logDets[gi] = Math.Log(det);
                luPerGroup[gi] = matrix;
            }
            catch
            {
                return null; // Kovarianzmatrix singulaer
            }

            // gepooltes S = Σ (n_i − 1) · S_i
            for (int a = 0; a < p; a++)
                for (int b = 0; b < p; b++)
                    pooled[a, b] += (ni - 1) * cov[a, b];
        }

        // N is the pooled degrees of freedom Σ(n_i − 1), not the total count.
        int N = totalN - k;
        if (N <= 0) return null;
        double pooledDet;

        // gepooltes S = Σ(n_i − 1) S_i / (N − k)
        var pooledCov = new double[p, p];
        for (int a = 0; a < p; a++)
            for (int b = 0; b < p; b++)
                pooledCov[a, b] = pooled[a, b] / N;

        try
        {
            var pooledMatrix = Matrix<double>.Build.DenseOfArray(pooledCov);
            pooledDet = pooledMatrix.Determinant();
            if (pooledDet <= 0) return null;
        }
        catch
        {
            return null; // gepoolte Kovarianz singulaer
        }

        // Box-M-Statistik M
        double M = N * Math.Log(pooledDet);
        // M = N·ln|S_pooled| − Σ(n_i−1)·ln|S_i|, which is ≥ 0 and equals 0 only when all S_i are
        // identical.
        for (int gi = 0; gi < k; gi++)
            M -= (groupSizes[gi] - 1) * logDets[gi];

        // Chi-Quadrat-Approximation
        double sumInv = 0;
        for (int gi = 0; gi < k; gi++)
            sumInv += 1.0 / (groupSizes[gi] - 1);
        sumInv -= 1.0 / N;

        // Example: p=2, k=2, n=10 each gives 13/18·(1/9 + 1/9 − 1/18) ≈ 0.120.
        double correction = (2.0 * p * p + 3 * p - 1) / (6.0 * (p + 1) * (k - 1)) * sumInv;
        // Despite its name, F holds the corrected chi-square statistic.
        double F = M * (1.0 - correction);
        // p(p+1) is always even, so the integer division is exact. For p=2, k=2 this gives df=3.
        int df = p * (p + 1) * (k - 1) / 2;
        double pValue = 1.0 - ChiSquared.CDF(df, F);
        return new BoxMResult(
            K: k,
            Dimensions: p,
            GroupSizes: groupSizes,
            MStatistic: M,
            FApproximation: F,
            DegreesOfFreedom: df,
            PValue: pValue);
    }

    public sealed record BoxMResult(
        int K,
        int Dimensions,
        IReadOnlyList<int> GroupSizes,
        double MStatistic,
        double FApproximation,
        int DegreesOfFreedom,
        double PValue);
}
