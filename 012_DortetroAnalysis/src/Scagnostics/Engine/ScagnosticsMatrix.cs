/*
 * Computes the nine scagnostics scores for column pairs of a sample and flags pairs whose scores
 * stand out. Compute builds the pair list (all i < j, or a caller filter), runs
 * ScagnosticsEngine.Compute per pair, optionally in parallel, and then picks a per-measure
 * quantile threshold over all pairs. ComputeWithPermutationFdr calls Compute without quantile
 * flagging, then shuffles the second column of each pair to get permutation p-values. Those
 * p-values are adjusted with a Benjamini-Hochberg step pooled over all measures and pairs. Pairs
 * are flagged where the adjusted p-value is below 0.05.
 */
namespace Dortetro.Analysis.Scagnostics.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Berechnet die 9 Tukey-Scagnostics-Maße für alle paarweisen Kombinationen einer p-spaltigen
/// Stichprobe (Bivariate-Scagnostics-Matrix, A17.6 I2). Anomaly-Detection flaggt Ausreißer in
/// jedem Maß via Quantil-Threshold (anomalyQuantile, Default 0.95).
/// </summary>
public static class ScagnosticsMatrix
{
    /// <summary>Ergebnis der Matrix-Berechnung.</summary>
    /// <param name="Pairs">Pro Spaltenpaar (i &lt; j) die 9 Tukey-Maße.</param>
    /// <param name="Anomalies">Flagged-Paare (Score &gt; Quantil-Threshold auf mindestens einem Maß).</param>
    /// <param name="VariableCount">Anzahl Eingangsspalten.</param>
    public sealed record Result(
        IReadOnlyList<PairResult> Pairs,
        IReadOnlyList<AnomalyFlag> Anomalies,
        int VariableCount);

    /// <summary>Ein Spaltenpaar mit allen 9 Tukey-Maßen.</summary>
    /// <param name="IndexI">Erstes Spaltenindex (0-basiert).</param>
    /// <param name="IndexJ">Zweites Spaltenindex (0-basiert).</param>
    /// <param name="ColumnNameI">Spaltenname oder Var-Index falls nicht angegeben.</param>
    /// <param name="ColumnNameJ">Spaltenname oder Var-Index falls nicht angegeben.</param>
    /// <param name="Engine">Volles <see cref="ScagnosticsEngine.Result"/> (Scores + Intermediate).</param>
    public sealed record PairResult(
        int IndexI,
        int IndexJ,
        string ColumnNameI,
        string ColumnNameJ,
        ScagnosticsEngine.Result Engine);

    /// <summary>Anomaly-Flag für ein Spaltenpaar bezüglich eines Tukey-Maßes.</summary>
    /// <param name="IndexI">Spaltenindex i.</param>
    /// <param name="IndexJ">Spaltenindex j.</param>
    /// <param name="ColumnNameI">Name der Spalte i.</param>
    /// <param name="ColumnNameJ">Name der Spalte j.</param>
    /// <param name="MeasureName">Welches Tukey-Maß den Anomaly-Threshold überschreitet.</param>
    /// <param name="Score">Wert des Maßes für dieses Paar.</param>
    /// <param name="Threshold">Quantil-Threshold (Default 0.95-Quantil).</param>
    public sealed record AnomalyFlag(
        int IndexI,
        int IndexJ,
        string? ColumnNameI,
        string? ColumnNameJ,
        string MeasureName,
        double Score,
        double Threshold);

