/*
 * Turns a design matrix (with optional simulated responses), a draw-based simulation table or a
 * grid simulation table into comma-separated text. Each builder first assembles a header list,
 * then one list of cell strings per output row, and hands every list to AppendRow, which escapes
 * each cell and ends the line with '\n'. Factor columns are written either as natural values,
 * converted by the design or by each Factor, or as raw coded values. Every double goes through
 * "G6" with the invariant culture.
 */
using System.Text;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Simulation;

namespace ObtaRen.Core.Export;

/// <summary>
/// Builds the CSV payloads for design and simulation-table exports. Dependency-free: the caller
/// does the actual file write. Numeric columns (run order, coordinates, responses) use the
/// invariant culture's '.' decimal separator.
/// </summary>
public static class DesignCsv
{
    public static string Build(DesignMatrix design, SimulatedData? responses = null, bool naturalUnits = true)
    {
        ArgumentNullException.ThrowIfNull(design);
        // Only the row count of the response matrix is checked. The response loop below reads one
        // column per entry in ResponseNames.
        if (responses is not null && responses.Values.GetLength(0) != design.RunCount)
            throw new ArgumentException("Response rows do not match the design run count.", nameof(responses));

        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        var builder = new StringBuilder();

        var header = new List<string> { "Run" };
        foreach (var factor in design.Factors)
            header.Add(factor.Name);
        if (responses is not null)
            header.AddRange(responses.ResponseNames);
        AppendRow(builder, header);

        for (int run = 0; run < design.RunCount; run++)
        {
            // Run numbers are 1-based, so the first row is numbered 1 rather than 0.
            var cells = new List<string> { (run + 1).ToString(invariant) };
            for (int f = 0; f < design.FactorCount; f++)
            {
                if (naturalUnits)
                {
                    var natural = design.NaturalValue(run, f);
                    // A natural value may be a non-double object, which is written through its
                    // ToString. A double is written with six significant digits, so 0.1234567
                    // becomes "0.123457".
                    cells.Add(natural is double d ? d.ToString("G6", invariant) : natural.ToString() ?? string.Empty);
                }
                else
                {
                    // Coded mode writes the engine's coded coordinate directly and skips any
                    // natural-unit conversion.
                    cells.Add(design.Coded[run, f].ToString("G6", invariant));
                }
            }
            if (responses is not null)
            {
                for (int r = 0; r < responses.ResponseNames.Count; r++)
                    cells.Add(responses.Values[run, r].ToString("G6", invariant));
            }
            AppendRow(builder, cells);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds the "Draw, Factor1, ..., FactorN, Response1, ..., ResponseM" export for a
    /// simulation table — same convention as <see cref="Build"/>'s design export, one row per draw.
    /// </summary>
    public static string BuildSimulationTable(IReadOnlyList<Factor> factors, SimulationTable table, bool naturalUnits = true)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(table);
        // Factors are paired with the table's factor columns by position: factors[f] converts
        // column f. Only the counts are compared, not the names.
        if (factors.Count != table.FactorNames.Count)
            throw new ArgumentException("Factor count does not match the simulation table's factor columns.", nameof(factors));

        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        var builder = new StringBuilder();

        var header = new List<string> { "Draw" };
        header.AddRange(table.FactorNames);
        header.AddRange(table.ResponseNames);
        AppendRow(builder, header);

        int factorCount = table.FactorNames.Count;
        int responseCount = table.ResponseNames.Count;
        // Each draw produces one row. FactorDrawsCoded[draw] holds that draw's coded factor values
        // and ResponseDraws[draw] holds its responses.
        for (int draw = 0; draw < table.FactorDrawsCoded.Length; draw++)
        {
            var cells = new List<string> { (draw + 1).ToString(invariant) };
            var coded = table.FactorDrawsCoded[draw];
            for (int f = 0; f < factorCount; f++)
            {
                if (naturalUnits)
                {
                    // Conversion goes through each Factor. A DiscreteNumericFactor snaps the value
                    // to its nearest listed level, and a MixtureComponent multiplies the share by
                    // its total.
                    var natural = factors[f].ToNatural(coded[f]);
                    cells.Add(natural is double d ? d.ToString("G6", invariant) : natural?.ToString() ?? string.Empty);
                }
                else
                {
                    cells.Add(coded[f].ToString("G6", invariant));
                }
            }
            var drawResponses = table.ResponseDraws[draw];
            for (int r = 0; r < responseCount; r++)
                cells.Add(drawResponses[r].ToString("G6", invariant));
            AppendRow(builder, cells);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds the grid-based simulation table's export — one row per (cell, draw) pair, with the
    /// cell's factor settings repeated on each of its rows.
    /// </summary>
    public static string BuildGridSimulationTable(IReadOnlyList<Factor> factors, GridSimulationTable table, bool naturalUnits = true)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(table);
        if (factors.Count != table.FactorNames.Count)
            throw new ArgumentException("Factor count does not match the grid table's factor columns.", nameof(factors));

        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        var builder = new StringBuilder();

        var header = new List<string> { "Cell", "Draw" };
        header.AddRange(table.FactorNames);
        header.AddRange(table.ResponseNames);
        AppendRow(builder, header);

        int factorCount = table.FactorNames.Count;
        int responseCount = table.ResponseNames.Count;
        for (int c = 0; c < table.Cells.Count; c++)
        {
            var cell = table.Cells[c];
            // A cell's factor strings are formatted once and then reused on every draw row of that
            // cell. For example, a cell with three draws produces three rows that carry identical
            // factor columns.
            var factorCells = new string[factorCount];
            for (int f = 0; f < factorCount; f++)
            {
                if (naturalUnits)
                {
                    var natural = factors[f].ToNatural(cell.LevelsCoded[f]);
                    factorCells[f] = natural is double d ? d.ToString("G6", invariant) : natural?.ToString() ?? string.Empty;
                }
                else
                {
                    factorCells[f] = cell.LevelsCoded[f].ToString("G6", invariant);
                }
            }
            for (int d = 0; d < cell.ResponseDraws.Length; d++)
            {
                // Cell and draw numbers are both 1-based. The list capacity is set to header.Count
                // because every data row has exactly one entry per header column.
                var cells = new List<string>(header.Count) { (c + 1).ToString(invariant), (d + 1).ToString(invariant) };
                cells.AddRange(factorCells);
                for (int r = 0; r < responseCount; r++)
                    cells.Add(cell.ResponseDraws[d][r].ToString("G6", invariant));
                AppendRow(builder, cells);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Commas go only between cells, never after the last one. Every row ends with '\n', including
    /// the final row, so the output always ends with a newline.
    /// </summary>
    private static void AppendRow(StringBuilder sb, IReadOnlyList<string> cells)
    {
        for (int i = 0; i < cells.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            sb.Append(Escape(cells[i]));
        }
        sb.Append('\n');
    }

    private static string Escape(string cell)
    {
        // A cell is quoted only when it contains a comma, a double quote, LF or CR; any other cell
        // is returned unchanged. Inside a quoted cell, each quote is doubled, so a"b becomes
        // "a""b" and 1,5 becomes "1,5".
        if (cell.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
            return cell;
        return "\"" + cell.Replace("\"", "\"\"") + "\"";
    }
}
