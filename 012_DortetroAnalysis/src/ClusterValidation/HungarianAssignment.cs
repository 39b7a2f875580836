namespace Dortetro.Analysis.ClusterValidation;

/// <summary>
/// Optimal one-to-one matching of the rows of a score matrix to its columns (Hungarian / Kuhn-Munkres
/// algorithm, O(n³) with potentials).
/// </summary>
public static class HungarianAssignment
{
    /// <summary>
    /// Matches rows to columns so that the sum of the matched scores is largest. Returns, for each row,
    /// its column, or −1 when the row is left unmatched (more rows than columns).
    /// </summary>
    public static int[] SolveMax(int[,] scores)
    {
        int rows = scores.GetLength(0), cols = scores.GetLength(1);
        int n = Math.Max(rows, cols);
        var result = new int[rows];
        if (n == 0) return result;

        long max = 0;
        foreach (int s in scores) max = Math.Max(max, s);

        // Square cost matrix (1-based, as the classic potential formulation): maximising the score is
        // minimising max − score; padded cells cost max, so they never beat a real match.
        var cost = new long[n + 1, n + 1];
        for (int i = 1; i <= n; i++)
            for (int j = 1; j <= n; j++)
                cost[i, j] = i <= rows && j <= cols ? max - scores[i - 1, j - 1] : max;

        var u = new long[n + 1];
        var v = new long[n + 1];
        var p = new int[n + 1];   // p[j] = row matched to column j
        var way = new int[n + 1];
        for (int i = 1; i <= n; i++)
        {
            p[0] = i;
            int j0 = 0;
            var minv = new long[n + 1];
            var used = new bool[n + 1];
            Array.Fill(minv, long.MaxValue);
            do
            {
                used[j0] = true;
                int i0 = p[j0], j1 = 0;
                long delta = long.MaxValue;
                for (int j = 1; j <= n; j++)
                {
                    if (used[j]) continue;
                    long cur = cost[i0, j] - u[i0] - v[j];
                    if (cur < minv[j]) { minv[j] = cur; way[j] = j0; }
                    if (minv[j] < delta) { delta = minv[j]; j1 = j; }
                }
                for (int j = 0; j <= n; j++)
                {
                    if (used[j]) { u[p[j]] += delta; v[j] -= delta; }
                    else minv[j] -= delta;
                }
                j0 = j1;
            } while (p[j0] != 0);
            do
            {
                int j1 = way[j0];
                p[j0] = p[j1];
                j0 = j1;
            } while (j0 != 0);
        }

        Array.Fill(result, -1);
        for (int j = 1; j <= n; j++)
            if (p[j] >= 1 && p[j] <= rows && j <= cols)
                result[p[j] - 1] = j - 1;
        return result;
    }
}
