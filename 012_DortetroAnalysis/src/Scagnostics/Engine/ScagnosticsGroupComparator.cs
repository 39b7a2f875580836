/*
 * Splits the rows into groups by the value of one or more categorical columns, computes a
 * scagnostics matrix separately for each group's rows, and then measures how much each pair's
 * scores vary across groups. Compute checks the vector lengths, collects row indices per level,
 * keeps at most maxGroups of the largest groups, copies each group's rows into new arrays, and
 * hands them to ScagnosticsMatrix.Compute with the same names, grid size and pair filter.
 * ComputePerMeasureRanges then compares the group matrices pair by pair. Cancellation is checked
 * before each group, and progress is reported once before the loop and again after each group.
 */
namespace Dortetro.Analysis.Scagnostics.Engine;

/// <summary>
/// Group Comparator.
/// Teilt die Daten in mehrere Gruppen (anhand einer oder mehrerer kategorialer
/// Spalten) und wendet pro Gruppe independently den Scagnostics-Matrix an.
/// Ergebnis: Pro-Gruppe-Matrix + Per-Measure-Range-Heatmap zum
/// Inter-Cluster-Vergleich.
/// Statistica-Reference: Datei-Analyse-Datei 24 (Scagnostics-Modul) — ergänzt
/// primär um Group-Comparator-Erweiterung.
///
/// Group-Level-Komposition: Bei mehreren Group-Columns wird die Kombination
/// als "A|B"-Key zusammengesetzt — gleicher Mode wie Pivot-Tabellen.
/// </summary>
public static class ScagnosticsGroupComparator
{
    /// <summary>
    /// Used as the default for maxGroups when the caller passes none.
    /// </summary>
    public const int DefaultMaxGroups = 50;

    /// <summary>
    /// Group-Level-Composition: bei mehreren Group-Columns wird die Kombination
    /// als "A|B"-Key zusammengesetzt — User sieht "Niedrig|Premium" als Gruppen-
    /// Header. Trennzeichen ist die U+7C-Pipe (nicht USV, da User-Strings
    /// typischerweise keine Pipes enthalten — Pivot-Konvention).
    /// </summary>
    public const string LevelSeparator = "|";

    /// <summary>
    /// RowCount is the number of rows whose level is not missing.
    /// </summary>
    public sealed record GroupResult(string GroupLevel, int RowCount, ScagnosticsMatrix.Result Matrix);

    /// <summary>Per-Measure-Range pro Spalten-Paar — Min/Max über alle Gruppen,
    /// für die Inter-Group-Heatmap.</summary>
    public sealed record PerMeasureRange(int IndexI, int IndexJ,
        string ColumnNameI, string ColumnNameJ,
        string MeasureName, double Min, double Max, double Range,
        int ContributingGroupCount);

    /// <summary>
    /// OriginalGroupCount is the number of distinct levels before the cap, so it can be larger than
    /// Groups.Count.
    /// </summary>
    public sealed record Result(IReadOnlyList<GroupResult> Groups,
        IReadOnlyList<PerMeasureRange> Ranges,
        int VariableCount,
        bool GroupCountCapped,
        int OriginalGroupCount);

