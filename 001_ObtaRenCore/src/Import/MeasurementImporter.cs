/*
 * Reads an already loaded table of measurements and writes its values into the rows and columns of
 * an IDataStore. GuessRunIdColumn and AutoMap only propose a run-number column and
 * source-to-target column pairs. Preview and Apply both go through Run: MatchRows maps each table
 * row to a store row, then each mapped cell is converted, checked against what the store already
 * holds, and queued. Apply writes the queue inside one bulk load; Preview only reports. Header
 * matching throughout depends on Canonical, so names are compared after case, whitespace,
 * separators and unit suffixes are removed.
 */
namespace ObtaRen.Core.Import;

using System.Globalization;
using Dortetro.DataTable;
using Dortetro.DataTable.Enums;

/// <summary>
/// Column guesses and the matching + writing rules of the measurement import.
/// Guessing only proposes — nothing is written until the dialog applies the plan.
/// </summary>
public static class MeasurementImporter {
    /// <summary>
    /// Entries must already be in canonical form (lowercase, no whitespace, '_' or '-'), since
    /// headers are canonicalized before lookup; a header "Run-No." canonicalizes to "runno." and
    /// matches.
    /// </summary>
    private static readonly HashSet<string> RunIdNames = new(StringComparer.Ordinal) {
        "run", "runs", "runid", "runno", "runno.", "runnumber", "runorder", "lauf", "laufnr", "laufnr.",
        "laufnummer", "versuch", "versuchsnr", "versuchsnummer", "nr", "nr.", "no", "no.", "#", "std",
        "stdorder", "standardreihenfolge",
    };

    /// <summary>
    /// Only the opening brackets are searched; Canonical cuts everything from the first one found,
    /// so the closing bracket never matters.
    /// </summary>
    private static readonly char[] UnitBrackets = { '[', '(' };

    /// <summary>
    /// Tries to find the column carrying the completed Design's run numbers: first by header
    /// name, then by content (1..N each exactly once, no text).
    /// </summary>
    public static int GuessRunIdColumn(TabularTable table, int runCount) {
        ArgumentNullException.ThrowIfNull(table);
        // A header-name hit wins before any content test, even when that column's values would not
        // pass LooksLikeRunNumbers.
        for (int col = 0; col < table.ColumnCount; col++) {
            if (RunIdNames.Contains(Canonical(table.Headers[col]))) {
                return col;
            }
        }

        // Columns are tried left to right and the first one whose values pass the run-number test
        // is returned; -1 means no guess.
        for (int col = 0; col < table.ColumnCount; col++) {
            if (LooksLikeRunNumbers(table, col, runCount)) {
                return col;
            }
        }

        return -1;
    }

    /// <summary>
    /// Proposes a source column per target (tab order): header names equal after canonicalization
    /// (case, whitespace, separators, a trailing "[unit]"/"(unit)"). Each source column is used
    /// at most once; targets without a guess stay unmapped.
    /// </summary>
    public static IReadOnlyList<MeasurementMapping> AutoMap(
        TabularTable table,
        IReadOnlyList<(int Column, string Name)> targets,
        int runIdColumn = -1) {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(targets);

        // When two headers canonicalize to the same key, the leftmost column keeps it; headers
        // that canonicalize to an empty string are never offered.
        var byCanonical = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int col = 0; col < table.ColumnCount; col++) {
            if (col == runIdColumn) {
                continue;
            }

            string key = Canonical(table.Headers[col]);
            if (key.Length > 0 && !byCanonical.ContainsKey(key)) {
                byCanonical[key] = col;
            }
        }

        var used = new HashSet<int>();
        var result = new List<MeasurementMapping>();
        foreach ((int column, string name) in targets) {
            // used.Add fails for a source already given to an earlier target, so a second target
            // with the same canonical name stays unmapped rather than sharing the column.
            if (byCanonical.TryGetValue(Canonical(name), out int source) && used.Add(source)) {
                result.Add(new MeasurementMapping(column, name, source));
            }
        }

