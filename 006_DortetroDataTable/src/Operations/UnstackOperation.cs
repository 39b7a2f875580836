/*
 * Turns one long table into a wide one by grouping rows on their id values and spreading each key
 * tuple's value cells across generated columns. Execute first validates and cleans the three
 * column lists and collects the passthrough columns. It then makes one pass over the non-excluded
 * rows, filling lists that share a group index: the id values, the first passthrough values and a
 * map from (key tuple, value column) to a cell value. Finally it creates the id, passthrough and
 * generated columns in that order, through one name set, and writes one output row per group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations;

/// <summary>
/// Pivots a long table into a normal, wide, editable table: one row per
/// unique id-tuple, one output column per unique (key-tuple · value) pair,
/// plus the id columns and the visible passthrough columns. Rows are in
/// first-appearance order (the caller pipes it through Sort if it cares).
///
/// Header collisions between generated and existing column names get a
/// deterministic "_2", "_3", … suffix.
/// </summary>
public sealed class UnstackOperation : ITableOperation
{
    public const string Key = "Unstack";

    private const string HeaderSep = " · ";
    /// <summary>
    /// Joins a key tuple to a value column name in cell-map keys, such as "North" + NUL + "Sales".
    /// </summary>
    private const char CellSep = '\0';

    public string OperationKey => Key;

    public static void RegisterDefault()
        => TableOperationFactory.Register(Key, () => new UnstackOperation());

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters? parameters)
    {
        // Bad input comes back as a failed result rather than an exception.
        if (inputs == null || inputs.Count != 1)
            return TableOperationResult<IDataStore>.Fail(
                "Unstack expects exactly one input table.");
        if (parameters is not UnstackOperationParameters p)
            return TableOperationResult<IDataStore>.Fail(
                "Parameters must be UnstackOperationParameters.");
        var input = inputs[0];
        if (input == null)
            return TableOperationResult<IDataStore>.Fail("Input table is null.");

        // Clean can empty a list that was non-empty, for example one holding only blanks, so the
        // count check must come after cleaning.
        var ids = Clean(p.IdColumns);
        var keys = Clean(p.KeyColumns);
        var values = Clean(p.ValueColumns);
        if (ids.Count == 0 || keys.Count == 0 || values.Count == 0)
            return TableOperationResult<IDataStore>.Fail(
                "Unstack requires at least one id, one key and one value column.");

        foreach (var col in ids.Concat(keys).Concat(values))
            if (!input.ContainsColumn(col))
                return TableOperationResult<IDataStore>.Fail(
                    $"Column '{col}' not found in input table.");

        var idSet = new HashSet<string>(ids, StringComparer.Ordinal);
        var keySet = new HashSet<string>(keys, StringComparer.Ordinal);
        var valueSet = new HashSet<string>(values, StringComparer.Ordinal);
        // Rejects one column used in two roles, such as "Region" as both id and key.
        if (idSet.Overlaps(keySet) || idSet.Overlaps(valueSet) || keySet.Overlaps(valueSet))
            return TableOperationResult<IDataStore>.Fail(
                "Id, key and value columns must be distinct.");

        // Passthrough: every visible non-hidden column that isn't an id/key/value.
        var idsSet = idSet; var keysSet = keySet; var valuesSet = valueSet;
        // Passthrough names follow input column order, and the output columns follow the same
        // order.
        var pass = new List<string>();
        for (int i = 0; i < input.ColumnCount; i++)
        {
            var name = input.GetColumnName(i);
            if (!string.IsNullOrEmpty(name) && !input.IsColumnHidden(i)
                && !idsSet.Contains(name) && !keysSet.Contains(name)
                && !valuesSet.Contains(name))
                pass.Add(name);
        }

        var valueIsNumeric = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var v in values)
        {
            var m = input.GetColumnMetadata(v);
            // A value column without metadata counts as non-numeric, so its generated columns
            // become text.
            valueIsNumeric[v] = m != null && m.DataType == ColumnDataTypes.Numerical;
        }

        // idTuples, cell and passFirst grow together and share the group index tIdx, which is also
        // the output row index.
        var idTuples = new List<object[]>();
        var idToTupleIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var tupleOrder = new List<string>();
        var tupleSeen = new HashSet<string>(StringComparer.Ordinal);
        var cell = new List<Dictionary<string, object>>();
        var passFirst = new List<Dictionary<string, object>>();

        for (int r = 0; r < input.RowCount; r++)
        {
            if (input.IsRowExcluded(r)) continue;

            var tuple = ids.Select(id => Den(input.GetValue(r, id))).ToArray();
            // Groups are matched on invariant strings joined by " · ". Null and "" therefore fall
            // into one group, and so do the number 1 and the string "1".
            var tupleKey = JoinTuple(tuple.Select(v => v == null
                ? string.Empty
                : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty));
            if (!idToTupleIndex.TryGetValue(tupleKey, out int tIdx))
            {
                tIdx = idTuples.Count;
                idToTupleIndex[tupleKey] = tIdx;
                idTuples.Add(tuple);
                cell.Add(new Dictionary<string, object>(StringComparer.Ordinal));
                passFirst.Add(new Dictionary<string, object>(StringComparer.Ordinal));
            }

            // Only the first row of a group supplies passthrough values. A null from that row is
            // stored too, so later rows cannot replace it.
            foreach (var pCol in pass)
                if (!passFirst[tIdx].ContainsKey(pCol))
                    passFirst[tIdx][pCol] = Den(input.GetValue(r, pCol))!;

            var kt = JoinTuple(keys.Select(k => Norm(input.GetValue(r, k))));
            // The joined key is empty only with a single key column whose value is null or empty.
            // Such a row still creates its group and passthrough values but adds no cells.
            if (kt.Length == 0) continue;
            if (tupleSeen.Add(kt)) tupleOrder.Add(kt);

            // Rows that repeat an id tuple and key tuple overwrite the earlier cell, so the last
            // one wins.
            foreach (var v in values)
                cell[tIdx][kt + CellSep + v] = Den(input.GetValue(r, v))!;
        }

        // Build output.
        var output = new ArrowDataTableStore();
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Registering id and passthrough names in used first means a generated header that clashes
        // with them gets the suffix instead.
        foreach (var id in ids) AddCloned(output, input, id, used);
        foreach (var pCol in pass) AddCloned(output, input, pCol, used);

        var outCols = new List<(string ktKey, string valueCol, bool numeric)>();
        // With exactly one value column the headers are the bare key tuples
        // (no " · " separator); with two or more value columns they get the
        // qualified "key tuple · value column" form so the sources stay
        // distinguishable.
        bool valueOnly = values.Count == 1;
        foreach (var kt in tupleOrder)
            foreach (var v in values)
            {
                // Key "North" with values Sales and Cost gives "North · Sales" and "North · Cost".
                // With Sales alone it gives "North", or "North_2" if a passthrough column is
                // already named "North".
                var name = Unique(valueOnly ? kt : kt + HeaderSep + v, used);
                output.AddColumn(name,
                    valueIsNumeric[v] ? typeof(double) : typeof(string),
                    new ColumnMetadata { DataType = valueIsNumeric[v]
                        ? ColumnDataTypes.Numerical : ColumnDataTypes.Text }, true);
                outCols.Add((kt, v, valueIsNumeric[v]));
            }

        int idCount = ids.Count;
        for (int t = 0; t < idTuples.Count; t++)
        {
            int row = output.AddRow();
            int c = 0;
            // c++ has already advanced, so c - 1 is the column being written, and its output
            // metadata decides whether the value is converted to double.
            for (int i = 0; i < idCount; i++) Set(output, row, c++, idTuples[t][i], IsNumericOut(output, c - 1));
            foreach (var pCol in pass) { passFirst[t].TryGetValue(pCol, out var pv); Set(output, row, c++, pv, IsNumericOut(output, c - 1)); }
            foreach (var (ktKey, valueCol, numeric) in outCols)
            {
                // Cells that are absent, null, or numeric but not convertible are left unset in
                // the output.
                if (cell[t].TryGetValue(ktKey + CellSep + valueCol, out var cv) && cv != null)
                {
                    if (numeric && TryToDouble(cv, out var d)) output.SetValue(row, c, d);
                    else if (!numeric) output.SetValue(row, c, Convert.ToString(cv, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
                }
                c++;
            }
        }
        return TableOperationResult<IDataStore>.Ok(output);
    }

    /// <summary>
    /// Strips column references to bare names, drops blank names and removes ordinal duplicates,
    /// keeping first-seen order.
    /// </summary>
    private static List<string> Clean(IEnumerable<string>? cols)
        => (cols ?? Enumerable.Empty<string>()).Select(c => ColumnReference.ExtractColumnName(c ?? string.Empty))
            .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToList();

    private static object? Den(object? v) => v is DBNull ? null : v;

    /// <summary>
    /// Gives the string form used for key tuples, with null and DBNull both mapping to "".
    /// </summary>
    private static string Norm(object? v)
        => v is null || v is DBNull ? string.Empty : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    private static string JoinTuple(IEnumerable<string> parts) => string.Join(HeaderSep, parts);

    private static void AddCloned(ArrowDataTableStore output, IDataStore input, string col, HashSet<string> used)
    {
        // The cloned column keeps the input's CLR type, and its data type falls back to
        // Categorical when there is no metadata.
        var type = input.GetColumnClrType(input.GetColumnIndex(col));
        var meta = input.GetColumnMetadata(col);
        var name = Unique(col, used);
        output.AddColumn(name, type, new ColumnMetadata { DataType = meta?.DataType ?? ColumnDataTypes.Categorical }, true);
    }

    private static string Unique(string baseName, HashSet<string> used)
    {
        var b = string.IsNullOrEmpty(baseName) ? "col" : baseName;
        string name = b; int n = 1;
        while (!used.Add(name)) name = b + "_" + (++n).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return name;
    }

    private static bool IsNumericOut(ArrowDataTableStore store, int colIndex)
    {
        var m = store.GetColumnMetadata(colIndex);
        return m != null && m.DataType == ColumnDataTypes.Numerical;
    }

    private static void Set(ArrowDataTableStore output, int row, int col, object? value, bool numeric)
    {
        // Nulls, and numeric targets whose value does not convert, leave the cell unset.
        if (value == null) return;
        if (numeric)
        {
            if (TryToDouble(value, out var d)) output.SetValue(row, col, d);
        }
        else
        {
            output.SetValue(row, col, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        }
    }

    private static bool TryToDouble(object? value, out double result)
    {
        switch (value)
        {
            case double d: result = d; return true;
            case float f: result = f; return true;
            case int i: result = i; return true;
            case long l: result = l; return true;
            case decimal dec: result = (double)dec; return true;
            case string s when RobustDoubleParser.TryParse(s, out var parsed): result = parsed; return true;
            // Types not listed, such as short or bool, fail here and give NaN.
            default: result = double.NaN; return false;
        }
    }
}