    /// <summary>
    /// Berechnet die Scagnostics-Matrix aller paarweisen Kombinationen.
    /// </summary>
    /// <param name="columns">Liste von Spaltenvektoren (alle gleich lang, nicht-leer).</param>
    /// <param name="columnNames">Optionale Namen pro Spalte (für Ausgabe; Default: "Var{i+1}").</param>
    /// <param name="gridSize">Bin-Auflösung für Hex/Binning (Default 40).</param>
    /// <param name="anomalyQuantile">Quantil für Anomaly-Flagging (Default 0.95 = obere 5 % flaggt).</param>
    /// <param name="parallel">Wenn <c>true</c>, paralleler Pair-Loop via <c>Parallel.ForEach</c>.</param>
    /// <param name="pairFilter">Bei vorgegebenem Filter nur diese Pairs rechnen (für FDR-Permutation).</param>
    /// <param name="cancellationToken">Abbruch-Token.</param>
    /// <returns>Scagnostics-Matrix mit 9 Maßen je Spaltenpaar.</returns>
    public static Result Compute(
        IReadOnlyList<double[]> columns,
        IReadOnlyList<string>? columnNames = null,
        int gridSize = 40,
        double anomalyQuantile = 0.95,
        bool parallel = true,
        IReadOnlyList<(int I, int J)>? pairFilter = null,
        CancellationToken cancellationToken = default)
    {
        if (columns is null) { throw new ArgumentNullException(nameof(columns)); }

        var n = columns.Count;
        // With fewer than two columns there is no pair, so an empty result comes back without
        // touching names or the engine.
        if (n < 2)
        {
            return new Result(Array.Empty<PairResult>(), Array.Empty<AnomalyFlag>(), n);
        }

        var names = ResolveColumnNames(columnNames, n);
        // A supplied pairFilter is used as is, in its own order and without checks; an index
        // outside the column range fails when the columns are indexed.
        var pairIndices = pairFilter ?? BuildPairList(n);

        // Each task writes only its own slot k, so the parallel loop needs no locking and results
        // keep the order of pairIndices.
        var pairResults = new PairResult[pairIndices.Count];

        if (parallel)
        {
            // On cancellation Parallel.ForEach throws OperationCanceledException instead of
            // returning a partial result.
            var opts = new ParallelOptions { CancellationToken = cancellationToken };
            Parallel.ForEach(Enumerable.Range(0, pairIndices.Count), opts, k =>
            {
                var (i, j) = pairIndices[k];
                var engine = ScagnosticsEngine.Compute(columns[i], columns[j], gridSize);
                pairResults[k] = new PairResult(i, j, names[i], names[j], engine);
            });
        }
        else
        {
            for (int k = 0; k < pairIndices.Count; k++)
            {
                // The sequential path checks the token once per pair, so a cancel takes effect
                // between engine calls, not during one.
                cancellationToken.ThrowIfCancellationRequested();
                var (i, j) = pairIndices[k];
                var engine = ScagnosticsEngine.Compute(columns[i], columns[j], gridSize);
                pairResults[k] = new PairResult(i, j, names[i], names[j], engine);
            }
        }

        // Only a quantile strictly between 0 and 1 enables flagging; 0 or 1 yields no anomalies,
        // which ComputeWithPermutationFdr relies on by passing 0.
        var anomalies = anomalyQuantile > 0 && anomalyQuantile < 1
            ? FlagAnomalies(pairResults, anomalyQuantile)
            : Array.Empty<AnomalyFlag>();

        return new Result(pairResults, anomalies, n);
    }

