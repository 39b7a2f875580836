/*
 * Combines two or more tables side by side into one new store. Each input's visible columns are
 * appended in input order. ByName keeps only the first column seen under each name. Any other mode
 * keeps every column and renames clashes with a per-input label. Column layouts are recorded first
 * as ColumnSpec entries, then enough rows are added, and finally each column's cells are copied
 * row by row from its source store. Cell i of an output column comes from row i of its source, so
 * rows are aligned by index rather than by any key.
 */
using System.Globalization;
using System.Text;
using Dortetro.DataTable.Enums;
using Dortetro.DataTable.Arrow;
namespace Dortetro.DataTable.Operations;
public sealed class ConcatOperation : ITableOperation
{
    public const string Key = "Concat";
    public string OperationKey => Key;

    /// <summary>Register this operation with <see cref="TableOperationFactory"/>.</summary>
    public static void RegisterDefault()
    {
        TableOperationFactory.Register(Key, () => new ConcatOperation());
    }

    /// <summary>
    /// The two-argument form passes no table names, so labels fall back to T1, T2 and so on.
    /// </summary>
    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
        => Execute(inputs, parameters, null);

    /// <summary>Concatenate <paramref name="inputs"/> column-wise, using labels for name collisions.</summary>
    /// <param name="inputs">Tables to concatenate (2 or more).</param>
    /// <param name="parameters">Match mode. For ByPosition all inputs must have the same column count.</param>
    /// <param name="inputTableNames">Optional upstream table names (e.g. input kind keys) aligned with inputs.</param>
    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters,
        IReadOnlyList<string>? inputTableNames)
    {
        if (inputs is null || inputs.Count < 2)
            return TableOperationResult<IDataStore>.Fail("Concat requires at least two input tables.");

        if (parameters is not ConcatOperationParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be ConcatOperationParameters.");

        // Every input is checked before anything is built, so a null anywhere fails the whole call
        // and no partial output is returned.
        for (int i = 0; i < inputs.Count; i++)
        {
            if (inputs[i] is null)
                return TableOperationResult<IDataStore>.Fail($"Input table at index {i} is null.");
        }

        // Max output rows across all inputs (short columns append nothing beyond their RowCount).
        int totalRows = 0;
        // For example, inputs with 10, 25 and 7 rows give 25 output rows; the shorter sources
        // leave their trailing cells empty.
        for (int i = 0; i < inputs.Count; i++)
            if (inputs[i].RowCount > totalRows) totalRows = inputs[i].RowCount;

        // taken holds every output column name assigned so far, compared ordinally; both the
        // ByName skip and the ByPosition rename consult it.
        var output = new ArrowDataTableStore();
        var columnSpecs = new List<ColumnSpec>();
        var taken = new HashSet<string>(StringComparer.Ordinal);

        // ByPosition only checks that the column counts agree; columns are still taken in input
        // order and named through the collision logic below.
        if (p.MatchMode == ConcatMatchMode.ByPosition)
        {
            int refCols = inputs[0].ColumnCount;
            for (int k = 1; k < inputs.Count; k++)
            {
                if (inputs[k].ColumnCount != refCols)
                    return TableOperationResult<IDataStore>.Fail(
                        $"ByPosition concat requires identical column count; table 0 has {refCols}, table {k} has {inputs[k].ColumnCount}.");
            }
        }

        for (int t = 0; t < inputs.Count; t++)
        {
            var src = inputs[t];
            // A supplied name is cleaned by SafeLabel; inputs beyond the end of inputTableNames,
            // or all inputs when none are given, get T plus their 1-based index.
            string label = inputTableNames is not null && t < inputTableNames.Count
                ? SafeLabel(inputTableNames[t])
                : "T" + (t + 1);

            // Visible columns only.
            var srcColumns = src.GetVisibleColumnNames();

            for (int c = 0; c < srcColumns.Count; c++)
            {
                string srcName = srcColumns[c];
                // In ByName mode the first table that has a given name supplies that column, and
                // same-named columns in later tables are dropped, not merged.
                if (p.MatchMode == ConcatMatchMode.ByName)
                {
                    if (!taken.Contains(srcName))
                    {
                        AppendColumn(output, src, srcName, srcName, columnSpecs, taken);
                    }
                }
                else
                {
                    // Example: if "price" is already taken and this is input 2 with no names
                    // given, the column becomes "price_T2", or "price_T2_2" if that is taken too.
                    string unique = taken.Contains(srcName)
                        ? MakeUnique(srcName + "_" + label, taken)
                        : srcName;
                    AppendColumn(output, src, srcName, unique, columnSpecs, taken);
                }
            }
        }

        // All rows must exist before the copy loop, because SetValue addresses cells by row index.
        for (int r = 0; r < totalRows; r++)
            output.AddRow();

        // ci is also the output column index, because AppendColumn adds each output column and its
        // spec in the same order.
        for (int ci = 0; ci < columnSpecs.Count; ci++)
        {
            var spec = columnSpecs[ci];
            int srcRows = spec.SourceStore.RowCount;
            for (int r = 0; r < srcRows; r++)
            {
                object? raw = spec.SourceStore.GetValue(r, spec.SourceName);
                // Null and DBNull source values are skipped, leaving the output cell empty.
                if (raw is null || raw is DBNull) continue;

                if (spec.IsNumerical)
                {
                    // A numerical value that TryToDouble cannot convert is dropped silently,
                    // leaving the cell empty rather than failing the operation.
                    if (TryToDouble(raw, out double d))
                        output.SetValue(r, ci, d);
                }
                else
                {
                    output.SetValue(r, ci, Convert.ToString(raw, CultureInfo.InvariantCulture));
                }
            }
        }

        return TableOperationResult<IDataStore>.Ok(output);
    }

    private static void AppendColumn(
        ArrowDataTableStore output,
        IDataStore src,
        string srcName,
        string outName,
        List<ColumnSpec> specs,
        HashSet<string> takenNames)
    {
        // A column with no metadata is treated as Categorical, so it is stored as string; only
        // Numerical columns become double.
        var meta = src.GetColumnMetadata(srcName);
        var dt = meta?.DataType ?? ColumnDataTypes.Categorical;
        var clrT = dt == ColumnDataTypes.Numerical ? typeof(double) : typeof(string);
        output.AddColumn(outName, clrT, new ColumnMetadata { DataType = dt }, true);
        specs.Add(new ColumnSpec
        {
            SourceStore = src,
            SourceName = srcName,
            OutputName = outName,
            IsNumerical = dt == ColumnDataTypes.Numerical
        });
        // Registering the output name here is what lets later columns in the loop detect a clash
        // with this one.
        takenNames.Add(outName);
    }

    /// <summary>
    /// Tries baseName first, then baseName_2, baseName_3 and so on; with "a" and "a_2" taken it
    /// returns "a_3".
    /// </summary>
    private static string MakeUnique(string baseName, HashSet<string> taken)
    {
        if (!taken.Contains(baseName)) return baseName;
        int n = 2;
        while (taken.Contains(baseName + "_" + n.ToString(CultureInfo.InvariantCulture))) n++;
        return baseName + "_" + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps only letters, digits and underscores, so "north east" becomes "northeast"; a blank
    /// name or one with no kept characters becomes "T?".
    /// </summary>
    private static string SafeLabel(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "T?";
        var sb = new StringBuilder(raw.Length);
        foreach (char ch in raw)
        {
            if (char.IsLetterOrDigit(ch) || ch == '_') sb.Append(ch);
        }
        return sb.Length == 0 ? "T?" : sb.ToString();
    }

    /// <summary>
    /// Accepts the listed numeric CLR types and strings that RobustDoubleParser can read; anything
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
    /// Records where an output column's data comes from and whether its values go in as double or
    /// string.
    /// </summary>
    private sealed class ColumnSpec
    {
        public required IDataStore SourceStore { get; init; }
        public required string SourceName { get; init; }
        public required string OutputName { get; init; }
        public required bool IsNumerical { get; init; }
    }
}
