/*
 * Rescales chosen numeric columns so a resolved 0% bound maps to 0 and a 100% bound maps to 100
 * (or to 1 when ResultAsPercent is false), and copies every other non-hidden column unchanged.
 * Execute validates the input and the N counts, then collects the indices of non-excluded rows
 * once. For each target column it reads the convertible values from those rows and passes them to
 * ResolveBound once per side. A column whose bounds are NaN or identical fails the whole operation
 * before any output is built; otherwise the output gets one row per non-excluded row, in input
 * order.
 */
using System.Globalization;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations;

/// <summary>
/// Every method except Custom is computed over the column's convertible values from non-excluded
/// rows, in row order, so FirstRow and LastRow mean the first and last convertible values, not
/// necessarily the first and last rows.
/// </summary>
public enum NormalizeBound
{
    SmallestValue = 0,
    LargestValue = 1,
    FirstRow = 2,
    LastRow = 3,
    MeanAll = 4,
    MeanFirstN = 5,
    MeanLastN = 6,
    Custom = 7
}

public sealed class NormalizeOperationParameters : ITableOperationParameters
{
    /// <summary>Columns to normalize. Excluded rows are left out of baseline computation and output.</summary>
    public required IReadOnlyList<string> Columns { get; init; }
    public NormalizeBound ZeroMethod { get; init; } = NormalizeBound.SmallestValue;
    public double ZeroCustomValue { get; init; }
    public NormalizeBound HundredMethod { get; init; } = NormalizeBound.LargestValue;
    public double HundredCustomValue { get; init; } = 100.0;
    /// <summary>
    /// Each side has its own N: ZeroNRows matters only when ZeroMethod is MeanFirstN or MeanLastN,
    /// and HundredNRows likewise only for HundredMethod.
    /// </summary>
    public int ZeroNRows { get; init; } = 3;
    public int HundredNRows { get; init; } = 3;
    /// <summary>
    /// When true the ratio is multiplied by 100; when false it is left as a fraction where the
    /// bounds map to 0 and 1.
    /// </summary>
    public bool ResultAsPercent { get; init; } = true;
}

/// <summary>
/// Column-wise min-max normalization. Each named column's 0% bound is resolved by ZeroMethod;
/// the 100% bound by HundredMethod. Output rows = non-excluded input rows.
/// </summary>
public sealed class NormalizeOperation : ITableOperation
{
    public const string Key = "Normalize";
    public string OperationKey => Key;