    private static IReadOnlyList<(int I, int J)> BuildPairList(int n)
    {
        // Capacity is the pair count, e.g. n = 4 gives 6 pairs in the order
        // (0,1),(0,2),(0,3),(1,2),(1,3),(2,3).
        var list = new List<(int, int)>(n * (n - 1) / 2);
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++) { list.Add((i, j)); }
        }
        return list;
    }

    /// <summary>Ergebnis mit FDR-korrigierten p-Werten.</summary>
    public sealed record FdrResult(
        IReadOnlyList<PairResult> Pairs,
        IReadOnlyList<AnomalyFlag> Anomalies,
        int VariableCount,
        IReadOnlyList<string> MeasureNames,
        IReadOnlyList<double[]> RawPValues,
        IReadOnlyList<double[]> AdjustedPValues);

    /// <summary>
    /// Berechnet die Scagnostics-Matrix mit Permutations-Testing + Benjamini-Hochberg-FDR-Korrektur
    /// (A17.6 I2-Best-of-Feature).
    /// </summary>
    public static FdrResult ComputeWithPermutationFdr(
        IReadOnlyList<double[]> columns,
        IReadOnlyList<string>? columnNames = null,
        int gridSize = 40,
        int permutations = 200,
        int? randomSeed = null,
        CancellationToken cancellationToken = default)
    {
        if (columns is null) { throw new ArgumentNullException(nameof(columns)); }
        // Fewer than 10 permutations are rejected, since the smallest reachable p-value is 1 /
        // (permutations + 1).
        if (permutations < 10) { throw new ArgumentOutOfRangeException(nameof(permutations), "Mindestens 10 Permutationen für sinnvolle p-Werte"); }

        // Quantile flagging is switched off here because the anomalies of this method come from
        // the adjusted p-values instead.
        var baseResult = Compute(columns, columnNames, gridSize, anomalyQuantile: 0d, parallel: true, cancellationToken: cancellationToken);
        var nPairs = baseResult.Pairs.Count;

        if (nPairs == 0)
        {
            // No pairs means no tests; the p-value lists have one slot per measure, but none of
            // the slots holds an array.
            return new FdrResult(baseResult.Pairs, Array.Empty<AnomalyFlag>(), columns.Count, MeasureNames, new double[MeasureNames.Length][], new double[MeasureNames.Length][]);
        }

        // p-Werte: rawP[k] = (count(perm_score >= obs_score) + 1) / (permutations + 1)
        var rawP = new double[MeasureNames.Length][];
        for (int m = 0; m < MeasureNames.Length; m++) { rawP[m] = new double[nPairs]; }

        // Without a seed the base is 0, and each pair uses seed + k, so the shuffles of a pair do
        // not depend on thread scheduling.
        var seed = randomSeed ?? 0;

        Parallel.For(0, nPairs, new ParallelOptions { CancellationToken = cancellationToken }, k =>
        {
            var basePair = baseResult.Pairs[k];
            if (basePair.Engine is null)
            {
                // A pair with a null engine result gets NaN for every measure, which keeps it out
                // of the pooled adjustment and the flagging.
                for (int m = 0; m < MeasureNames.Length; m++) { rawP[m][k] = double.NaN; }
                return;
            }

            var observed = ExtractScores(basePair.Engine);
            var counts = new int[MeasureNames.Length];
            var rnd = new Random(seed + k);

            // The permutation buffer is sized from column i but filled from column j, so both
            // columns must have the same length.
            var n = columns[basePair.IndexI].Length;
            var permX = new double[n];

            for (int rep = 0; rep < permutations; rep++)
            {
                // Fisher-Yates auf Y-Spalte (X bleibt fix)
                Array.Copy(columns[basePair.IndexJ], permX, n);
                // Fisher-Yates over the copy: each position t swaps with a random index in [0, t],
                // giving a uniform shuffle of the second column while the first stays fixed.
                for (int t = n - 1; t > 0; t--)
                {
                    int swap = rnd.Next(0, t + 1);
                    (permX[t], permX[swap]) = (permX[swap], permX[t]);
                }

                var permEngine = ScagnosticsEngine.Compute(columns[basePair.IndexI], permX, gridSize);
                // A null engine result on a permuted sample is skipped but still counts toward the
                // denominator in the p-value below.
                if (permEngine is null) { continue; }

                var permScores = ExtractScores(permEngine);
                for (int kx = 0; kx < MeasureNames.Length; kx++)
                {
                    // A permuted score counts only when both scores exist and it is at least as
                    // large as the observed one, so ties count against the pair.
                    if (observed[kx] is { } o && permScores[kx] is { } p && p >= o)
                    {
                        counts[kx]++;
                    }
                }
            }

            for (int m = 0; m < MeasureNames.Length; m++)
            {
                // The +1 in numerator and denominator keeps p above zero, e.g. 200 permutations
                // with no exceedance give 1/201 ≈ 0.005.
                rawP[m][k] = observed[m] is null ? double.NaN : (counts[m] + 1d) / (permutations + 1d);
            }
        });

        // BH-FDR-Adjustment über alle Maße und Paare
        var adjustedP = BenjaminiHochbergAdjust(rawP, nPairs);

        // Anomaly-Flagging: |p_adj| < 0.05 für mindestens ein Maß
        var anomalies = new List<AnomalyFlag>();
        // Each measure with adjusted p below 0.05 yields its own flag, so one pair can appear up
        // to nine times.
        for (int m = 0; m < MeasureNames.Length; m++)
        {
            for (int k = 0; k < nPairs; k++)
            {
                if (!double.IsNaN(adjustedP[m][k]) && adjustedP[m][k] < 0.05)
                {
                    var pair = baseResult.Pairs[k];
                    // A pair reaching this point had a non-null engine, since a null engine leaves
                    // NaN that the check above excludes.
                    var scores = ExtractScores(pair.Engine!);
                    if (scores[m] is { } score)
                    {
                        anomalies.Add(new AnomalyFlag(pair.IndexI, pair.IndexJ, pair.ColumnNameI, pair.ColumnNameJ, MeasureNames[m], score, 0.05d));
                    }
                }
            }
        }

        return new FdrResult(baseResult.Pairs, anomalies, columns.Count, MeasureNames, rawP, adjustedP);
    }

    private static double?[] ExtractScores(ScagnosticsEngine.Result engine)
    {
        var s = engine.Scores;
        // The order of this array must match MeasureNames, because both are indexed by the same
        // measure index.
        return new double?[] { s.Outlying, s.Skewed, s.Sparse, s.Clumpy, s.Striated, s.Monotonic, s.Stringy, s.Convex, s.Skinny };
    }

    private static double[][] BenjaminiHochbergAdjust(double[][] rawP, int nPairs)
    {
        // Alle Maße gepoolt: sortiere p-Werte aufsteigend, compute l_k = n * p_k / rank, take min von hinten
        var flat = new List<(int Measure, int Pair, double P)>();
        for (int m = 0; m < rawP.Length; m++)
        {
            for (int k = 0; k < nPairs; k++)
            {
                // NaN p-values are left out, so the number of tests is the count of real p-values,
                // not nine times the pair count.
                if (!double.IsNaN(rawP[m][k])) { flat.Add((m, k, rawP[m][k])); }
            }
        }

        // Sorting pools all measures, so ranks and the test count span every measure and pair
        // together.
        flat.Sort((a, b) => a.P.CompareTo(b.P));
        var maxRank = flat.Count;
        var adjusted = new double[rawP.Length][];
        for (int m = 0; m < rawP.Length; m++)
        {
            adjusted[m] = new double[nPairs];
            for (int k = 0; k < nPairs; k++) { adjusted[m][k] = double.NaN; }
        }

        var running = new double[maxRank];
        if (maxRank > 0)
        {
            running[maxRank - 1] = flat[maxRank - 1].P;
            for (int i = maxRank - 2; i >= 0; i--)
            {
                // Walking from the largest rank down, each value p * total / rank is capped by the
                // next one, e.g. p = 0.01, 0.02, 0.03, 0.5 give 0.04, 0.04, 0.04, 0.5.
                var l = flat[i].P * maxRank / (i + 1.0);
                running[i] = Math.Min(l, running[i + 1]);
            }
        }

        for (int i = 0; i < maxRank; i++)
        {
            var (m, k, _) = flat[i];
            // Values are mapped back to their measure and pair and capped at 1; slots without a
            // raw p-value stay NaN.
            adjusted[m][k] = Math.Min(1.0, running[i]);
        }

        return adjusted;
    }

    private static string[] ResolveColumnNames(IReadOnlyList<string>? supplied, int n)
    {
        // Names are used only when their count matches the columns exactly; otherwise all are
        // replaced by Var1, Var2 and so on.
        if (supplied is not null && supplied.Count == n)
        {
            return supplied.ToArray();
        }
        var names = new string[n];
        for (int i = 0; i < n; i++) { names[i] = $"Var{i + 1}"; }
        return names;
    }

    /// <summary>Standard-HiSpec-Label deckt 9 Tukey-Maße ab (Outlying, Skewed, Sparse, Clumpy, Striated, Monotonic, Stringy, Convex, Skinny).</summary>
    private static readonly string[] MeasureNames = new[]
    {
        "Outlying", "Skewed", "Sparse", "Clumpy", "Striated",
        "Monotonic", "Stringy", "Convex", "Skinny",
    };

    /// <summary>
    /// Each measure gets its own threshold from its own score distribution, and flags are appended
    /// measure by measure.
    /// </summary>
    private static AnomalyFlag[] FlagAnomalies(PairResult[] pairs, double quantile)
    {
        var flags = new List<AnomalyFlag>();

        AddMeasureFlags(pairs, flags, "Outlying", quantile, p => p.Engine?.Scores.Outlying);
        AddMeasureFlags(pairs, flags, "Skewed", quantile, p => p.Engine?.Scores.Skewed);
        AddMeasureFlags(pairs, flags, "Sparse", quantile, p => p.Engine?.Scores.Sparse);
        AddMeasureFlags(pairs, flags, "Clumpy", quantile, p => p.Engine?.Scores.Clumpy);
        AddMeasureFlags(pairs, flags, "Striated", quantile, p => p.Engine?.Scores.Striated);
        AddMeasureFlags(pairs, flags, "Monotonic", quantile, p => p.Engine?.Scores.Monotonic);
        AddMeasureFlags(pairs, flags, "Stringy", quantile, p => p.Engine?.Scores.Stringy);
        AddMeasureFlags(pairs, flags, "Convex", quantile, p => p.Engine?.Scores.Convex);
        AddMeasureFlags(pairs, flags, "Skinny", quantile, p => p.Engine?.Scores.Skinny);

        return flags.ToArray();
    }

    private static void AddMeasureFlags(
        PairResult[] pairs,
        List<AnomalyFlag> flags,
        string measureName,
        double quantile,
        Func<PairResult, double?> selector)
    {
        var values = new List<double>(pairs.Length);
        foreach (var p in pairs)
        {
            var v = selector(p);
            if (v is not null && !double.IsNaN(v.Value)) { values.Add(v.Value); }
        }

        // Fewer than five usable scores give no threshold, so that measure flags nothing.
        if (values.Count < 5) { return; }

        values.Sort();
        // The threshold is the value at rank ceil(q * count), e.g. q = 0.5 and 10 values give
        // index 4, the fifth smallest.
        var idx = (int)Math.Ceiling(quantile * values.Count) - 1;
        if (idx < 0) { idx = 0; }
        if (idx >= values.Count) { idx = values.Count - 1; }
        var threshold = values[idx];

        foreach (var p in pairs)
        {
            var v = selector(p);
            // Only scores strictly above the threshold are flagged, so the value at the threshold
            // rank and any ties with it are not; NaN never compares greater.
            if (v is not null && v.Value > threshold)
            {
                flags.Add(new AnomalyFlag(p.IndexI, p.IndexJ, p.ColumnNameI, p.ColumnNameJ, measureName, v.Value, threshold));
            }
        }
    }
}
