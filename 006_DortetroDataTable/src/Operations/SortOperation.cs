/*
 * Reorders the non-excluded rows of one table by one or more key columns and writes them, with
 * every non-hidden column, into a new store. Execute checks each key and uses the column metadata
 * to note whether it is numeric. It then builds one object array per live row, holding the
 * output-column values, any extra key-column values and the source row index.
 * SortComparer.StableSort orders these arrays using the key entries and the name-to-slot map. The
 * output is then filled by re-reading the input at each array's source row, so converted values
 * affect only the ordering.
 */
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.DataTableTransformation;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations;

/// <summary>
/// Ascending defaults to true; setting it to false reverses the order for this key.
/// </summary>
public sealed class SortKey
{
    public required string Column { get; init; }
    public bool Ascending { get; init; } = true;
}

public sealed class SortOperationParameters : ITableOperationParameters
{
    /// <summary>Ordered sort keys. First key is primary; subsequent keys are tiebreakers.</summary>
    public required IReadOnlyList<SortKey> Keys { get; init; }
}

/// <summary>
/// Total-order stable sort over an input table by one or more columns.
/// Emits non-excluded rows only; output column set equals the input's non-hidden column set.
/// </summary>
public sealed class SortOperation : ITableOperation
{
    public const string Key = "Sort";
    public string OperationKey => Key;

    public static void RegisterDefault()
    {
        TableOperationFactory.Register(Key, () => new SortOperation());
    }

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
    {
        if (inputs == null || inputs.Count != 1)
            return TableOperationResult<IDataStore>.Fail("Sort expects exactly one input table.");
        if (parameters is not SortOperationParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be SortOperationParameters.");
        var input = inputs[0];
        if (input == null)
            return TableOperationResult<IDataStore>.Fail("Input table is null.");
        if (p.Keys == null || p.Keys.Count == 0)
            return TableOperationResult<IDataStore>.Fail("Sort requires at least one sort key.");

        var entries = new List<SortColumnEntry>(p.Keys.Count);
        foreach (var key in p.Keys)
        {
            // A null key or a blank column name fails the whole sort.
            if (key == null || string.IsNullOrWhiteSpace(key.Column))
                return TableOperationResult<IDataStore>.Fail("Empty sort-key column name.");
            var name = ColumnReference.ExtractColumnName(key.Column);
            if (!input.ContainsColumn(name))
                return TableOperationResult<IDataStore>.Fail($"Column '{name}' not found in input table.");
            var meta = input.GetColumnMetadata(name);
            // Whether a key is numeric comes only from column metadata; a column without metadata
            // is treated as non-numeric.
            bool isNumeric = meta != null && meta.DataType == ColumnDataTypes.Numerical;
            entries.Add(new SortColumnEntry
            {
                ColumnName = name,
                IsNumeric = isNumeric,
                Ascending = key.Ascending
            });
        }

        var outputColumnNames = new List<string>();
        var outputColumnIsNumeric = new List<bool>();
        var result = new ArrowDataTableStore();
        for (int i = 0; i < input.ColumnCount; i++)
        {
            if (input.IsColumnHidden(i)) continue;
            var name = input.GetColumnName(i);
            var meta = input.GetColumnMetadata(i);
            bool isNumeric = meta != null && meta.DataType == ColumnDataTypes.Numerical;
            outputColumnNames.Add(name);
            outputColumnIsNumeric.Add(isNumeric);
            result.AddColumn(name, input.GetColumnClrType(i),
                new ColumnMetadata { DataType = meta?.DataType ?? ColumnDataTypes.Categorical }, true);
        }

        // Maps names to positions in the row arrays; a sort key on a hidden column is placed
        // after the output columns, and the last slot of each row holds its source row index.
        var colIndexByName = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < outputColumnNames.Count; i++)
            colIndexByName[outputColumnNames[i]] = i;
        var rowColumnNames = new List<string>(outputColumnNames);
        var rowColumnIsNumeric = new List<bool>(outputColumnIsNumeric);
        // A key column that already has a slot gets no second one, including when several keys
        // name the same column.
        foreach (var entry in entries)
        {
            if (colIndexByName.ContainsKey(entry.ColumnName)) continue;
            colIndexByName[entry.ColumnName] = rowColumnNames.Count;
            rowColumnNames.Add(entry.ColumnName);
            rowColumnIsNumeric.Add(entry.IsNumeric);
        }

        var liveRows = new List<object?[]>(input.RowCount);
        for (int srcRow = 0; srcRow < input.RowCount; srcRow++)
        {
            if (input.IsRowExcluded(srcRow)) continue;
            var row = new object?[rowColumnNames.Count + 1];
            row[^1] = srcRow;
            for (int c = 0; c < rowColumnNames.Count; c++)
            {
                var raw = input.GetValue(srcRow, rowColumnNames[c]);
                // Null and DBNull both become null in the row array.
                if (raw is null || raw is DBNull)
                {
                    row[c] = null;
                    continue;
                }
                // In numeric columns convertible values are stored as double, so a string "10" and
                // an int 9 both become doubles; a value that does not convert is kept as its raw
                // object in the same slot.
                if (rowColumnIsNumeric[c] && TryToDouble(raw, out double d))
                    row[c] = d;
                else
                    row[c] = raw;
            }
            liveRows.Add(row);
        }

        var sorted = SortComparer.StableSort(liveRows.ToArray(), entries, colIndexByName);

        foreach (var row in sorted)
        {
            int newRow = result.AddRow();
            // Reads the source row back from the final slot; the output copies the original input
            // values, not the doubles built for the comparison.
            int sourceRow = (int)row[^1]!;
            for (int c = 0; c < outputColumnNames.Count; c++)
            {
                var value = input.GetValue(sourceRow, outputColumnNames[c]);
                if (value is not null && value is not DBNull)
                    result.SetValue(newRow, c, value);
            }
        }

        return TableOperationResult<IDataStore>.Ok(result);
    }

    /// <summary>
    /// Converts double, float, int, long and decimal values, and strings RobustDoubleParser
    /// accepts; a NaN double or a string that parses to NaN is accepted as numeric.
    /// </summary>
    private static bool TryToDouble(object value, out double result)
    {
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
            case string s when RobustDoubleParser.TryParse(s, out var parsed):
                result = parsed;
                return true;
            default:
                result = double.NaN;
                return false;
        }
    }
}
