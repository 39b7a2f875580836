using System.Globalization;

using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Reads a <c>factors + responses</c> table (clipboard or file content)
/// used by the confirmation-run comparison.
/// </summary>
/// <remarks>
/// <para>
/// The expected table is the same shape as the planned design matrix: one column per
/// factor (matched <b>by name</b>, in any order) followed by one column per response
/// variable (again matched by name). Factor cells hold a <b>level token</b> for categorical
/// factors (<c>Low</c>, <c>M</c>, exact match) or a number for the others, which the factor
/// converts to its coded value; separators accepted are tab and
/// semicolon (the decimal comma stays legal without quoting). An empty response cell
/// is skipped; so a partial sheet — one column per response, filled as the runs are
/// gathered — is a valid input.
/// </para>
/// </remarks>
public static class ConfirmationTableParser
{
    private static readonly char[] Separators = ['\t', ';'];

    /// <summary>Reads <paramref name="text"/> (header row + data rows) against the expected columns.</summary>
    /// <param name="text">Clipboard or file content.</param>
    /// <param name="factors">The factors of the analysis, in order.</param>
    /// <param name="responseNames">The response names of the analysis, in order.</param>
    /// <param name="result">The parsed table, or <see langword="null"/> when unusable.</param>
    /// <param name="error">The reason on failure (localized), or <see langword="null"/>.</param>
    /// <returns><see langword="true"/> when at least one row is usable.</returns>
    public static bool TryParse(
        string text,
        IReadOnlyList<Factor> factors,
        IReadOnlyList<string> responseNames,
        out ConfirmationTableResult? result,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(responseNames);
        result = null;
        error = null;

        // Normalising CRLF and lone CR to LF lets Windows, old Mac and Unix pastes split alike;
        // blank lines are dropped, so a trailing newline or empty gap never counts as a row.
        List<string> lines = (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (lines.Count < 2)
        {
            error = CoreMessages.Localized("Confirm.Table.NeedHeaderAndRow");
            return false;
        }

        // The separator is chosen once from the header and used for every data row; a header with
        // any tab uses tab, else semicolon if present, else tab.
        char separator = DetectSeparator(lines[0]);
        List<string> headers = Split(lines[0], separator);

        // Column -> role: factor index, or response name.
        Dictionary<int, int> factorColumn = [];
        Dictionary<int, string> responseColumn = [];
        for (int c = 0; c < headers.Count; c++)
        {
            string header = headers[c];
            if (header.Length == 0)
                continue;
            // Factor names are tried before response names, so a header equal to both is read as
            // the factor column.
            int factorIndex = IndexOfExact(factors.Select(f => f.Name).ToList(), header);
            if (factorIndex >= 0)
            {
                // A factor named twice would leave two columns writing the same coded slot, so the
                // whole table is rejected instead of keeping the last one.
                if (factorColumn.ContainsValue(factorIndex))
                {
                    error = CoreMessages.Localized("Confirm.Table.DuplicateColumn", header);
                    return false;
                }
                factorColumn[c] = factorIndex;
                continue;
            }
            int responseIndex = IndexOfExact(responseNames, header);
            if (responseIndex >= 0)
            {
                if (responseColumn.ContainsValue(responseNames[responseIndex]))
                {
                    error = CoreMessages.Localized("Confirm.Table.DuplicateColumn", header);
                    return false;
                }
                responseColumn[c] = responseNames[responseIndex];
                continue;
            }
            // Any unrecognised non-empty header fails the parse; empty headers were skipped above,
            // so a trailing separator on the header row is tolerated.
            error = CoreMessages.Localized("Confirm.Table.UnknownColumn", header,
                string.Join(", ", factors.Select(f => f.Name).Concat(responseNames)));
            return false;
        }

        // Every factor must be there: a confirmation row is a full factor setting.
        List<string> missingFactors = [.. factors.Where((_, i) => !factorColumn.ContainsValue(i)).Select(f => f.Name)];
        if (missingFactors.Count > 0)
        {
            error = CoreMessages.Localized("Confirm.Table.MissingFactors", string.Join(", ", missingFactors));
            return false;
        }
        if (responseColumn.Count == 0)
        {
            error = CoreMessages.Localized("Confirm.Table.NoResponse", string.Join(", ", responseNames));
            return false;
        }

        List<ConfirmationTableRow> rows = [];
        List<string> warnings = [];
        for (int r = 1; r < lines.Count; r++)
        {
            List<string> cells = Split(lines[r], separator);
            double[] coded = new double[factors.Count];
            bool rowUsable = true;

            // A row missing any factor cell, or holding one that does not code, is dropped whole
            // with one warning naming the first bad factor, since a partial setting is not a run.
            foreach ((int column, int factorIndex) in factorColumn)
            {
                // Short rows are padded as empty cells rather than failing, so an empty factor
                // cell becomes a bad-cell warning and an empty response cell is just skipped.
                string cell = column < cells.Count ? cells[column] : string.Empty;
                if (!TryCode(factors[factorIndex], cell, out coded[factorIndex]))
                {
                    // r + 1 turns the zero-based line index, header at 0, into the one-based line
                    // number a user sees.
                    warnings.Add(CoreMessages.Localized("Confirm.Table.BadCell", r + 1, factors[factorIndex].Name, cell));
                    rowUsable = false;
                    break;
                }
            }

            if (!rowUsable)
                continue;

            Dictionary<string, double> responses = new(StringComparer.Ordinal);
            foreach ((int column, string name) in responseColumn)
            {
                string cell = column < cells.Count ? cells[column] : string.Empty;
                if (cell.Length == 0)
                    continue;
                // A bad response cell only loses that value; the row stays if another response
                // parses.
                if (!TryNumber(cell, out double value) || !double.IsFinite(value))
                {
                    warnings.Add(CoreMessages.Localized("Confirm.Table.BadCell", r + 1, name, cell));
                    continue;
                }
                responses[name] = value;
            }

            // A row with a valid factor setting but no response value is dropped, keeping every
            // returned row measurable.
            if (responses.Count == 0)
            {
                warnings.Add(CoreMessages.Localized("Confirm.Table.RowWithoutValue", r + 1));
                continue;
            }

            rows.Add(new ConfirmationTableRow(coded, responses));
        }

        if (rows.Count == 0)
        {
            error = CoreMessages.Localized("Confirm.Table.NoUsableRow");
            return false;
        }

        result = new ConfirmationTableResult(
            rows,
            responseColumn.Values.Distinct(StringComparer.Ordinal).ToList(),
            warnings);
        return true;
    }

    /// <summary>
    /// Tab-separated header row (factor names, then response names), ready for the user
    /// to copy into a spreadsheet.
    /// </summary>
    public static string Template(IReadOnlyList<Factor> factors, IReadOnlyList<string> responseNames)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(responseNames);
        return string.Join("\t", factors.Select(f => f.Name).Concat(responseNames));
    }

