/*
 * Selects regression terms by forward stepwise search on the Bayesian information criterion (BIC),
 * and separately reports R² for a given set of inputs. SelectForwardByBic always keeps the forced
 * columns and, in each round, tries adding every remaining candidate, keeping the one that lowers
 * BIC most. It stops when no candidate improves BIC or none are left. BuildInputs turns the forced
 * and chosen columns into row-major input arrays, and Bic fits an intercept model to them and
 * scores it.
 */
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

public static class BicModelSelector
{
    public static IReadOnlyList<string> SelectForwardByBic(
        double[] y,
        IReadOnlyList<(string Term, double[] Values)> forced,
        IReadOnlyList<(string Term, double[] Values)> candidates)
    {
        // A null y throws, while null forced or candidate lists are treated as empty.
        if (y is null) throw new ArgumentNullException(nameof(y));
        forced ??= Array.Empty<(string, double[])>();
        candidates ??= Array.Empty<(string, double[])>();

        int n = y.Length;
        // At least forced.Count + 3 observations are needed, otherwise nothing is fitted and an
        // empty list comes back; with 2 forced terms, n must be at least 5.
        if (n < forced.Count + 3) return Array.Empty<string>();

        var X0 = forced.Select(f => f.Values).ToList();
        var chosen = new List<int>();  // index
        var remaining = Enumerable.Range(0, candidates.Count).ToList();

        // The baseline score comes from the forced terms alone, or from an intercept-only model
        // when none are forced.
        double bestBic = Bic(y, n, BuildInputs(n, X0, candidates, chosen));
        bool improved = true;
        while (improved && remaining.Count > 0)
        {
            improved = false;
            int bestIdx = -1;
            double bestScore = bestBic;
            foreach (int i in remaining)
            {
                var trial = new List<int>(chosen) { i };
                double b = Bic(y, n, BuildInputs(n, X0, candidates, trial));
                // A candidate must beat the current best by more than 1e-9, and the comparison is
                // strict, so among near-ties the earliest index in remaining wins.
                if (b < bestScore - 1e-9) { bestScore = b; bestIdx = i; }
            }
            if (bestIdx >= 0)
            {
                chosen.Add(bestIdx);
                remaining.Remove(bestIdx);
                bestBic = bestScore;
                improved = true;
            }
        }

        // The result lists terms in the order they were added and never includes the forced terms.
        return chosen.Select(i => candidates[i].Term).ToList();
    }

    /// <summary>
    /// Each row puts the forced columns first, then the chosen candidates in chosen order. Every
    /// Values array is indexed up to n − 1.
    /// </summary>
    private static double[][] BuildInputs(int n, List<double[]> forced, IReadOnlyList<(string Term, double[] Values)> candidates, List<int> chosen)
    {
        int p = forced.Count + chosen.Count;
        var inputs = new double[n][];
        for (int i = 0; i < n; i++)
        {
            var row = new double[p];
            int col = 0;
            foreach (var f in forced) row[col++] = f[i];
            foreach (int c in chosen) row[col++] = candidates[c].Values[i];
            inputs[i] = row;
        }
        return inputs;
    }

    /// <summary>
    /// BIC = n·ln(RSS/n) + k·ln(n), where k = p + 1 counts the intercept; n = 20, RSS = 10, p = 2
    /// gives 20·ln(0.5) + 3·ln(20) ≈ −13.86 + 8.99 = −4.88.
    /// </summary>
    private static double Bic(double[] y, int n, double[][] inputs)
    {
        // The column count is read from the first row, and zero columns means an intercept-only
        // model whose residuals are deviations from the mean.
        int p = inputs.Length > 0 ? inputs[0].Length : 0;
        double rss;
        if (p == 0)
        {
            double mean = y.Average();
            rss = y.Sum(v => (v - mean) * (v - mean));
        }
        else
        {
            var ols = new OrdinaryLeastSquares { UseIntercept = true };
            var model = ols.Learn(inputs, y);
            rss = 0;
            for (int i = 0; i < n; i++)
            {
                double e = y[i] - model.Transform(inputs[i]);
                rss += e * e;
            }
        }
        int k = p + 1;
        // The 1e-12 floor keeps the logarithm finite when a fit is exact.
        return n * Math.Log(Math.Max(rss, 1e-12) / n) + k * Math.Log(n);
    }

    public static double RSquared(double[] y, double[][] inputs)
    {
        // Returns NaN for a null or empty y, and also for a constant y, whose total sum of squares
        // is zero.
        if (y is null || y.Length == 0) return double.NaN;
        int n = y.Length;
        double mean = y.Average();
        double ss = y.Sum(v => (v - mean) * (v - mean));
        if (ss <= 0) return double.NaN;
        double rss;
        // Without usable input columns the residual sum equals the total, so the result is exactly
        // 0.
        if (inputs is null || inputs.Length == 0 || inputs[0].Length == 0)
        {
            rss = ss;
        }
        else
        {
            var ols = new OrdinaryLeastSquares { UseIntercept = true };
            var model = ols.Learn(inputs, y);
            rss = 0;
            for (int i = 0; i < n; i++) { double e = y[i] - model.Transform(inputs[i]); rss += e * e; }
        }
        // R² = 1 − RSS/SS; an intercept fit leaves RSS no larger than SS.
        return 1 - rss / ss;
    }
}
