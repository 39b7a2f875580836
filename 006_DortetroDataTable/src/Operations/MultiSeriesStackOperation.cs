/*
 * Reshapes one table from wide to long format: for each kept input row it writes one output row
 * per source-column position, holding the carry-along values, an optional index value and, for
 * each series, the value from that series' source column at that position. Execute first checks
 * the input and the parameter type, that every series has the same number of source columns (at
 * least two), and that every named column exists. It then creates the output columns in a fixed
 * order (carry-along, index, series) and records a spec per column in outputColumns. The row loop
 * walks the same order with the outCol counter, so the two must stay in step. Series details are
 * resolved once into SeriesRuntimeSpec and reused for every row.
 */
using System.Globalization;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations;

/// <summary>
/// Chooses the optional index column: Off adds none, SourceColumnName writes the first series'
/// source column name for each position as text, and Position writes the zero-based position as a
/// number.
/// </summary>
public enum StackIndexMode
{
    Off = 0,
    SourceColumnName = 1,
    Position = 2
}

/// <summary>
/// One output column fed by an ordered list of source columns; the k-th source column of every
/// series lands on the same stacked row.
/// </summary>
public sealed class StackSeriesSpec
{
    public required string OutputColumnName { get; init; }
    public required IReadOnlyList<string> SourceColumns { get; init; }
}

/// <summary>
/// CarryAlongColumns are copied onto every stacked row produced from their input row; when
/// DropExcludedRows is false, excluded input rows are stacked too.
/// </summary>
public sealed class MultiSeriesStackParameters : ITableOperationParameters
{
    public required IReadOnlyList<StackSeriesSpec> Series { get; init; }
    public StackIndexMode IndexMode { get; init; } = StackIndexMode.SourceColumnName;
    public string IndexColumnName { get; init; } = "Index";
    public IReadOnlyList<string> CarryAlongColumns { get; init; } = new List<string>();
    public bool DropExcludedRows { get; init; } = true;
}

/// <summary>
/// Stacks one or more series of equally long source-column lists into long format.
/// Output schema: carry-along columns, optional Index column, and one column per series.
/// Each kept input row yields one output row per source-column position.
/// </summary>
public sealed class MultiSeriesStackOperation : ITableOperation
{
    public const string Key = "StackMultiSeries";
    public string OperationKey => Key;

