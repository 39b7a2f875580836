using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;

namespace ObtaRen.Core.Import;

/// <summary>
/// Profiles an imported table and — once it knows which columns are factors and which
/// are responses — derives that (X, y) directly from the data.
///
/// Factor inference is conservative, because the usual misread is a numeric discrete scale
/// being taken for a continuous response. The rules, in order:
/// <list type="bullet">
///   <item><description>empty/constant column or a 1..n run-number column → ignored;</description></item>
///   <item><description>a numeric column whose distinct-value count is within
///   <c>min(8, max(2, rows/2))</c> → <b>factor</b> (a discrete scale or a reduced design);</description></item>
///   <item><description>a free-varying numeric column in the trailing run → response, otherwise factor;</description></item>
///   <item><description>non-numeric column → factor.</description></item>
/// </list>
/// A non-numeric or discrete numeric column ends the trailing response run, so responses form
/// a trailing block and factors the rest — the layout every spreadsheet has.
/// </summary>
public static class DesignFromTable
{
    internal const int DiscreteLevelLimit = 8;
    /// <summary>
    /// With 10 rows the threshold is min(8, max(2, 5)) = 5, so a numeric column with 6 distinct
    /// values is free-varying. Small tables never drop below 2: with 3 rows, min(8, max(2, 1)) = 2.
    /// </summary>
    internal static int FreeVaryingThreshold(int rowCount) => Math.Min(DiscreteLevelLimit, Math.Max(2, rowCount / 2));

    /// <summary>The proposed role of every column in a numeric-looking table.</summary>
    public static IReadOnlyList<TableColumnProfile> Profile(TabularTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        var raw = new List<TableColumnProfile>(table.ColumnCount);
        for (var c = 0; c < table.ColumnCount; c++)
            raw.Add(Describe(table, c));

        // responses: the trailing run of numeric free-varying columns, walked from the end;
        // empty, constant and run-number columns are skipped, anything else ends the run.
        var responseStart = raw.Count;
        // If no column qualifies, responseStart stays at raw.Count. Every free-varying column then
        // falls below it and is proposed as a factor.
        for (var i = raw.Count - 1; i >= 0; i--)
        {
            var col = raw[i];
            // Ignored columns are stepped over rather than ending the run, so a trailing
            // run-number or blank column does not hide the responses before it.
            if (col.IsEmpty || col.IsConstant || IsRowNumber(col, table.RowCount))
                continue;
            if (!col.IsNumeric || !col.IsFreeVarying)
                break;
            responseStart = i;
        }

        var result = new List<TableColumnProfile>(raw.Count);
        foreach (var col in raw)
            result.Add(col with { Role = ProposeRole(col, responseStart, table.RowCount) });
        return result;
    }

    private static TableColumnRole ProposeRole(TableColumnProfile p, int responseStart, int rowCount)
    {
        if (p.IsEmpty || p.IsConstant || IsRowNumber(p, rowCount))
            return TableColumnRole.Ignore;
        if (p.IsNumeric && p.IsFreeVarying)
            return p.Index < responseStart ? TableColumnRole.Factor : TableColumnRole.Response;
        return TableColumnRole.Factor;
    }

    /// <summary>A "№/run/nr" column (1..n, no gaps) is the run order, never a factor or response.</summary>
    private static bool IsRowNumber(TableColumnProfile p, int rowCount) =>
        p.IsNumeric && p.MissingCount == 0 && p.DistinctValues == rowCount && rowCount >= 3 &&
        Math.Abs(p.Min - 1) < 1e-9 && Math.Abs(p.Max - rowCount) < 1e-9;

    private static TableColumnProfile Describe(TabularTable table, int column)
    {
        var name = table.Headers[column];
        var numeric = true;
        var missing = 0;
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        var levels = new List<string>();
        var levelSet = new HashSet<string>(StringComparer.Ordinal);

        for (var r = 0; r < table.RowCount; r++)
        {
            var cell = table.Cell(r, column);
            if (cell.IsEmpty) { missing++; continue; }

            if (cell.IsNumber)
            {
                min = Math.Min(min, cell.Number);
                max = Math.Max(max, cell.Number);
            }
            else
                numeric = false;

            // Levels are keyed on the cell text, so two spellings of the same number count as
            // separate levels.
            if (levelSet.Add(cell.Text))   // case-sensitive: Wing and wing are different levels
                levels.Add(cell.Text);
        }

        return new TableColumnProfile(
            Index: column,
            Name: name,
            IsNumeric: numeric && levels.Count > 0,
            DistinctValues: levels.Count,
            Min: double.IsFinite(min) ? min : double.NaN,
            Max: double.IsFinite(max) ? max : double.NaN,
            Levels: levels,
            MissingCount: missing,
            IsFreeVarying: numeric && levels.Count > FreeVaryingThreshold(table.RowCount),
            Role: TableColumnRole.Ignore);  // the caller assigns the real proposal per column
    }