        return result;
    }

    /// <summary>
    /// Preview run (writes nothing).
    /// </summary>
    public static MeasurementImportResult Preview(IDataStore store, TabularTable table, MeasurementImportPlan plan) {
        return Run(store, table, plan, commit: false);
    }

    /// <summary>
    /// Applying snapshot: builds the entire change set first; unmatched runs (unless only matching
    /// runs are imported) and conflicts under <see cref="ImportConflictPolicy.Abort"/> write nothing at all.
    /// </summary>
    /// <exception cref="DataStoreException">Undo/storage hard limit of the DataStore.</exception>
    public static MeasurementImportResult Apply(IDataStore store, TabularTable table, MeasurementImportPlan plan) {
        return Run(store, table, plan, commit: true);
    }

    private static MeasurementImportResult Run(IDataStore store, TabularTable table, MeasurementImportPlan plan, bool commit) {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Mappings.Count == 0) {
            throw new TabularImportException("Import.NoMapping");
        }

        var issues = new List<ImportIssue>();
        var issueCells = new List<CellRef>();
        var writes = new List<(int Row, int Column, object? Value)>();
        int headerOffset = table.HadHeaderRow ? 2 : 1;

        int[] rowMap = MatchRows(store, table, plan, issues, headerOffset, out int matched, out int unmatched);

        int conflicts = 0;
        int skipped = 0;
        for (int row = 0; row < table.RowCount; row++) {
            int run = rowMap[row];
            if (run < 0) {
                continue; // unmatched — reported once on the identifier cell, not per attribute
            }

            foreach (MeasurementMapping mapping in plan.Mappings) {
                TabularCell cell = table.Cell(row, mapping.SourceColumn);
                if (cell.IsEmpty) {
                    continue;
                }

                string header = HeaderOf(table, mapping.SourceColumn);
                object? value;
                // Text targets (no data type or a string CLR type) take the raw cell text, so
                // dates and unparsable text are only rejected for numeric targets.
                if (!IsNumericColumn(store, mapping.TargetColumn)) {
                    value = cell.Text; // text attributes accept anything
                } else if (cell.Kind == TabularCellKind.Date) {
                    issues.Add(new ImportIssue(ImportIssueKind.DateNotNumeric, headerOffset + row, header, mapping.TargetName, cell.Text));
                    issueCells.Add(new CellRef(run, mapping.TargetColumn));
                    continue;
                } else if (cell.IsNumber) {
                    value = cell.Number;
                } else {
                    issues.Add(new ImportIssue(ImportIssueKind.NotParsable, headerOffset + row, header, mapping.TargetName, cell.Text));
                    issueCells.Add(new CellRef(run, mapping.TargetColumn));
                    continue;
                }

                // A conflict is counted under every policy; only FillEmptyOnly drops the value
                // here, while Abort is decided after all rows are scanned.
                if (Occupied(store, run, mapping.TargetColumn, value)) {
                    conflicts++;
                    if (plan.Conflict == ImportConflictPolicy.FillEmptyOnly) {
                        skipped++;
                        issues.Add(new ImportIssue(ImportIssueKind.ConflictSkipped, headerOffset + row, header, mapping.TargetName, cell.Text));
                        continue;
                    }
                }

                writes.Add((run, mapping.TargetColumn, value));
            }
        }

        // The whole change set is discarded when Abort meets any conflict, or when unmatched rows
        // exist and the plan does not restrict the import to matching runs. Preview reports the
        // same outcome, so the dialog can show it before applying.
        bool notApplied = (plan.Conflict == ImportConflictPolicy.Abort && conflicts > 0)
            || (!plan.OnlyMatchingRuns && unmatched > 0);

        if (notApplied) {
            return new MeasurementImportResult(0, conflicts, 0, matched, unmatched, true, issues, Array.Empty<CellRef>());
        }

        // The try/finally ensures EndBulkLoad runs even if a SetValue call throws partway through
        // the queue.
        if (commit && writes.Count > 0) {
            store.BeginBulkLoad();
            try {
                foreach ((int row, int column, object? value) in writes) {
                    store.SetValue(row, column, value);
                }
            } finally {
                store.EndBulkLoad();
            }
        }

        return new MeasurementImportResult(writes.Count, conflicts, skipped, matched, unmatched, false, issues, issueCells);
    }

    private static int[] MatchRows(
        IDataStore store,
        TabularTable table,
        MeasurementImportPlan plan,
        List<ImportIssue> issues,
        int headerOffset,
        out int matched,
        out int unmatched) {
        var map = new int[table.RowCount];
        // Keeps the 1-based file line of the first table row that claimed each store row, so later
        // duplicates can be reported against it.
        var claimed = new Dictionary<int, int>(); // run -> first 1-based row
        matched = 0;
        unmatched = 0;
        string idHeader = plan.MatchMode == ImportMatchMode.RunId ? HeaderOf(table, plan.RunIdSourceColumn) : string.Empty;

        for (int row = 0; row < table.RowCount; row++) {
            int run;
            string idText = string.Empty;
            if (plan.MatchMode == ImportMatchMode.RowOrder) {
                // Row order maps table row i to store row i; table rows beyond the store's row
                // count are unmatched and reported with their 1-based position.
                run = row < store.RowCount ? row : -1;
                if (run < 0) {
                    issues.Add(new ImportIssue(ImportIssueKind.RowOutOfRange, headerOffset + row, string.Empty, string.Empty, (row + 1).ToString(CultureInfo.InvariantCulture)));
                }
            } else {
                TabularCell id = table.Cell(row, plan.RunIdSourceColumn);
                idText = id.Text;
                // Numbers are rounded before matching, so 3.4 becomes 3 and maps to store row
                // index 2; 0, negatives, values above the store's row count and non-numbers all
                // become -1.
                int number = id.IsNumber ? (int)Math.Round(id.Number) : -1;
                run = number >= 1 && number <= store.RowCount ? number - 1 : -1;
                if (run < 0) {
                    issues.Add(new ImportIssue(ImportIssueKind.NoMatchingRun, headerOffset + row, idHeader, string.Empty, idText));
                }
            }

            // Only the first table row naming a run keeps it; each later row with the same run
            // becomes unmatched and is reported as a duplicate.
            if (run >= 0 && claimed.TryGetValue(run, out int firstRow)) {
                issues.Add(new ImportIssue(ImportIssueKind.DuplicateRunId, headerOffset + row, idHeader, string.Empty, idText.Length > 0 ? idText : firstRow.ToString(CultureInfo.InvariantCulture)));
                run = -1;
            } else if (run >= 0) {
                claimed[run] = headerOffset + row;
            }

            map[row] = run;
            if (run >= 0) {
                matched++;
            } else {
                unmatched++;
            }
        }

        return map;
    }

    private static bool IsNumericColumn(IDataStore store, int column) {
        // Treated as numeric only when the column has a data type and its CLR type is not string.
        return store.GetColumnMetadata(column).DataType != ColumnDataTypes.None
            && store.GetColumnClrType(column) != typeof(string);
    }

    private static bool Occupied(IDataStore store, int row, int column, object? newValue) {
        object? existing = store.GetValue(row, column);
        // null and DBNull count as empty, so writing there is never a conflict.
        if (existing is null or DBNull) {
            return false;
        }

        if (existing is double d) {
            // A NaN or infinite double also counts as empty; an equal value is no conflict, e.g.
            // existing 2.5 with new 2.5 returns false.
            return double.IsFinite(d) && (newValue is not double n || !d.Equals(n));
        }

        string text = existing.ToString() ?? string.Empty;
        // Non-double values are compared by their ordinal string form; whitespace-only existing
        // text counts as empty.
        return !string.IsNullOrWhiteSpace(text) && !string.Equals(text, newValue?.ToString(), StringComparison.Ordinal);
    }

    /// <summary>1..RunCount, each exactly once, nothing that is not a number.</summary>
    private static bool LooksLikeRunNumbers(TabularTable table, int column, int runCount) {
        // An empty table never qualifies, so the content guess returns -1 instead of accepting a
        // column with no values.
        if (table.RowCount == 0) {
            return false;
        }

        var seen = new HashSet<int>();
        for (int row = 0; row < table.RowCount; row++) {
            TabularCell cell = table.Cell(row, column);
            if (!cell.IsNumber) {
                return false;
            }

            double d = cell.Number;
            // Values within 1e-9 of an integer count as whole, so 4.0000000001 passes and 4.5
            // fails.
            if (Math.Abs(d - Math.Round(d)) > 1e-9) {
                return false;
            }

            int n = (int)Math.Round(d);
            // The upper bound is the larger of runCount and the table's row count; any repeated
            // value rejects the column.
            if (n < 1 || n > Math.Max(runCount, table.RowCount) || !seen.Add(n)) {
                return false;
            }
        }

        return true;
    }

    private static string HeaderOf(TabularTable table, int column) {
        // Out-of-range indices, including the -1 "no column" value, yield an empty header instead
        // of throwing.
        return column >= 0 && column < table.Headers.Count ? table.Headers[column] : string.Empty;
    }

    /// <summary>
    /// Header names are comparable case-, whitespace- and separator-insensitively; a trailing
    /// "[unit]" or "(unit)" does not count.
    /// </summary>
    private static string Canonical(string name) {
        string s = (name ?? string.Empty).Trim();
        int unit = s.IndexOfAny(UnitBrackets);
        // The cut happens only when the bracket is not the first character, so a header like "(g)"
        // is kept whole.
        if (unit > 0) {
            s = s[..unit];
        }

        // "Yield [g]" becomes "Yield " after the cut and then "yield"; "Run-No." becomes "runno.".
        return new string(s.Where(ch => !char.IsWhiteSpace(ch) && ch != '_' && ch != '-').ToArray()).ToLowerInvariant();
    }
}