    public static void RegisterDefault()
    {
        TableOperationFactory.Register(Key, () => new NormalizeOperation());
    }

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
    {
        if (inputs == null || inputs.Count != 1)
            return TableOperationResult<IDataStore>.Fail("Normalize expects exactly one input table.");
        if (parameters is not NormalizeOperationParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be NormalizeOperationParameters.");
        var input = inputs[0];
        if (input == null)
            return TableOperationResult<IDataStore>.Fail("Input table is null.");
        if (p.Columns == null || p.Columns.Count == 0)
            return TableOperationResult<IDataStore>.Fail("Normalize requires at least one column.");
        // The N check runs for either N-row method on each side, against that side's own N.
        if ((p.ZeroMethod == NormalizeBound.MeanFirstN || p.ZeroMethod == NormalizeBound.MeanLastN) && p.ZeroNRows < 1)
            return TableOperationResult<IDataStore>.Fail("ZeroNRows must be >= 1 for MeanFirstN or MeanLastN.");
        if ((p.HundredMethod == NormalizeBound.MeanFirstN || p.HundredMethod == NormalizeBound.MeanLastN) && p.HundredNRows < 1)
            return TableOperationResult<IDataStore>.Fail("HundredNRows must be >= 1 for MeanFirstN or MeanLastN.");

        // targetSet and the bound dictionary compare these resolved names ordinally, so matching
        // is case-sensitive.
        var columnNames = p.Columns.Select(ColumnReference.ExtractColumnName).ToList();
        foreach (var name in columnNames)
            if (!input.ContainsColumn(name))
                return TableOperationResult<IDataStore>.Fail($"Column '{name}' not found.");

        var targetSet = new HashSet<string>(columnNames, StringComparer.Ordinal);

        // Built once and reused both for resolving the bounds and for producing the output rows.
        var liveRows = new List<int>(input.RowCount);
        for (int r = 0; r < input.RowCount; r++)
            if (!input.IsRowExcluded(r))
                liveRows.Add(r);

        var vector = new Dictionary<string, (double Zero, double Hundred)>(StringComparer.Ordinal);
        foreach (var col in columnNames)
        {
            var values = ReadNumeric(input, col, liveRows);
            // Each call passes its own side's N count as both zeroN and hundredN, so either N-row
            // method uses the N of the bound being resolved.
            double zero = ResolveBound(p.ZeroMethod, values, p.ZeroCustomValue, p.ZeroNRows, p.ZeroNRows);
            double hundred = ResolveBound(p.HundredMethod, values, p.HundredCustomValue, p.HundredNRows, p.HundredNRows);
            // NaN arises when the method is not Custom and no live row of the column converts to a
            // number.
            if (double.IsNaN(zero) || double.IsNaN(hundred))
                return TableOperationResult<IDataStore>.Fail(
                    $"Column '{col}': normalization bound could not be determined.");
            // double.Epsilon is the smallest positive double, so only bounds whose difference is
            // exactly zero are rejected here; bounds that are close but unequal pass.
            if (Math.Abs(hundred - zero) < double.Epsilon)
                return TableOperationResult<IDataStore>.Fail(
                    $"Column '{col}': 0% and 100% bounds are identical ({zero.ToString(CultureInfo.InvariantCulture)}).");
            vector[col] = (zero, hundred);
        }

        var result = new ArrowDataTableStore();
        var outputColumnNames = new List<string>();
        for (int i = 0; i < input.ColumnCount; i++)
        {
            // Hidden columns are left out even when they are named in Columns, although they were
            // still validated and their bounds resolved.
            if (input.IsColumnHidden(i)) continue;
            var name = input.GetColumnName(i);
            outputColumnNames.Add(name);
            var meta = input.GetColumnMetadata(i);
            if (targetSet.Contains(name))
                result.AddColumn(name, typeof(double),
                    new ColumnMetadata { DataType = ColumnDataTypes.Numerical }, true);
            else
            {
                var clrType = input.GetColumnClrType(i);
                result.AddColumn(name, clrType,
                    new ColumnMetadata { DataType = meta?.DataType ?? ColumnDataTypes.Categorical }, true);
            }
        }

        double multiplier = p.ResultAsPercent ? 100.0 : 1.0;
        foreach (var r in liveRows)
        {
            int newRow = result.AddRow();
            foreach (var name in outputColumnNames)
            {
                if (targetSet.Contains(name))
                {
                    // A cell that does not convert, including NaN, stays unset in the output row.
                    if (!TryToDouble(input.GetValue(r, name), out double raw)) continue;
                    var (zero, hundred) = vector[name];
                    // Example: values 2, 4 and 10 with SmallestValue and LargestValue give zero 2
                    // and hundred 10, so a raw 4 becomes (4 − 2) / 8 × 100 = 25. Values outside
                    // the bounds give results below 0 or above 100, and a 100% bound below the 0%
                    // bound reverses the scale.
                    var normalized = (raw - zero) / (hundred - zero) * multiplier;
                    // NaN and infinite results are also left unset.
                    if (!double.IsNaN(normalized) && !double.IsInfinity(normalized))
                        result.SetValue(newRow, name, normalized);
                }
                else
                {
                    var value = input.GetValue(r, name);
                    // Non-target values are copied as they are into a column created with the
                    // input's CLR type.
                    if (value is not null && value is not DBNull)
                        result.SetValue(newRow, name, value);
                }
            }
        }

        return TableOperationResult<IDataStore>.Ok(result);
    }

    /// <summary>
    /// Cells that do not convert are skipped, so the list can be shorter than liveRows and its
    /// positions do not line up with row numbers.
    /// </summary>
    private static List<double> ReadNumeric(IDataStore input, string column, List<int> liveRows)
    {
        var buffer = new List<double>(liveRows.Count);
        foreach (var r in liveRows)
        {
            var raw = input.GetValue(r, column);
            if (TryToDouble(raw, out double d))
                buffer.Add(d);
        }
        return buffer;
    }

    /// <summary>
    /// Custom returns customValue before the empty check, so it works even for a column with no
    /// numbers. Example with 5 values and N 3: MeanFirstN averages values 0 to 2, MeanLastN skips 2
    /// and averages values 2 to 4, and an N above the count averages all values.
    /// </summary>
    private static double ResolveBound(
        NormalizeBound method,
        List<double> values,
        double customValue,
        int zeroN,
        int hundredN)
    {
        if (method == NormalizeBound.Custom)
            return customValue;
        if (values.Count == 0)
            return double.NaN;

        return method switch
        {
            NormalizeBound.SmallestValue => values.Min(),
            NormalizeBound.LargestValue => values.Max(),
            NormalizeBound.FirstRow => values[0],
            NormalizeBound.LastRow => values[^1],
            NormalizeBound.MeanAll => values.Average(),
            NormalizeBound.MeanFirstN => values.Take(Math.Min(zeroN, values.Count)).Average(),
            NormalizeBound.MeanLastN => values.Skip(Math.Max(0, values.Count - hundredN)).Average(),
            _ => double.NaN
        };
    }

    /// <summary>
    /// NaN doubles, NaN floats and strings that parse to NaN return false, which keeps NaN out of
    /// both the bound values and the output.
    /// </summary>
    private static bool TryToDouble(object? value, out double result)
    {
        switch (value)
        {
            case double d when !double.IsNaN(d):
                result = d;
                return true;
            case float f when !float.IsNaN(f):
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
                return !double.IsNaN(parsed);
            default:
                result = double.NaN;
                return false;
        }
    }
}