    /// <summary>
    /// Builds the (X, y) an <see cref="DerivedDesign"/> analysis needs from the columns the caller
    /// assigned roles. Rows missing one of their <i>factor</i> cells are dropped, while a missing
    /// response is kept as NaN.
    /// </summary>
    public static DerivedDesign Build(TabularTable table, IReadOnlyList<TableColumnProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(profiles);

        var selected = profiles.Where(p => p.Role == TableColumnRole.Factor).ToList();
        var responses = profiles.Where(p => p.Role == TableColumnRole.Response).ToList();
        if (selected.Count == 0)
            throw new TabularImportException("Import.Derive.NeedFactor");
        if (responses.Count == 0)
            throw new TabularImportException("Import.Derive.NeedResponse");

        // Categorical factors use effect coding.
        var factors = selected.Select(ToFactor).ToList();

        var keep = new List<int>(table.RowCount);
        for (var r = 0; r < table.RowCount; r++)
        {
            var row = r;
            // A row is dropped if any factor cell is empty, or if a numeric factor cell holds
            // text. Response cells play no part here.
            if (selected.All(p => Codeable(table.Cell(row, p.Index), p)))
                keep.Add(r);
        }

        if (keep.Count == 0)
            throw new TabularImportException("Import.Derive.NoRows");

        var points = new double[keep.Count, factors.Count];
        for (var i = 0; i < keep.Count; i++)
            for (var f = 0; f < selected.Count; f++)
                points[i, f] = Code(table.Cell(keep[i], selected[f].Index), selected[f]);

        var values = new double[keep.Count, responses.Count];
        for (var i = 0; i < keep.Count; i++)
            for (var r = 0; r < responses.Count; r++)
            {
                var cell = table.Cell(keep[i], responses[r].Index);
                // A non-numeric or empty response cell becomes NaN and the row is kept.
                values[i, r] = cell.IsNumber ? cell.Number : double.NaN;
            }

        // Every kept row is marked Interior because the table carries no run-type information.
        var kinds = Enumerable.Repeat(RunKind.Interior, keep.Count).ToList();

        return new DerivedDesign(
            factors,
            responses.Select(p => new Response(p.Name, Goal.Maximize)).ToList(),
            new DesignMatrix(factors, points, kinds),
            new SimulatedData(responses.Select(p => p.Name).ToList(), values),
            DroppedRows: table.RowCount - keep.Count);
    }

    private static Factor ToFactor(TableColumnProfile p)
    {
        if (!p.IsNumeric)
            return new CategoricalFactor(p.Name, p.Levels, CategoricalCoding.Effect);

        if (!p.IsFreeVarying)
        {
            // Levels come from the stored text via LocaleNumber. Unparseable or non-finite entries
            // are dropped and duplicates collapsed. With fewer than two usable levels the column
            // falls back to a continuous factor over Min..Max.
            var levels = p.Levels.Select(t => LocaleNumber.TryParse(t, out var v) ? v : double.NaN)
                .Where(double.IsFinite).Distinct().OrderBy(v => v).ToList();
            if (levels.Count >= 2)
                return new DiscreteNumericFactor(p.Name, levels);
        }

        return new ContinuousFactor(p.Name, p.Min, p.Max);
    }

    private static bool Codeable(TabularCell cell, TableColumnProfile p)
        => !cell.IsEmpty && (!p.IsNumeric || cell.IsNumber);

    private static double Code(TabularCell cell, TableColumnProfile p)
    {
        if (!p.IsNumeric)
        {
            var index = p.Levels.ToList().IndexOf(cell.Text);
            // A categorical cell is coded by its level position in first-seen order. Text not
            // among the profiled levels codes as 0, the same as the first level.
            return index < 0 ? 0 : index;
        }

        var span = p.Max - p.Min;
        // This maps Min..Max onto −1..+1. With Min 10 and Max 30, the value 20 codes as 0 and 10
        // codes as −1. A zero span codes every row as 0, which avoids dividing by zero.
        return Math.Abs(span) < 1e-12 ? 0 : 2 * (cell.Number - p.Min) / span - 1;
    }

    /// <summary>"8 × 5 → 1" (runs × factors → responses) once a derivation succeeds.</summary>
    public static string Describe(DerivedDesign derived, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(derived);
        // A null culture formats with the invariant culture.
        IFormatProvider f = culture ?? System.Globalization.CultureInfo.InvariantCulture;

        return string.Create(f, $"{derived.Design.RunCount} × {derived.Factors.Count} → {derived.Responses.Count}");
    }
}
