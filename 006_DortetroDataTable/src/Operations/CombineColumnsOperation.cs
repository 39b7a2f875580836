/*
 * Stacks several source columns of one table into label/value pairs, emitting one output row per
 * live source cell. The label holds the source column name and the data column holds the cell.
 * Execute validates the parameters and decides whether the data column is numeric. It gathers
 * optional carry-along columns and rejects name collisions before building the schema. Rows are
 * then written in input-row order, and within each row in source-column order, so the cells from
 * one input row stay adjacent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations;

public sealed class CombineColumnsOperation : ITableOperation
{
    public const string Key = "CombineColumns";

    public string OperationKey => Key;

    /// <summary>
    /// Registers a factory under Key so the operation can be created by its key.
    /// </summary>
    public static void RegisterDefault() =>
        TableOperationFactory.Register(Key, () => new CombineColumnsOperation());

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
    {
        if (inputs is null || inputs.Count != 1)
            return TableOperationResult<IDataStore>.Fail("CombineColumns expects exactly one input table.");

        if (parameters is not CombineColumnsOperationParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be CombineColumnsOperationParameters.");

        var input = inputs[0];
        if (input is null)
            return TableOperationResult<IDataStore>.Fail("Input table is null.");

        if (p.SourceColumns is null || p.SourceColumns.Count < 2)
            return TableOperationResult<IDataStore>.Fail("CombineColumns requires at least two source columns.");

        if (string.IsNullOrWhiteSpace(p.DataColumnName))
            return TableOperationResult<IDataStore>.Fail("DataColumnName must not be empty.");

        if (string.IsNullOrWhiteSpace(p.LabelColumnName))
            return TableOperationResult<IDataStore>.Fail("LabelColumnName must not be empty.");

        // The label and data values are written to separate columns by name, so identical names
        // would make the two columns collide.
        if (string.Equals(p.DataColumnName, p.LabelColumnName, StringComparison.Ordinal))
            return TableOperationResult<IDataStore>.Fail("DataColumnName and LabelColumnName must differ.");

        // The list keeps duplicates, so a column listed twice is stacked twice per row; only
        // sourceSet below drops them.
        var sourceColumns = p.SourceColumns.Select(ColumnReference.ExtractColumnName).ToList();

        foreach (var column in sourceColumns)
        {
            if (!input.ContainsColumn(column))
                return TableOperationResult<IDataStore>.Fail($"Column '{column}' not found.");
        }

        var sourceSet = new HashSet<string>(sourceColumns, StringComparer.Ordinal);

        // Numerical only if every source column is numerical — otherwise the Value column
        // would carry a mix of doubles and raw tokens and violate the schema.
        var numerical = sourceColumns.All(n => input.GetColumnMetadata(n)?.DataType == ColumnDataTypes.Numerical);

        // Carry-along set, reflecting current visibility (hidden columns excluded).
        var carried = new List<string>();
        if (p.IncludeNonSelected)
        {
            for (var c = 0; c < input.ColumnCount; c++)
            {
                // Source columns are excluded from the carried set, but they are still stacked
                // even when hidden.
                if (input.IsColumnHidden(c)) continue;
                var name = input.GetColumnName(c);
                if (!sourceSet.Contains(name))
                    carried.Add(name);
            }
        }

        var reserved = new HashSet<string>(StringComparer.Ordinal) { p.LabelColumnName, p.DataColumnName };
        if (p.IncludeRowIndex)
            reserved.Add("RowIndex");

        foreach (var name in carried)
        {
            // Add returns false when the name is already reserved, for example a carried column
            // named "Source" under the default label name.
            if (!reserved.Add(name))
                return TableOperationResult<IDataStore>.Fail(
                    $"Carry-along column '{name}' collides with an output column name (Label/Data/RowIndex).");
        }

        var output = new ArrowDataTableStore();
        // Output column order is label, data, the optional RowIndex, then the carried columns in
        // input order.
        output.AddColumn(p.LabelColumnName, typeof(string),
            new ColumnMetadata { DataType = ColumnDataTypes.Categorical }, true);
        output.AddColumn(p.DataColumnName, numerical ? typeof(double) : typeof(string),
            new ColumnMetadata { DataType = numerical ? ColumnDataTypes.Numerical : ColumnDataTypes.Categorical },
            true);
        if (p.IncludeRowIndex)
        {
            output.AddColumn("RowIndex", typeof(double),
                new ColumnMetadata { DataType = ColumnDataTypes.Numerical }, true);
        }

        foreach (var name in carried)
        {
            var sourceIndex = input.GetColumnIndex(name);
            var metadata = input.GetColumnMetadata(name);
            output.AddColumn(
                name,
                input.GetColumnClrType(sourceIndex),
                new ColumnMetadata { DataType = metadata?.DataType ?? ColumnDataTypes.Categorical },
                true);
        }

        var rowCount = input.RowCount;
        for (var r = 0; r < rowCount; r++)
        {
            if (input.IsRowExcluded(r))
                continue;

            foreach (var source in sourceColumns)
            {
                // An excluded cell produces no output row at all, unlike an unconvertible numeric
                // value below.
                if (input.IsCellExcluded(r, source))
                    continue;

                var raw = input.GetValue(r, source);

                // With SkipEmpty off, empty cells still produce a row, carrying an unset numeric
                // value or an empty string.
                if (p.SkipEmpty)
                {
                    if (raw is null or DBNull) continue;
                    if (raw is string s && string.IsNullOrWhiteSpace(s)) continue;
                    if (raw is double dd && double.IsNaN(dd)) continue;
                    if (raw is float ff && float.IsNaN(ff)) continue;
                }

                var dest = output.AddRow();
                // The label is the extracted column name, not the encoded reference from the
                // parameters.
                output.SetValue(dest, p.LabelColumnName, source);

                if (numerical)
                {
                    // An unconvertible value leaves the data cell unset, but the row and its label
                    // remain.
                    if (TryToDouble(raw, out var d))
                        output.SetValue(dest, p.DataColumnName, d);
                }
                else
                {
                    // The invariant culture keeps text the same across locales; 1.5 becomes "1.5",
                    // never "1,5".
                    var text = raw is null or DBNull
                        ? string.Empty
                        : Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
                    output.SetValue(dest, p.DataColumnName, text);
                }

                if (p.IncludeRowIndex)
                    output.SetValue(dest, "RowIndex", (double)(r + 1));

                // Carried values are repeated on every row stacked from the same input row.
                foreach (var name in carried)
                {
                    var value = input.GetValue(r, name);
                    if (value is not null and not System.DBNull)
                        output.SetValue(dest, name, value);
                }
            }
        }

        return TableOperationResult<IDataStore>.Ok(output);
    }

    /// <summary>
    /// NaN counts as no value, but infinities pass; any type not listed, including null, is
    /// rejected.
    /// </summary>
    private static bool TryToDouble(object? value, out double result)
    {
        switch (value)
        {
            case double d:
                result = d;
                return !double.IsNaN(d);
            case float f:
                result = f;
                return !float.IsNaN(f);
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
                return !double.IsNaN(parsed);
            default:
                result = double.NaN;
                return false;
        }
    }
}
