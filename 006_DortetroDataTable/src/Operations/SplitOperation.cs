/*
 * Reshapes one long-format table into wide format. Rows that share the same carry-along values
 * collapse into one output row. Each distinct tuple of split-column values, crossed with each
 * value column, becomes one output column. Execute validates the parameters, then makes a single
 * pass over non-excluded rows that records split-key tuples in first-seen order and fills
 * per-group cell dictionaries. It then adds carry columns followed by value columns to a new store
 * and writes one row per group. Headers come from RenderSplitKeyNames, which applies full,
 * abbreviated or custom naming via SanitizeSegment; Execute then makes them unique with numeric
 * suffixes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations
{
    /// <summary>UNSTACK operation: turns a long-format table into wide format.</summary>
    /// <remarks>
    /// <para>The operation outputs one column per unique combination of values in
    /// <see cref="SplitOperationParameters.SplitColumns"/> ("split-keys") and value column,
    /// and one row per unique combination of <see cref="SplitOperationParameters.CarryAlongColumns"/>.</para>
    /// <para>For each (tuple, valueColumn) pair the input may contain multiple cells
    /// (e.g. many replicate rows of the same phase). Only the first occurrence is emitted.</para>
    /// <para>Output column names are produced according to the chosen
    /// <see cref="SplitNamingStrategy"/>; <see cref="SplitOperationParameters.ValueColumns"/> produce per-key
    /// prefixes when there is more than one value column.</para>
    /// </remarks>
    public sealed class SplitOperation : ITableOperation
    {
        /// <summary>Stable registry key for this operation.</summary>
        public const string Key = "Split";

        /// <inheritdoc />
        public string OperationKey => Key;

        /// <summary>Registers the default Split factory in <see cref="TableOperationFactory"/>.</summary>
        public static void RegisterDefault()
        {
            // Each Create call for this key gets a fresh instance; the class has no fields, and
            // Execute keeps all its working data in locals.
            TableOperationFactory.Register(Key, () => new SplitOperation());
        }

        /// <inheritdoc />
        public TableOperationResult<IDataStore> Execute(
            IReadOnlyList<IDataStore> inputs,
            ITableOperationParameters parameters)
        {
            // Validation stops at the first problem and returns a failed result instead of
            // throwing, so callers must check Success before reading Value.
            if (inputs == null || inputs.Count != 1)
            {
                return TableOperationResult<IDataStore>.Fail("Split expects exactly one input table.");
            }

            if (!(parameters is SplitOperationParameters p))
            {
                return TableOperationResult<IDataStore>.Fail("Parameters must be SplitOperationParameters.");
            }

            var input = inputs[0];
            if (input == null)
            {
                return TableOperationResult<IDataStore>.Fail("Input table is null.");
            }

            // More than three split columns is refused here, even though the rendering code itself
            // handles tuples of any length.
            if (p.SplitColumns == null || p.SplitColumns.Count < 1 || p.SplitColumns.Count > 3)
            {
                return TableOperationResult<IDataStore>.Fail(
                    "Split requires 1 to 3 split columns.");
            }

            if (p.ValueColumns == null || p.ValueColumns.Count == 0)
            {
                return TableOperationResult<IDataStore>.Fail(
                    "Split requires at least one value column.");
            }

            // Entries may be references rather than plain names; ExtractColumnName reduces each
            // one to the name used for lookups and for the carry and prefixed output headers.
            var splitNames = p.SplitColumns.Select(ColumnReference.ExtractColumnName).ToList();
            var valueNames = p.ValueColumns.Select(ColumnReference.ExtractColumnName).ToList();
            var carryNames = p.CarryAlongColumns.Select(ColumnReference.ExtractColumnName).ToList();

            foreach (var name in splitNames)
            {
                if (!input.ContainsColumn(name))
                {
                    return TableOperationResult<IDataStore>.Fail($"Split column '{name}' not found.");
                }
            }

            foreach (var name in valueNames)
            {
                if (!input.ContainsColumn(name))
                {
                    return TableOperationResult<IDataStore>.Fail($"Value column '{name}' not found.");
                }
            }

            foreach (var name in carryNames)
            {
                if (!input.ContainsColumn(name))
                {
                    return TableOperationResult<IDataStore>.Fail($"Carry-along column '{name}' not found.");
                }
            }

            // Discover unique split-keys preserving first-occurrence order. Carries are
            // grouped into a separate dictionary keyed by their joined string value.
            var splitKeys = new List<string[]>();
            // Keys are joined strings, so two tuples count as the same only when their joined text
            // matches exactly under ordinal comparison.
            var splitKeySeen = new HashSet<string>(StringComparer.Ordinal);
            // One bucket per distinct carry-along key; each bucket becomes exactly one output row.
            var groups = new Dictionary<string, GroupBucket>(StringComparer.Ordinal);

            int n = input.RowCount;
            for (int r = 0; r < n; r++)
            {
                // Excluded rows contribute neither split keys nor cells, so a split value that
                // appears only on excluded rows produces no output column.
                if (input.IsRowExcluded(r))
                {
                    continue;
                }

                var splitValues = new string[splitNames.Count];
                for (int i = 0; i < splitNames.Count; i++)
                {
                    // Null and DBNull become empty strings, so a missing split value forms its own
                    // key, which full and abbreviated naming render as "_".
                    splitValues[i] = ToStringSafe(input.GetValue(r, splitNames[i]));
                }

                string splitKey = string.Join(p.KeySeparator, splitValues);
                // Because only the first-seen tuple is stored, the order of splitKeys fixes the
                // left-to-right order of the generated output columns.
                if (splitKeySeen.Add(splitKey))
                {
                    splitKeys.Add(splitValues);
                }

                var carryValues = new string[carryNames.Count];
                for (int i = 0; i < carryNames.Count; i++)
                {
                    carryValues[i] = ToStringSafe(input.GetValue(r, carryNames[i]));
                }

                // Example: carry values ["S1","7"] with the default separator give the group key
                // "S1__7".
                string groupKey = string.Join(p.KeySeparator, carryValues);

                // Use a synthetic group key when no carry-along columns are selected.
                if (carryNames.Count == 0)
                {
                    // With no carry columns every row falls into one group, so the output has a
                    // single row, or none when the table is empty or every row is excluded.
                    groupKey = "_all_";
                }

                if (!groups.TryGetValue(groupKey, out var bucket))
                {
                    // The bucket keeps the carry strings of the group's first row; later rows in
                    // the same group have identical joined text.
                    bucket = new GroupBucket
                    {
                        CarryValues = carryValues,
                        Cells = new Dictionary<string, object>(StringComparer.Ordinal),
                    };
                    groups[groupKey] = bucket;
                }

                // First-occurrence wins per (splitKey, valueColumn) cell.
                foreach (var value in valueNames)
                {
                    // Example: split key "T5" and value column "Conc" give the cell key
                    // "T5__Conc", the same form orderedColumns uses later to fetch the cell.
                    string cellKey = splitKey + p.KeySeparator + value;
                    // Later rows with the same group, split key and value column are ignored even
                    // when the first stored value was null, so a null first cell leaves the output
                    // cell empty.
                    if (!bucket.Cells.ContainsKey(cellKey))
                    {
                        bucket.Cells[cellKey] = input.GetValue(r, value);
                    }
                }
            }

            // Build the output store.
            var output = new ArrowDataTableStore();

            for (int i = 0; i < carryNames.Count; i++)
            {
                // Carry columns are added first, so they occupy output indices 0 to
                // carryNames.Count-1, which the row-writing loop relies on.
                var carryMeta = input.GetColumnMetadata(carryNames[i]);
                // A column without metadata is treated as Categorical and stored as strings.
                var carryType = carryMeta?.DataType ?? ColumnDataTypes.Categorical;
                output.AddColumn(
                    carryNames[i],
                    carryType == ColumnDataTypes.Numerical ? typeof(double) : typeof(string),
                    new ColumnMetadata { DataType = carryType },
                    true);
            }

            // Pre-render all output column names so the GROUP loop can fill the grid.
            var splitKeyNames = RenderSplitKeyNames(splitKeys, p);
            // The raw joined keys are kept because the cell keys from the scan use them, not the
            // rendered names; index i lines up with splitKeyNames[i].
            var splitKeyStrings = splitKeys.Select(t => string.Join(p.KeySeparator, t)).ToList();

            // Disambiguate any collisions introduced by abbreviation. We append a
            // numeric tag if needed; deterministic across runs.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < splitKeyNames.Count; i++)
            {
                if (seen.Add(splitKeyNames[i]))
                {
                    continue;
                }

                // Example: rendered names ["Con","Con","Con"] become ["Con","Con_2","Con_3"]; a
                // tag already taken by an earlier name is skipped.
                int counter = 2;
                string tagged;
                do
                {
                    tagged = splitKeyNames[i] + "_" + counter.ToString(CultureInfo.InvariantCulture);
                    counter++;
                }
                while (!seen.Add(tagged));

                splitKeyNames[i] = tagged;
            }

            // Walk all (split-key, value-column) combinations. With multiple value
            // columns the names get a prefix derived from the value column.
            var orderedColumns = new List<(string key, string output, bool numeric)>();
            // Columns are added split-key first, value column second: with value columns V1, V2
            // and keys K1, K2 the order is V1_K1, V2_K1, V1_K2, V2_K2.
            for (int i = 0; i < splitKeyNames.Count; i++)
            {
                foreach (var value in valueNames)
                {
                    var valueMeta = input.GetColumnMetadata(value);
                    // A value column counts as numeric only when its metadata says Numerical;
                    // missing metadata yields a string column.
                    bool numeric = valueMeta?.DataType == ColumnDataTypes.Numerical;
                    // A single value column uses the bare split-key name; with several, the value
                    // column name is prefixed, e.g. "Conc_T5".
                    string outputName =
                        valueNames.Count == 1
                            ? splitKeyNames[i]
                            : value + "_" + splitKeyNames[i];
                    output.AddColumn(
                        outputName,
                        numeric ? typeof(double) : typeof(string),
                        new ColumnMetadata
                        {
                            DataType = numeric
                                ? ColumnDataTypes.Numerical
                                : ColumnDataTypes.Categorical,
                        },
                        true);

                    // An entry's position here equals its output column index minus
                    // carryNames.Count, which is how values are placed below.
                    orderedColumns.Add((splitKeyStrings[i] + p.KeySeparator + value, outputName, numeric));
                }
            }

            foreach (var entry in groups)
            {
                int row = output.AddRow();
                for (int i = 0; i < carryNames.Count; i++)
                {
                    var meta = input.GetColumnMetadata(carryNames[i]);
                    // Numeric carry values were turned into strings during the scan, so they are
                    // parsed back; a string that does not parse leaves the cell unset.
                    if (meta?.DataType == ColumnDataTypes.Numerical)
                    {
                        if (TryToDouble(entry.Value.CarryValues[i], out double d))
                        {
                            output.SetValue(row, i, d);
                        }
                    }
                    else
                    {
                        output.SetValue(row, i, entry.Value.CarryValues[i]);
                    }
                }

                for (int i = 0; i < orderedColumns.Count; i++)
                {
                    var (key, _, numeric) = orderedColumns[i];
                    // An absent cell (no row of this group had this split key), null or DBNull
                    // leaves the output cell unset.
                    if (!entry.Value.Cells.TryGetValue(key, out object val) || val == null || val is DBNull)
                    {
                        continue;
                    }

                    if (numeric)
                    {
                        // Values that cannot be converted are left unset rather than failing the
                        // operation.
                        if (TryToDouble(val, out double d))
                        {
                            output.SetValue(row, carryNames.Count + i, d);
                        }
                    }
                    else
                    {
                        // Invariant culture keeps the text independent of the current culture,
                        // e.g. 1.5 is written as "1.5".
                        output.SetValue(row, carryNames.Count + i, Convert.ToString(val, CultureInfo.InvariantCulture));
                    }
                }
            }

            return TableOperationResult<IDataStore>.Ok(output);
        }

        /// <summary>Renders a list of split-key tuples into output column names per the chosen strategy.</summary>
        /// <remarks>
        /// Exposed publicly for testability. Honours <see cref="SplitOperationParameters.KeySeparator"/>,
        /// <see cref="SplitOperationParameters.FullContentMaxLength"/>,
        /// <see cref="SplitOperationParameters.MinAbbreviationLength"/> and
        /// <see cref="SplitOperationParameters.CustomNameMap"/>.
        /// </remarks>
        public static List<string> RenderSplitKeyNames(
            IReadOnlyList<string[]> splitKeys,
            SplitOperationParameters p)
        {
            var names = new List<string>(splitKeys.Count);

            // Custom lookups use the raw joined values, not sanitized ones. A tuple missing from
            // the map gets the Full rendering, and custom names are added without sanitizing or a
            // length check.
            if (p.NamingStrategy == SplitNamingStrategy.Custom)
            {
                foreach (var tuple in splitKeys)
                {
                    string key = string.Join(p.KeySeparator, tuple);
                    if (p.CustomNameMap.TryGetValue(key, out string custom))
                    {
                        names.Add(custom);
                    }
                    else
                    {
                        names.Add(RenderFull(tuple, p));
                    }
                }

                return names;
            }

            if (p.NamingStrategy == SplitNamingStrategy.Abbreviated)
            {
                return RenderAbbreviated(splitKeys, p);
            }

            // Full strategy - try the full naming, but fall back to abbreviation if any
            // generated name exceeds FullContentMaxLength.
            foreach (var tuple in splitKeys)
            {
                string full = RenderFull(tuple, p);
                names.Add(full);
            }

            // The fallback is all-or-nothing: with the default limit of 40, one 41-character name
            // switches every column to abbreviated names.
            if (names.Any(n => n.Length > p.FullContentMaxLength))
            {
                return RenderAbbreviated(splitKeys, p);
            }

            return names;
        }

        private static string RenderFull(string[] tuple, SplitOperationParameters p)
        {
            // Example: ["Phase 1","Rep.A"] with separator "__" gives "Phase_1__Rep_A".
            return string.Join(p.KeySeparator, tuple.Select(SanitizeSegment));
        }

        private static List<string> RenderAbbreviated(
            IReadOnlyList<string[]> splitKeys,
            SplitOperationParameters p)
        {
            // Execute builds every tuple from the same split columns, so the first tuple sets the
            // dimension for all of them; an empty list yields an empty result.
            int dim = splitKeys.Count == 0 ? 0 : splitKeys[0].Length;

            // For each split-column, build a value→abbreviation lookup such that all
            // distinct values for that column are unique.
            var perColumnLookup = new List<Dictionary<string, string>>(dim);
            for (int i = 0; i < dim; i++)
            {
                // Abbreviations are chosen per split column, independently of the other columns.
                var distinct = splitKeys.Select(t => t[i]).Distinct().ToList();
                var lookup = new Dictionary<string, string>(StringComparer.Ordinal);

                int minLen = p.MinAbbreviationLength;
                // Grows the prefix length until every distinct value in this column has a
                // different prefix. Example: "Control" and "Contrast" collide at lengths 3, 4 and
                // 5 and separate at 6, as "Contro" and "Contra".
                while (true)
                {
                    var trial = new Dictionary<string, string>(StringComparer.Ordinal);
                    var trialSeen = new HashSet<string>(StringComparer.Ordinal);
                    bool collision = false;

                    foreach (var value in distinct)
                    {
                        string sanitized = SanitizeSegment(value);
                        // A value no longer than the current length is used whole.
                        string abbreviated = sanitized.Length <= minLen
                            ? sanitized
                            : sanitized.Substring(0, minLen);

                        if (!trialSeen.Add(abbreviated))
                        {
                            collision = true;
                            // Below 32 the trial is abandoned at the first collision; at 32 or
                            // more the colliding prefix is kept so every value still gets an
                            // entry.
                            if (minLen < 32)
                            {
                                break;
                            }
                        }

                        trial[value] = abbreviated;
                    }

                    // At 32 the loop stops with collisions still in place. Values that sanitize to
                    // the same text, such as "a b" and "a.b", never separate, and Execute's
                    // numeric suffixes resolve any duplicate names that result.
                    if (!collision || minLen >= 32)
                    {
                        lookup = trial;
                        break;
                    }

                    minLen++;
                }

                perColumnLookup.Add(lookup);
            }

            var result = new List<string>(splitKeys.Count);
            foreach (var tuple in splitKeys)
            {
                var pieces = new string[dim];
                for (int i = 0; i < dim; i++)
                {
                    // Every raw value of the tuple is present in the lookup, because the lookup
                    // was built from these same tuples.
                    pieces[i] = perColumnLookup[i][tuple[i]];
                }

                result.Add(string.Join(p.KeySeparator, pieces));
            }

            return result;
        }

        private static string SanitizeSegment(string raw)
        {
            // Empty segments become "_" so no name part is blank; ToStringSafe maps null and
            // DBNull to empty, so missing values also end up here.
            if (string.IsNullOrEmpty(raw))
            {
                return "_";
            }

            var sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                // Every other character, including spaces and dots, becomes "_", so the length is
                // unchanged; char.IsLetterOrDigit also accepts non-ASCII letters and digits.
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }

            return sb.ToString();
        }

        private static string ToStringSafe(object value)
        {
            return value == null || value is DBNull
                ? string.Empty
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static bool TryToDouble(object value, out double result)
        {
            // Only double, float, int, long, decimal and parseable strings convert; other types
            // such as short or bool return false with NaN.
            switch (value)
            {
                case double d:
                    result = d;
                    return true;
                case float f:
                    result = f;
                    return true;
                case int i:
                    result = i;
                    return true;
                case long l:
                    result = l;
                    return true;
                case decimal m:
                    result = (double)m;
                    return true;
                case string s when RobustDoubleParser.TryParse(s, out double parsed):
                    result = parsed;
                    return true;
                default:
                    result = double.NaN;
                    return false;
            }
        }

        /// <summary>
        /// Per-group state during the scan: the carry strings for the output row and the first
        /// value seen for each split key and value column pair.
        /// </summary>
        private sealed class GroupBucket
        {
            public string[] CarryValues { get; init; } = Array.Empty<string>();

            public Dictionary<string, object> Cells { get; init; } =
                new Dictionary<string, object>(StringComparer.Ordinal);
        }
    }
}
