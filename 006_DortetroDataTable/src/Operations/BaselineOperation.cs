/*
 * Rebases the chosen numeric columns of a single table against a per-column reference value,
 * either subtracting it or expressing each value as a percentage of it. Execute first validates
 * the inputs and collects the live (non-excluded) row indices. It computes one baseline per column
 * from those rows through ReadNumeric and TryComputeBaseline. It then builds an output store with
 * the visible columns and copies each live row, transforming only the selected columns. Excluded
 * rows and hidden columns never reach the output, and cells that cannot be transformed are left
 * unset rather than failing the operation.
 */
using System.Collections.Generic;
using System.Linq;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations;

public sealed class BaselineOperation : ITableOperation
{
    public const string Key = "Baseline";

    public string OperationKey => Key;

    /// <summary>
    /// Registers a factory under Key so the operation can be created by its key.
    /// </summary>
    public static void RegisterDefault() =>
        TableOperationFactory.Register(Key, () => new BaselineOperation());

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
    {
        if (inputs is null || inputs.Count != 1)
            return TableOperationResult<IDataStore>.Fail("Baseline expects exactly one input table.");

        if (parameters is not BaselineOperationParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be BaselineOperationParameters.");

        var input = inputs[0];
        if (input is null)
            return TableOperationResult<IDataStore>.Fail("Input table is null.");

        if (p.Columns is null || p.Columns.Count == 0)
            return TableOperationResult<IDataStore>.Fail("Baseline requires at least one column.");

        // Parameters may hold encoded references, so bare names are extracted before every lookup
        // below.
        var sourceColumns = p.Columns.Select(ColumnReference.ExtractColumnName).ToList();

        foreach (var column in sourceColumns)
        {
            if (!input.ContainsColumn(column))
                return TableOperationResult<IDataStore>.Fail($"Column '{column}' not found.");
        }

        // This check makes the Take in TryComputeBaseline take at least one value, so its Average
        // never runs on an empty sequence.
        if (p.Method == BaselineMethod.SubtractMeanFirstN && p.NRows < 1)
            return TableOperationResult<IDataStore>.Fail("NRows must be >= 1 for SubtractMeanFirstN.");

        // The same live-row list drives both the baseline computation and the output rows, so
        // excluded rows affect neither.
        var liveRows = new List<int>(input.RowCount);
        for (var i = 0; i < input.RowCount; i++)
            if (!input.IsRowExcluded(i)) liveRows.Add(i);

        var columnSet = new HashSet<string>(sourceColumns, System.StringComparer.Ordinal);
        // Baselines are computed up front for every column, so one column without numeric data
        // fails the whole operation before any output is built.
        var baselines = new Dictionary<string, double>(System.StringComparer.Ordinal);

        foreach (var column in sourceColumns)
        {
            var values = ReadNumeric(input, column, liveRows);
            if (!TryComputeBaseline(p, values, out var baseline, out var error))
                return TableOperationResult<IDataStore>.Fail($"Column '{column}': {error}");
            baselines[column] = baseline;
        }

        var output = new ArrowDataTableStore();
        var outputColumns = new List<string>();

        for (var c = 0; c < input.ColumnCount; c++)
        {
            // Hidden columns are dropped from the output entirely, including any selected for
            // transformation.
            if (input.IsColumnHidden(c)) continue;

            var name = input.GetColumnName(c);
            outputColumns.Add(name);

            var metadata = input.GetColumnMetadata(c);
            // Transformed columns are always redeclared as double/Numerical; other columns keep
            // their CLR type and fall back to Categorical when no metadata exists.
            if (columnSet.Contains(name))
            {
                output.AddColumn(
                    name,
                    typeof(double),
                    new ColumnMetadata { DataType = ColumnDataTypes.Numerical },
                    true);
            }
            else
            {
                var clr = input.GetColumnClrType(c);
                output.AddColumn(
                    name,
                    clr,
                    new ColumnMetadata { DataType = metadata?.DataType ?? ColumnDataTypes.Categorical },
                    true);
            }
        }

        var isPercent = p.Method is BaselineMethod.PercentOfFirst
            or BaselineMethod.PercentOfLast or BaselineMethod.PercentOfMax;

        foreach (var source in liveRows)
        {
            var dest = output.AddRow();

            foreach (var name in outputColumns)
            {
                if (columnSet.Contains(name))
                {
                    // Non-numeric or NaN source cells are left unset in the output row.
                    if (!TryToDouble(input.GetValue(source, name), out var raw))
                        continue;

                    var baseline = baselines[name];
                    double transformed;
                    if (isPercent)
                    {
                        // A zero baseline makes every percentage undefined, so the column's cells
                        // are left empty for all rows.
                        if (baseline == 0.0)
                            continue;
                        // For example, baseline 50 and raw 75 give 150; with a subtract method the
                        // same values give 25.
                        transformed = raw / baseline * 100.0;
                    }
                    else
                    {
                        transformed = raw - baseline;
                    }

                    // Infinite inputs or overflowing divisions produce non-finite results, which
                    // are left unset.
                    if (double.IsNaN(transformed) || double.IsInfinity(transformed))
                        continue;

                    output.SetValue(dest, name, transformed);
                }
                else
                {
                    var value = input.GetValue(source, name);
                    // Null and DBNull values are skipped, so those cells stay unset in the output.
                    if (value is not null and not System.DBNull)
                        output.SetValue(dest, name, value);
                }
            }
        }

        return TableOperationResult<IDataStore>.Ok(output);
    }

    /// <summary>
    /// Collects the convertible values of one column in live-row order; unconvertible cells are
    /// dropped, so "first" and "last" mean the first and last numeric live values.
    /// </summary>
    private static List<double> ReadNumeric(
        IDataStore input,
        string column,
        List<int> liveRows)
    {
        var values = new List<double>(liveRows.Count);
        foreach (var row in liveRows)
        {
            if (TryToDouble(input.GetValue(row, column), out var d))
                values.Add(d);
        }
        return values;
    }

    private static bool TryComputeBaseline(
        BaselineOperationParameters p,
        List<double> values,
        out double baseline,
        out string error)
    {
        baseline = double.NaN;
        error = string.Empty;

        // A custom baseline needs no data, so it succeeds even when the column has no numeric
        // values.
        if (p.Method == BaselineMethod.SubtractCustom)
        {
            baseline = p.CustomValue;
            return true;
        }

        if (values.Count == 0)
        {
            error = "no numeric values available for baseline.";
            return false;
        }

        baseline = p.Method switch
        {
            BaselineMethod.SubtractFirst or BaselineMethod.PercentOfFirst => values[0],
            BaselineMethod.SubtractLast or BaselineMethod.PercentOfLast => values[^1],
            BaselineMethod.SubtractMin => values.Min(),
            BaselineMethod.SubtractMax or BaselineMethod.PercentOfMax => values.Max(),
            BaselineMethod.SubtractMean => values.Average(),
            BaselineMethod.SubtractMedian => Median(values),
            BaselineMethod.SubtractMeanFirstN => values.Take(System.Math.Min(p.NRows, values.Count)).Average(),
            _ => double.NaN
        };

        return !double.IsNaN(baseline);
    }

    /// <summary>
    /// Sorts a copy; for [1, 3, 5, 7] mid is 2 and the result is (3 + 5) / 2 = 4, while an odd
    /// count returns the middle element.
    /// </summary>
    private static double Median(List<double> values)
    {
        var sorted = values.OrderBy(x => x).ToArray();
        var mid = sorted.Length / 2;
        return sorted.Length % 2 == 1
            ? sorted[mid]
            : (sorted[mid - 1] + sorted[mid]) / 2.0;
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