    private static char DetectSeparator(string header)
        => Separators.FirstOrDefault(s => header.Contains(s, StringComparison.Ordinal), '\t');

    private static List<string> Split(string line, char separator)
        => line.Split(separator).Select(c => c.Trim()).ToList();

    private static int IndexOfExact(IReadOnlyList<string> names, string candidate)
    {
        for (int i = 0; i < names.Count; i++)
            if (string.Equals(names[i].Trim(), candidate, StringComparison.Ordinal))
                return i;
        return -1;
    }

    /// <summary>
    /// Codes a factor cell: a categorical level's text (exact match) gives its level
    /// index; for other factors the number is converted by the factor's own coding.
    /// </summary>
    private static bool TryCode(Factor factor, string cell, out double coded)
    {
        coded = 0;
        if (cell.Length == 0)
            return false;

        if (factor is CategoricalFactor cat)
        {
            for (int i = 0; i < cat.Levels.Count; i++)
                if (string.Equals(cat.Levels[i], cell, StringComparison.Ordinal))
                {
                    // The coded value of a categorical factor is its level index in Levels order,
                    // e.g. the third level gives 2.
                    coded = i;
                    return true;
                }
            return false;
        }

        if (!TryNumber(cell, out double number))
            return false;
        coded = factor.ToCoded(number);
        return double.IsFinite(coded);
    }

    /// <summary>
    /// Invariant culture is tried first so "1.5" and "1e3" parse; failing that, commas become
    /// points so "1,5" reads as 1.5. A thousands-grouped value such as "1,234.5" fails both.
    /// </summary>
    private static bool TryNumber(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
           || double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
