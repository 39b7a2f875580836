/*
 * Joins a left and a right table on up to four key column pairs. Numeric keys match within
 * FloatEpsilon, and any other keys match by exact ordinal text. After validation, each side's
 * column selection is resolved and names present on both sides get suffixes. The output columns
 * are then laid out as ColumnSpec entries: left columns first, then right columns without the
 * right keys. Right rows are indexed into buckets by a key hash that rounds numbers to multiples
 * of epsilon. Each left row probes nearby buckets and confirms candidates with an exact tolerance
 * check. Unmatched rows are then added according to the join type.
 */
using System.Globalization;
using System.Text;
using Dortetro.DataTable.Enums;
using Dortetro.DataTable.Arrow;
namespace Dortetro.DataTable.Operations;
public sealed class JoinOperation : ITableOperation
{
    public const string Key = "Join";
    public string OperationKey => Key;

    public static void RegisterDefault()
    {
        TableOperationFactory.Register(Key, () => new JoinOperation());
    }

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
    {
        // Input 0 is always the left table and input 1 the right.
        if (inputs is null || inputs.Count != 2)
            return TableOperationResult<IDataStore>.Fail("Join requires exactly two input tables (left, right).");

        if (parameters is not JoinOperationParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be JoinOperationParameters.");

        var left  = inputs[0];
        var right = inputs[1];
        if (left is null || right is null)
            return TableOperationResult<IDataStore>.Fail("Input tables must not be null.");

        if (p.KeyPairs is null || p.KeyPairs.Count == 0)
            return TableOperationResult<IDataStore>.Fail("Join requires at least one key pair.");
        // The cap bounds the probe fan-out, since each numeric key multiplies the probes by up to
        // three (three to the fourth power gives 81 per left row).
        if (p.KeyPairs.Count > 4)
            return TableOperationResult<IDataStore>.Fail("Join supports at most 4 key pairs.");

        // Validate key pairs reference real columns
        foreach (var kp in p.KeyPairs)
        {
            // Every key column must be non-blank and present on its side before any output is
            // built; the first bad pair ends the call with a failure.
            if (string.IsNullOrWhiteSpace(kp.LeftColumn) || string.IsNullOrWhiteSpace(kp.RightColumn))
                return TableOperationResult<IDataStore>.Fail("Key pair has empty column name.");
            if (!left.ContainsColumn(kp.LeftColumn))
                return TableOperationResult<IDataStore>.Fail($"Left key column '{kp.LeftColumn}' not found.");
            if (!right.ContainsColumn(kp.RightColumn))
                return TableOperationResult<IDataStore>.Fail($"Right key column '{kp.RightColumn}' not found.");
        }

        // leftKeyNames and rightKeyNames are aligned by index, so position i in one is compared
        // with position i in the other.
        var leftKeyNames  = p.KeyPairs.Select(k => k.LeftColumn).ToList();
        var rightKeyNames = p.KeyPairs.Select(k => k.RightColumn).ToList();

        // ---- Resolve selections ----
        var leftResolved = ResolveSelection(left, p.LeftSelection, leftKeyNames);
        if (leftResolved.Error is not null)
            return TableOperationResult<IDataStore>.Fail(leftResolved.Error);
        var leftCols = leftResolved.Names!;

        // For the right side, drop the right key columns from the selection so
        // we never double-emit them — keys are already taken from the left side.
        var rightResolved = ResolveSelection(right, p.RightSelection, rightKeyNames);
        if (rightResolved.Error is not null)
            return TableOperationResult<IDataStore>.Fail(rightResolved.Error);
        // The right keys are removed before name conflicts are resolved, so a right key sharing a
        // left key's name does not cause the left key to be suffixed.
        var rightColsForOutput = rightResolved.Names!.Where(c => !rightKeyNames.Contains(c)).ToList();

        // ---- Conflict resolution: a name present on both sides gets SuffixLeft on the left
        // and SuffixRight on the right.
        var (leftOutputName, rightOutputName) = ResolveNameConflicts(
            leftCols, rightColsForOutput, p.SuffixLeft, p.SuffixRight);

        // Only the LEFT-side key columns are emitted. Map each left key to its right key so
        // unmatched right rows can still fill the key column from the right side.
        var rightKeyOutputSet = new Dictionary<string, string>(StringComparer.Ordinal);
        // If the same left column appears in two key pairs, the later pair's right column
        // overwrites the earlier one here.
        for (int i = 0; i < p.KeyPairs.Count; i++)
        {
            rightKeyOutputSet[p.KeyPairs[i].LeftColumn] = p.KeyPairs[i].RightColumn; // left → right for fallback below
        }

        var output = new ArrowDataTableStore();
        var emitSpecs = new List<ColumnSpec>();

        // Output columns are added in the same order as emitSpecs, so spec index i is output
        // column i in EmitJoinedRow.
        foreach (var lc in leftCols)
        {
            var meta = left.GetColumnMetadata(lc);
            var clrT = MapClr(meta);
            output.AddColumn(leftOutputName[lc], clrT,
                new ColumnMetadata { DataType = meta?.DataType ?? ColumnDataTypes.Categorical },
                true);
            emitSpecs.Add(new ColumnSpec
            {
                SourceSide = "L",
                SourceName = lc,
                OutputName = leftOutputName[lc],
                Type       = meta?.DataType ?? ColumnDataTypes.Categorical,
                RightKeyFallback = rightKeyOutputSet.TryGetValue(lc, out var rk) ? rk : null,
            });
        }
        // Right columns come after all left columns; their output names have already been made
        // unique against the left names.
        foreach (var rc in rightColsForOutput)
        {
            var meta = right.GetColumnMetadata(rc);
            var clrT = MapClr(meta);
            output.AddColumn(rightOutputName[rc], clrT,
                new ColumnMetadata { DataType = meta?.DataType ?? ColumnDataTypes.Categorical },
                true);
            emitSpecs.Add(new ColumnSpec
            {
                SourceSide = "R",
                SourceName = rc,
                OutputName = rightOutputName[rc],
                Type       = meta?.DataType ?? ColumnDataTypes.Categorical,
            });
        }

        // Build right-side hash index: key string → row indexes.
        var rightIndex = BuildRightIndex(right, rightKeyNames, p.FloatEpsilon);
        // Track which right rows are matched (for FullOuter).
        var matchedRight = new HashSet<int>();

        // Enumerate left rows.
        for (int lr = 0; lr < left.RowCount; lr++)
        {
            // Excluded left rows produce no output at all, not even in outer joins.
            if (left.IsRowExcluded(lr)) continue;
            var leftKeyValues = leftKeyNames.Select(n => left.GetValue(lr, n)).ToArray();
            var candidates = new List<int>();
            // Each probe names a different bucket, and a right row sits in exactly one bucket, so
            // a right row is added to candidates at most once.
            foreach (var variant in EnumerateProbeHashes(leftKeyValues, p.FloatEpsilon))
            {
                if (rightIndex.TryGetValue(variant, out var list))
                    foreach (int r in list)
                        if (KeysEqual(left, lr, leftKeyNames, right, r, rightKeyNames, p.FloatEpsilon))
                            candidates.Add(r);
            }

            // Matches are emitted in probe order and then in right-row order within each bucket,
            // so the output row order is not sorted by key.
            if (candidates.Count > 0)
            {
                foreach (int rr in candidates)
                {
                    // matchedRight is filled even for inner and left joins, but it is read only in
                    // the right and full outer pass.
                    matchedRight.Add(rr);
                    EmitJoinedRow(output, emitSpecs, left, lr, right, rr);
                }
            }
            else if (p.JoinType is JoinType.LeftOuter or JoinType.FullOuter)
            {
                // Passing -1 as the right row leaves every right-side cell empty.
                EmitJoinedRow(output, emitSpecs, left, lr, right, -1);
            }
        }

        // Right-outer / full-outer: emit unmatched right rows.
        if (p.JoinType is JoinType.RightOuter or JoinType.FullOuter)
        {
            // Right rows that matched no left row are appended after all left-driven rows; their
            // left non-key cells stay empty.
            for (int rr = 0; rr < right.RowCount; rr++)
            {
                if (right.IsRowExcluded(rr)) continue;
                if (matchedRight.Contains(rr)) continue;
                EmitJoinedRow(output, emitSpecs, left, -1, right, rr);
            }
        }

        return TableOperationResult<IDataStore>.Ok(output);
    }

    // ---- helpers ------------------------------------------------------------

    private static (IReadOnlyList<string>? Names, string? Error) ResolveSelection(
        IDataStore store,
        JoinColumnSelection selection,
        IReadOnlyList<string> keyNames)
    {
        // A null selection or All takes every visible column, and the key columns are included
        // only if they are visible.
        if (selection is null || selection.Mode == JoinColumnSelectionMode.All)
        {
            return (store.GetVisibleColumnNames().ToList(), null);
        }

        // Explicit names are validated before anything is returned, so a single unknown name fails
        // the whole join.
        var explicitNames = selection.ColumnNames?.ToList() ?? new List<string>();
        foreach (var n in explicitNames)
        {
            if (!store.ContainsColumn(n))
                return (null, $"Selected column '{n}' not found in input table.");
        }

        // Always union in key columns (which exist on this side by validation).
        var ordered = new List<string>(explicitNames);
        foreach (var k in keyNames)
        {
            // Keys missing from the selection are inserted at the front one by one, which reverses
            // their order: keys [a, b] with selection [c] give [b, a, c].
            if (!ordered.Contains(k)) ordered.Insert(0, k);
        }
        return (ordered, null);
    }

    private static (Dictionary<string, string> Left, Dictionary<string, string> Right) ResolveNameConflicts(
        IReadOnlyList<string> leftCols,
        IReadOnlyList<string> rightCols,
        string suffixL,
        string suffixR)
    {
        // taken spans both sides, so the final left and right names are all distinct.
        var leftOut  = new Dictionary<string, string>(StringComparer.Ordinal);
        var rightOut = new Dictionary<string, string>(StringComparer.Ordinal);
        var taken = new HashSet<string>(StringComparer.Ordinal);

        var rightSet = new HashSet<string>(rightCols, StringComparer.Ordinal);
        var leftSet  = new HashSet<string>(leftCols,  StringComparer.Ordinal);

        foreach (var lc in leftCols)
        {
            // Example with the default suffixes: "id" on both sides becomes "id_x" on the left and
            // "id_y" on the right.
            string target = rightSet.Contains(lc) ? lc + suffixL : lc;
            // MakeUnique covers the case where the suffixed name already exists as a plain column,
            // for example "id_x" selected alongside "id", giving "id_x_2".
            target = MakeUnique(target, taken);
            leftOut[lc] = target;
            taken.Add(target);
        }
        foreach (var rc in rightCols)
        {
            string target = leftSet.Contains(rc) ? rc + suffixR : rc;
            target = MakeUnique(target, taken);
            rightOut[rc] = target;
            taken.Add(target);
        }
        return (leftOut, rightOut);
    }

    /// <summary>
    /// Same scheme as in ConcatOperation: tries baseName, then baseName_2, baseName_3 and so on
    /// until a name is free.
    /// </summary>
    private static string MakeUnique(string baseName, HashSet<string> taken)
    {
        if (!taken.Contains(baseName)) return baseName;
        int n = 2;
        while (taken.Contains(baseName + "_" + n.ToString(CultureInfo.InvariantCulture)))
            n++;
        return baseName + "_" + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any data type other than Numerical, including missing metadata, is stored as string.
    /// </summary>
    private static Type MapClr(ColumnMetadata? meta) =>
        meta?.DataType == ColumnDataTypes.Numerical ? typeof(double) : typeof(string);

    private static Dictionary<string, List<int>> BuildRightIndex(IDataStore right, IReadOnlyList<string> rightKeyNames, double eps)
    {
        var idx = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (int r = 0; r < right.RowCount; r++)
        {
            // Excluded right rows are left out of the index, so they can never match and the outer
            // pass skips them as well.
            if (right.IsRowExcluded(r)) continue;
            var values = rightKeyNames.Select(n => right.GetValue(r, n)).ToArray();
            // Every right row is filed under exactly one hash, built by HashKeyValues from the
            // same normalization the probes use for non-numeric values.
            var key = HashKeyValues(values, eps);
            if (!idx.TryGetValue(key, out var list))
            {
                list = new List<int>();
                idx[key] = list;
            }
            list.Add(r);
        }
        return idx;
    }

    /// <summary>
    /// Yields every probe hash string that could possibly match the given key tuple under float-epsilon
    /// tolerance. When all key columns are non-numeric the tuple is strict and yields a single variant.
    /// When any key column is numeric we use quantization-boundary expansion: for each numeric column,
    /// emit the bin-1, bin, bin+1 variant so any value within eps of this one is reachable.
    /// </summary>
    private static IEnumerable<string> EnumerateProbeHashes(object?[] values, double eps)
    {
        // Pre-compute the per-column option list (1..3 variants each).
        var options = new string[values.Length][];
        for (int i = 0; i < values.Length; i++)
        {
            var v = values[i];
            // A null key reaches TryToDouble, falls to its default case and is hashed as "<NULL>";
            // numeric-looking strings are binned like numbers.
            if (TryToDouble(v!, out double d) && !double.IsNaN(d))
            {
                // Adding 0.0 turns a negative zero from Math.Round into positive zero, so "-0" and
                // "0" share a bucket. Example with eps 0.1: 0.349 gives bin 3, while 0.351 gives
                // bin 4.
                double bin = Math.Round(d / eps) + 0.0;
                // Distinct removes repeats when bin plus or minus one rounds back to bin for very
                // large values, so no bucket is probed twice.
                options[i] = new[]
                {
                    bin.ToString("R", CultureInfo.InvariantCulture),
                    (bin - 1.0).ToString("R", CultureInfo.InvariantCulture),
                    (bin + 1.0).ToString("R", CultureInfo.InvariantCulture),
                }.Distinct().ToArray();
            }
            else
            {
                options[i] = new[] { NormalizeForHash(v, eps) };
            }
        }

        // Cartesian product (usually 1 × 1 = 1, or 3 × … = a few).
        var indices = new int[values.Length];
        // The loop runs at least once, so a tuple with every column single-valued yields exactly
        // one probe.
        var sb = new StringBuilder();
        do
        {
            sb.Clear();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append('\u0001');
                sb.Append(options[i][indices[i]]);
            }
            yield return sb.ToString();

            // Increment indices odometer-style.
            int pos = values.Length - 1;
            while (pos >= 0)
            {
                // Like an odometer, the last column advances first and carries leftward; three
                // numeric keys give 27 probes.
                if (++indices[pos] < options[pos].Length) break;
                indices[pos] = 0;
                pos--;
            }
            // pos drops below zero only after every combination has been yielded.
            if (pos < 0) break;
        } while (true);
    }

    private static string HashKeyValues(object?[] values, double eps)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0) sb.Append('\u0001');
            sb.Append(NormalizeForHash(values[i], eps));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Null, DBNull and NaN all map to "&lt;NULL&gt;", so they share a bucket; ValuesEqual then
    /// rejects them, so null keys never join.
    /// </summary>
    private static string NormalizeForHash(object? value, double eps)
    {
        if (value is null or DBNull) return "<NULL>";
        if (TryToDouble(value, out double d))
        {
            if (double.IsNaN(d)) return "<NULL>";
            double bin = Math.Round(d / eps) + 0.0;
            return bin.ToString("R", CultureInfo.InvariantCulture);
        }
        // Non-numeric values compare by their invariant-culture text, so the string "abc" and any
        // object whose text is "abc" hash alike.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "<NULL>";
    }