    public static Result Compute(
        IReadOnlyList<double[]> columns,
        IReadOnlyList<string[]> groupColumns,
        IReadOnlyList<string>? columnNames = null,
        int gridSize = 40,
        int maxGroups = DefaultMaxGroups,
        IReadOnlyList<(int Row, int Col)>? pairFilter = null,
        System.Action<string, double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (columns == null) throw new ArgumentNullException(nameof(columns));
        if (groupColumns == null) throw new ArgumentNullException(nameof(groupColumns));
        if (maxGroups <= 0) throw new ArgumentOutOfRangeException(nameof(maxGroups), "maxGroups muss > 0 sein.");
        // With fewer than two numeric columns there is no pair to score, so the group columns are
        // never checked. maxGroups has already been validated above.
        if (columns.Count < 2)
            return new Result(Array.Empty<GroupResult>(), Array.Empty<PerMeasureRange>(), columns.Count, false, 0);

        // The first numeric column sets the row count, and every group and numeric vector must
        // match it.
        int n = columns[0].Length;
        foreach (var g in groupColumns)
            if (g.Length != n) throw new ArgumentException(
                $"groupColumns: alle Group-Vektoren müssen Länge {n} haben (gefunden: {g.Length}).", nameof(groupColumns));
        foreach (var col in columns)
            if (col.Length != n) throw new ArgumentException(
                $"columns: alle numerischen Vektoren müssen Länge {n} haben (gefunden: {col.Length}).", nameof(columns));

        // Aggregate Group-Levels und Row-Indices
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (int r = 0; r < n; r++)
        {
            string? level = ComposeLevel(groupColumns, r);
            // In a single group column, a null value is skipped directly. With several columns, a
            // null in any of them drops the row.
            if (level == null) continue;  // Missing Group-Value → skip
            if (!groups.TryGetValue(level, out var list))
            {
                list = new List<int>();
                groups[level] = list;
            }
            list.Add(r);
        }

        int originalCount = groups.Count;
        // The cap only applies when there are strictly more distinct levels than maxGroups.
        bool capped = originalCount > maxGroups;

        // Top-K nach Zeilenzahl absteigend, ties alphabetisch.
        // Strikt deterministisch via OrderByDescending(Count).ThenBy(Key, StringComparer.Ordinal).
        IEnumerable<KeyValuePair<string, List<int>>> orderedGroups = groups.OrderByDescending(kv => kv.Value.Count)
                                   .ThenBy(kv => kv.Key, StringComparer.Ordinal);
        // For example, with 60 levels and maxGroups 50, only the 50 largest groups are kept.
        // Groups of equal size are ordered by ordinal key comparison, which puts "B" before "a".
        if (capped) orderedGroups = orderedGroups.Take(maxGroups);

        // Column-Names für Pair-Labels
        string[] names = ResolveColumnNames(columnNames, columns.Count);

        // Pro Gruppe Matrix berechnen
        var groupResults = new List<GroupResult>();
        // The list is built here so the group count is known for the progress fractions.
        var orderedList = orderedGroups.ToList();
        int ordCount = orderedList.Count;
        int doneCount = 0;
        // If there are no groups, the loop never runs, so the division by ordCount never happens.
        progress?.Invoke($"0 / {ordCount}", 0.0);
        foreach (var g in orderedList)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var subset = BuildColumnSubset(columns, g.Value);
            // Every group gets the same names, grid size and pair filter, so each pair list should
            // line up by position. ComputePerMeasureRanges depends on that.
            var matrix = ScagnosticsMatrix.Compute(subset, names, gridSize, 0.0, false, pairFilter, cancellationToken);
            groupResults.Add(new GroupResult(g.Key, g.Value.Count, matrix));
            doneCount++;
            // After 3 of 4 groups, the reported fraction is 0.75.
            progress?.Invoke($"{g.Key}: {doneCount} / {ordCount}", (double)doneCount / ordCount);
        }

        // Per-Measure-Range: Min/Max pro Spalten-Paar pro Measure über Gruppen.
        var ranges = ComputePerMeasureRanges(groupResults, names);