    public static void RegisterDefault()
    {
        TableOperationFactory.Register(Key, () => new MultiSeriesStackOperation());
    }

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
    {
        // Each check returns a failed result instead of throwing, and no output is built until all
        // of them pass.
        if (inputs == null || inputs.Count != 1)
            return TableOperationResult<IDataStore>.Fail("MultiSeriesStack expects exactly one input table.");
        if (parameters is not MultiSeriesStackParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be MultiSeriesStackParameters.");
        var input = inputs[0];
        if (input == null)
            return TableOperationResult<IDataStore>.Fail("Input table is null.");
        if (p.Series == null || p.Series.Count == 0)
            return TableOperationResult<IDataStore>.Fail("At least one series required.");

        // Validate equal-length series
        var seriesLength = p.Series[0].SourceColumns?.Count ?? 0;
        // The length comes from series 0 and every other series must match it; a series with null
        // SourceColumns counts as length 0, so it fails here or in the loop below.
        if (seriesLength < 2)
            return TableOperationResult<IDataStore>.Fail("Each series must contain at least two columns.");
        for (int i = 1; i < p.Series.Count; i++)
        {
            var len = p.Series[i].SourceColumns?.Count ?? 0;
            if (len != seriesLength)
                return TableOperationResult<IDataStore>.Fail(
                    $"All series must have the same number of source columns; series 0 has {seriesLength}, series {i} has {len}.");
        }

        // Resolve and validate all source columns
        foreach (var ss in p.Series)
        {
            // Names go through ColumnReference.ExtractColumnName before the lookup, and the same
            // extraction is repeated wherever the name is used later.
            foreach (var col in ss.SourceColumns)
            {
                var name = ColumnReference.ExtractColumnName(col);
                if (!input.ContainsColumn(name))
                    return TableOperationResult<IDataStore>.Fail($"Series source column '{name}' not found.");
            }
        }
        foreach (var col in p.CarryAlongColumns)
        {
            var name = ColumnReference.ExtractColumnName(col);
            if (!input.ContainsColumn(name))
                return TableOperationResult<IDataStore>.Fail($"Carry-along column '{name}' not found.");
        }

        var result = new ArrowDataTableStore();

        // 1. Carry-along columns
        var outputColumns = new List<OutputColumnSpec>();
        foreach (var col in p.CarryAlongColumns)
        {
            var name = ColumnReference.ExtractColumnName(col);
            // A carry-along column is numeric in the output only when its input metadata says
            // Numerical; missing metadata falls back to categorical, so its values are written as
            // invariant-culture strings.
            var inputType = input.GetColumnMetadata(name)?.DataType ?? ColumnDataTypes.Categorical;
            var clrType = inputType == ColumnDataTypes.Numerical ? typeof(double) : typeof(string);
            result.AddColumn(name, clrType, new ColumnMetadata { DataType = inputType }, true);
            outputColumns.Add(new OutputColumnSpec
            {
                Kind = OutputColumnKind.Carry,
                SourceColumnName = name,
                IsNumerical = inputType == ColumnDataTypes.Numerical
            });
        }

        // 2. Index column (optional)
        if (p.IndexMode != StackIndexMode.Off)
        {
            // Position mode yields the numbers 0, 1, 2, ...; SourceColumnName mode yields text.
            var indexClrType = p.IndexMode == StackIndexMode.Position ? typeof(double) : typeof(string);
            var indexType = p.IndexMode == StackIndexMode.Position ? ColumnDataTypes.Numerical : ColumnDataTypes.Categorical;
            result.AddColumn(p.IndexColumnName, indexClrType, new ColumnMetadata { DataType = indexType }, true);
            outputColumns.Add(new OutputColumnSpec
            {
                Kind = OutputColumnKind.Index,
                IsNumerical = indexType == ColumnDataTypes.Numerical
            });
        }

        // 3. Series columns
        var seriesResolved = new List<SeriesRuntimeSpec>(p.Series.Count);
        foreach (var ss in p.Series)
        {
            // A series column is numeric only when every one of its source columns has Numerical
            // metadata; a single categorical or metadata-less source makes the whole output column
            // text, so a numeric 12.5 from another source is written as "12.5".
            bool allNumeric = true;
            var resolvedCols = new List<string>(ss.SourceColumns.Count);
            foreach (var col in ss.SourceColumns)
            {
                var name = ColumnReference.ExtractColumnName(col);
                resolvedCols.Add(name);
                var meta = input.GetColumnMetadata(name);
                if (meta == null || meta.DataType != ColumnDataTypes.Numerical)
                    allNumeric = false;
            }
            var outType = allNumeric ? ColumnDataTypes.Numerical : ColumnDataTypes.Categorical;
            var clrType = allNumeric ? typeof(double) : typeof(string);
            result.AddColumn(ss.OutputColumnName, clrType, new ColumnMetadata { DataType = outType }, true);
            outputColumns.Add(new OutputColumnSpec { Kind = OutputColumnKind.Series, IsNumerical = allNumeric });
            seriesResolved.Add(new SeriesRuntimeSpec { ResolvedSourceColumns = resolvedCols, IsNumerical = allNumeric });
        }

        // 4. Materialize stacked rows
        int totalRows = input.RowCount;
        // Each kept row yields seriesLength rows. With 3 input rows, one of them excluded, and
        // series of 4 columns, the output has 2 × 4 = 8 rows when DropExcludedRows is true and 12
        // when it is false.
        for (int r = 0; r < totalRows; r++)
        {
            if (p.DropExcludedRows && input.IsRowExcluded(r)) continue;
            for (int pos = 0; pos < seriesLength; pos++)
            {
                int newRow = result.AddRow();
                // outCol addresses result columns by position, in the order they were added above,
                // so it restarts at 0 for every new row.
                int outCol = 0;

                // Carry-along
                foreach (var col in p.CarryAlongColumns)
                {
                    var name = ColumnReference.ExtractColumnName(col);
                    var val = input.GetValue(r, name);
                    var spec = outputColumns[outCol];
                    // Null and DBNull leave the cell unset; in a numeric column a value
                    // TryToDouble cannot convert is also left unset instead of failing the
                    // operation.
                    if (val is not null && val is not DBNull)
                    {
                        if (spec.IsNumerical)
                        {
                            if (TryToDouble(val, out double dv)) result.SetValue(newRow, outCol, dv);
                        }
                        else
                        {
                            result.SetValue(newRow, outCol, Convert.ToString(val, CultureInfo.InvariantCulture));
                        }
                    }
                    outCol++;
                }

                // Index (uses first series' source column names as canonical positional names)
                if (p.IndexMode != StackIndexMode.Off)
                {
                    // The index always uses series 0's names. With series [Jan, Feb, Mar] first,
                    // position 1 is labelled "Feb" even though other series take their position-1
                    // value from differently named columns.
                    if (p.IndexMode == StackIndexMode.SourceColumnName)
                        result.SetValue(newRow, outCol, seriesResolved[0].ResolvedSourceColumns[pos]);
                    else
                        result.SetValue(newRow, outCol, (double)pos);
                    outCol++;
                }

                // Series values at position pos
                foreach (var ss in seriesResolved)
                {
                    // The same input row is read once per position, taking the pos-th source
                    // column of each series.
                    var colName = ss.ResolvedSourceColumns[pos];
                    var val = input.GetValue(r, colName);
                    if (val is not null && val is not DBNull)
                    {
                        if (ss.IsNumerical)
                        {
                            if (TryToDouble(val, out double dv)) result.SetValue(newRow, outCol, dv);
                        }
                        else
                        {
                            result.SetValue(newRow, outCol, Convert.ToString(val, CultureInfo.InvariantCulture));
                        }
                    }
                    outCol++;
                }
            }
        }

        return TableOperationResult<IDataStore>.Ok(result);
    }

    /// <summary>
    /// Converts double, float, int, long and decimal values, and strings RobustDoubleParser
    /// accepts, to double; any other type returns false. A NaN double passes through as a valid
    /// number.
    /// </summary>
    private static bool TryToDouble(object value, out double result)
    {
        switch (value)
        {
            case double d: result = d; return true;
            case float f: result = f; return true;
            case int i: result = i; return true;
            case long l: result = l; return true;
            case decimal m: result = (double)m; return true;
            case string s when RobustDoubleParser.TryParse(s, out var parsed):
                result = parsed; return true;
            default:
                result = double.NaN;
                return false;
        }
    }

    private enum OutputColumnKind { Carry, Index, Series }

    /// <summary>
    /// One entry per output column, in creation order; the carry-along loop reads it by outCol to
    /// choose between a numeric write and a text write.
    /// </summary>
    private sealed class OutputColumnSpec
    {
        public OutputColumnKind Kind;
        public string? SourceColumnName;
        public bool IsNumerical;
    }

    /// <summary>
    /// One series' source names after ExtractColumnName, in position order, plus whether its output
    /// column is numeric.
    /// </summary>
    private sealed class SeriesRuntimeSpec
    {
        public IReadOnlyList<string> ResolvedSourceColumns = null!;
        public bool IsNumerical;
    }
}