    /// <summary>True value-and-NULL equality between two key tuples.</summary>
    private static bool KeysEqual(
        IDataStore left, int lr, IReadOnlyList<string> leftKeys,
        IDataStore right, int rr, IReadOnlyList<string> rightKeys,
        double eps)
    {
        // All key pairs must match, and the check stops at the first pair that differs.
        for (int i = 0; i < leftKeys.Count; i++)
        {
            object? lv = left.GetValue(lr, leftKeys[i]);
            object? rv = right.GetValue(rr, rightKeys[i]);
            if (!ValuesEqual(lv, rv, eps)) return false;
        }
        return true;
    }

    private static bool ValuesEqual(object? a, object? b, double eps)
    {
        bool aNull = a is null or DBNull;
        bool bNull = b is null or DBNull;
        if (aNull && bNull) return false;            // NULL never equals NULL
        if (aNull || bNull) return false;

        // Numbers and numeric-looking strings compare numerically, so "5" on one side matches 5.0
        // on the other.
        if (TryToDouble(a!, out double da) && TryToDouble(b!, out double db))
        {
            if (double.IsNaN(da) || double.IsNaN(db)) return false;
            // The bound is inclusive: with eps 0.1, 0.349 and 0.351 match because their difference
            // is 0.002.
            return Math.Abs(da - db) <= eps;
        }

        // Text comparison is ordinal and case-sensitive.
        string? sa = Convert.ToString(a, CultureInfo.InvariantCulture);
        string? sb = Convert.ToString(b, CultureInfo.InvariantCulture);
        return string.Equals(sa, sb, StringComparison.Ordinal);
    }