        return new Result(groupResults, ranges, columns.Count, capped, originalCount);
    }

    private static string? ComposeLevel(IReadOnlyList<string[]> groupColumns, int row)
    {
        // With one group column, the value is returned unchanged, including null, and no join
        // takes place.
        if (groupColumns.Count == 1) return groupColumns[0][row];
        var parts = new string[groupColumns.Count];
        for (int k = 0; k < groupColumns.Count; k++)
        {
            string? v = groupColumns[k][row];
            if (v == null) return null;
            parts[k] = v;
        }
        // For example, "Niedrig" and "Premium" become "Niedrig|Premium".
        return string.Join(LevelSeparator, parts);
    }

    /// <summary>
    /// Copies the values at the given indices into new arrays, one per column. Because the indices
    /// were added in ascending order, the original row order is kept.
    /// </summary>
    private static IReadOnlyList<double[]> BuildColumnSubset(
        IReadOnlyList<double[]> columns, IReadOnlyList<int> rowIndices)
    {
        var sub = new double[columns.Count][];
        for (int c = 0; c < columns.Count; c++)
        {
            var col = columns[c];
            var s = new double[rowIndices.Count];
            for (int k = 0; k < rowIndices.Count; k++) s[k] = col[rowIndices[k]];
            sub[c] = s;
        }
        return sub;
    }

    private static string[] ResolveColumnNames(IReadOnlyList<string>? supplied, int n)
    {
        // Supplied names are only used if their count matches exactly. Otherwise all names are
        // replaced, so three columns with two names become Var1, Var2 and Var3.
        if (supplied != null && supplied.Count == n) return supplied.ToArray();
        var arr = new string[n];
        for (int i = 0; i < n; i++) arr[i] = $"Var{i + 1}";
        return arr;
    }

    /// <summary>
    /// The nine measures are read in this order, so each pair's ranges are emitted in this order
    /// too.
    /// </summary>
    private static readonly (string Name, Func<ScagnosticsEngine.Scores, double?> Get)[] _measureSelectors = new[]
    {
        ("Outlying", new Func<ScagnosticsEngine.Scores, double?>(s => s.Outlying)),
        ("Skewed",   s => s.Skewed),
        ("Sparse",   s => s.Sparse),
        ("Clumpy",   s => s.Clumpy),
        ("Striated", s => s.Striated),
        ("Monotonic",s => s.Monotonic),
        ("Stringy",  s => s.Stringy),
        ("Convex",   s => s.Convex),
        ("Skinny",   s => s.Skinny),
    };

    private static IReadOnlyList<PerMeasureRange> ComputePerMeasureRanges(
        IReadOnlyList<GroupResult> groups, IReadOnlyList<string> columnNames)
    {
        if (groups.Count == 0) return Array.Empty<PerMeasureRange>();
        // Pair-Liste aus erster Gruppe als Reference; alle Gruppen sollten dasselbe
        // Pair-Set haben (Compute nutzt dieselben Spalten + Filter).
        var refPairs = groups[0].Matrix.Pairs;
        var ranges = new List<PerMeasureRange>();
        // Pairs are taken from the first group's list, and each pair is looked up at the same
        // position in the other groups.
        for (int k = 0; k < refPairs.Count; k++)
        {
            var pref = refPairs[k];
            foreach (var (measureName, accessor) in _measureSelectors)
            {
                double min = double.PositiveInfinity, max = double.NegativeInfinity;
                int contributing = 0;
                foreach (var g in groups)
                {
                    // Robust gegen Pair-Drop: falls in einer Gruppe das Pair fehlte, side-skip
                    var p = k < g.Matrix.Pairs.Count ? g.Matrix.Pairs[k] : null;
                    // The entry at the same position must also have the same indices, or the group
                    // is left out for this pair.
                    if (p == null || p.IndexI != pref.IndexI || p.IndexJ != pref.IndexJ) continue;
                    // A missing engine, a null score or a NaN score means the group adds nothing
                    // to this measure.
                    var s = p.Engine == null ? null : accessor(p.Engine.Scores);
                    if (s == null || double.IsNaN(s.Value)) continue;
                    if (s.Value < min) min = s.Value;
                    if (s.Value > max) max = s.Value;
                    contributing++;
                }
                // A pair and measure with no usable score in any group produces no range entry.
                if (contributing == 0) continue;
                // For example, scores of 0.2, 0.5 and 0.35 give min 0.2, max 0.5, range 0.3 and a
                // count of 3. A single contributing group gives a range of 0.
                ranges.Add(new PerMeasureRange(
                    pref.IndexI, pref.IndexJ,
                    pref.ColumnNameI, pref.ColumnNameJ,
                    measureName, min, max, max - min, contributing));
            }
        }
        return ranges;
    }
}
