using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Vorwärts-, Rückwärts- und Stepwise-Variablenselektion.
/// Kandidaten sind Gruppen von Spalten (z.B. Produkte `A*B` und Quadrate `A*A`
/// gehören als Block zu derselben Variable). Forced-Spalten sind immer im Modell.
/// Die Testregressionen werden mit OLS gerechnet.
/// </summary>
public static class StepwiseModelSelector
{
    /// <summary>Variante ohne Gruppen: jeder Kandidat ist eine einzelne Spalte.</summary>
    public static IReadOnlyList<string> Select(
        double[] y,
        IReadOnlyList<(string Name, double[] Values)> forced,
        IReadOnlyList<(string Name, double[] Values)> candidates,
        SelectionCriterion criterion,
        SelectionDirection direction)
    {
        // Each plain column becomes a one-column group, so both overloads share one search; a null
        // candidate list becomes an empty list, which then yields an empty result.
        return Select(y, forced,
            candidates?.Select(c => new CandidateGroup(c.Name, new[] { c.Values })).ToList() ?? [],
            criterion, direction);
    }

    /// <summary>Stepwise-Selektion mit Gruppen (z.B. Produkte+Quadrate als Block).</summary>
    public static IReadOnlyList<string> Select(
        double[] y,
        IReadOnlyList<(string Name, double[] Values)> forced,
        IReadOnlyList<CandidateGroup> candidates,
        SelectionCriterion criterion,
        SelectionDirection direction)
    {
        if (y == null) throw new ArgumentNullException(nameof(y));
        forced ??= [];
        candidates ??= [];
        var n = y.Length;
        // At least three observations beyond the forced columns are required; with fewer, or with
        // no candidates, nothing is selected and the result is empty.
        if (n < forced.Count + 3 || candidates.Count == 0) return [];

        var forcedMatrix = forced.Select(f => f.Values).ToList();
        // Backward starts from the full candidate set, Forward and Stepwise start from the empty
        // set. The starting score is the baseline that any step must beat.
        var chosen = direction == SelectionDirection.Backward ? Enumerable.Range(0, candidates.Count).ToList() : new List<int>();
        var best = Score(y, n, BuildInputs(n, forcedMatrix, candidates, chosen), criterion);

        bool changed = true;
        // Each pass makes at most one addition and one removal. The loop stops once neither step
        // improves the score, and the strict improvement margin prevents it from cycling between
        // equal scores.
        while (changed)
        {
            changed = false;

            // Vorwärts: beste Gruppe hinzufügen
            if (direction != SelectionDirection.Backward)
            {
                var bestI = -1;
                var bestScore = best;
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (chosen.Contains(i)) continue;
                    var trial = new List<int>(chosen) { i };
                    var s = Score(y, n, BuildInputs(n, forcedMatrix, candidates, trial), criterion);
                    // A candidate must beat the current best by more than 1e-9. Ties and rounding
                    // noise therefore never add a group, and among equal gains the lowest index
                    // wins.
                    if (s < bestScore - 1e-9) { bestScore = s; bestI = i; }
                }
                if (bestI >= 0) { chosen.Add(bestI); best = bestScore; changed = true; }
            }

            // Rückwärts: beste Gruppe entfernen
            if (direction != SelectionDirection.Forward && chosen.Count > 0)
            {
                var bestI = -1;
                var bestScore = best;
                foreach (var c in chosen)
                {
                    var trial = chosen.Where(i => i != c).ToList();
                    var s = Score(y, n, BuildInputs(n, forcedMatrix, candidates, trial), criterion);
                    if (s < bestScore - 1e-9) { bestScore = s; bestI = c; }
                }
                // Removing by value is sufficient because chosen never holds the same index twice.
                if (bestI >= 0) { chosen.Remove(bestI); best = bestScore; changed = true; }
            }
        }

        // Output
        return chosen.OrderBy(i => i).Select(i => candidates[i].Name).ToList();
    }

    /// <summary>Bewertet ein Modell (kleiner ist besser) per OLS-Fit mit Intercept.
    /// Adjusted R² wird negiert zurückgegeben; AIC/BIC als n · ln(RSS/n) + Strafterm.</summary>
    private static double Score(double[] y, int n, double[][] inputs, SelectionCriterion criterion)
    {
        // Spalten-Count (prediction count) pro Zeile
        var pred = inputs.Length > 0 ? inputs[0].Length : 0;
        double rss;
        // With no columns at all (no forced columns and nothing chosen), only the mean is fitted,
        // so RSS equals the total sum of squares.
        if (pred == 0)
        {
            // nur der Null-Modell-Benchmark: RSS = SStot
            var mean0 = y.Average();
            rss = y.Sum(v => (v - mean0) * (v - mean0));
        }
        else
        {
            var inner = new OrdinaryLeastSquares { UseIntercept = true };
            var model = inner.Learn(inputs, y);

            rss = 0;
            for (int i = 0; i < n; i++)
            {
                var d = y[i] - model.Transform(inputs[i]);
                rss += d * d;
            }
        }

        if (criterion == SelectionCriterion.AdjustedR2)
        {
            var mean = y.Average();
            var sst = y.Sum(v => (v - mean) * (v - mean));
            // If y is constant, adjusted R² is not meaningful; every model then scores 0, so no
            // step can win.
            if (sst <= 1e-12) return 0;
            // Wenn n <= p+1, AdjR2 ist undefiniert; wir klemmen auf +Inf.
            var dfWithin = n - pred - 1;
            if (dfWithin <= 0) return double.PositiveInfinity;
            var r2 = 1 - rss / sst;
            // The value is negated so that smaller is better for all criteria. Example: R² = 0.8,
            // n = 20, pred = 3 gives adjusted R² = 1 − 0.2·19/16 = 0.7625, which is returned as
            // −0.7625.
            return -(1 - (1 - r2) * (n - 1) / dfWithin);
        }

        // AIC/BIC: n · ln(RSS/n) + Strafterm (Konstanten fallen beim Vergleich weg)
        int q = pred + 1;                               // + Intercept
        // RSS is clamped to 1e-12 so that a perfect fit does not produce ln(0) = −∞.
        var nLogRss = n * Math.Log(Math.Max(rss, 1e-12) / n);
        if (criterion == SelectionCriterion.Aic)
            return nLogRss + 2 * q;
        else
            return nLogRss + q * Math.Log(n);
    }

    /// <summary>Baut die Feature-Matrix aus forced + Gruppen aus Indexliste.</summary>
    private static double[][] BuildInputs(int n, List<double[]> forced, IReadOnlyList<CandidateGroup> candidates, List<int> chosen)
    {
        // The width counts every column of each chosen group, so pred in Score is the number of
        // columns, not the number of groups.
        int colCount = forced.Count + chosen.Sum(c => candidates[c].Columns.Count);
        var m = new double[n][];
        for (int i = 0; i < n; i++)
        {
            var row = new double[colCount];
            int j = 0;
            // Forced columns always come first, followed by the groups in the order of chosen. All
            // columns must have at least n values.
            foreach (var f in forced) row[j++] = f[i];
            foreach (int ci in chosen)
                foreach (var col in candidates[ci].Columns)
                    row[j++] = col[i];
            m[i] = row;
        }
        return m;
    }
}