    /// <summary>
    /// Converts the listed numeric CLR types and strings that RobustDoubleParser can read; anything
    /// else yields NaN and false.
    /// </summary>
    private static bool TryToDouble(object value, out double result)
    {
        switch (value)
        {
            case double d: result = d; return true;
            case float f: result = f; return true;
            case int i: result = i; return true;
            case long l: result = l; return true;
            case decimal d: result = (double)d; return true;
            case string s when RobustDoubleParser.TryParse(s, out double parsed):
                result = parsed; return true;
            default:
                result = double.NaN; return false;
        }
    }

    /// <summary>
    /// A negative lr or rr means that side has no row, and the cells from that side are left empty.
    /// </summary>
    private static void EmitJoinedRow(
        ArrowDataTableStore output,
        List<ColumnSpec> specs,
        IDataStore left, int lr,
        IDataStore right, int rr)
    {
        // Each call appends exactly one output row, and cells are then filled by spec index.
        int newRow = output.AddRow();
        for (int i = 0; i < specs.Count; i++)
        {
            var spec = specs[i];
            object? value = null;
            if (spec.SourceSide == "L")
            {
                if (lr >= 0)
                {
                    value = left.GetValue(lr, spec.SourceName);
                }
                else if (rr >= 0 && spec.RightKeyFallback is not null)
                {
                    // LEFT-side key column in an unmatched right-outer row → fall back to the right value.
                    value = right.GetValue(rr, spec.RightKeyFallback);
                }
            }
            else if (spec.SourceSide == "R")
            {
                // Right-side columns never fall back to left values; only left key columns have a
                // fallback.
                if (rr >= 0)
                    value = right.GetValue(rr, spec.SourceName);
            }

            // Missing values are left unset rather than written as null.
            if (value is null or DBNull) continue;

            // A numerical value that cannot be converted leaves the cell empty instead of failing
            // the join.
            if (spec.Type == ColumnDataTypes.Numerical)
            {
                if (TryToDouble(value, out double d))
                    output.SetValue(newRow, i, d);
            }
            else
            {
                output.SetValue(newRow, i, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Describes one output column: which side and column it reads from, and how its values are
    /// stored.
    /// </summary>
    private sealed class ColumnSpec
    {
        public required string SourceSide { get; init; }   // "L" or "R"
        public required string SourceName { get; init; }
        public required string OutputName { get; init; }
        public required ColumnDataTypes Type { get; init; }
        public string? RightKeyFallback { get; init; }      // right-key name paired with a LEFT key column
    }
}
