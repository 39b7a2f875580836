using System.Globalization;
using System.Text.RegularExpressions;
using ObtaRen.Core.Import;
using Dortetro.DataTable;
using Dortetro.DataTable.Enums;

namespace ObtaRen.Core.DataTable;

/// <summary>TSV-Copy und tolerantes Paste für <see cref="IDataStore"/>.</summary>
public static partial class DataTableClipboard
{
    /// <summary>Text einer Zelle für die Zwischenablage — Zahlen über den <see cref="NumericFormatter"/>
    /// der Spalte, damit ein Copy/Paste innerhalb der App bit-genau landet.</summary>
    public static string ReadCellText(IDataStore store, int row, int col)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (row < 0 || row >= store.RowCount || col < 0 || col >= store.ColumnCount)
        {
            return string.Empty;
        }

        object? value = store.GetValue(row, col);
        if (value is null or DBNull)
        {
            return string.Empty;
        }
        if (value is double d)
        {
            return double.IsNaN(d)
                ? string.Empty
                : NumericFormatter.Format(d, store.GetColumnMetadata(col).Format,
                    CultureInfo.InvariantCulture);
        }
        // Non-double values go out in invariant culture, so a copy does not depend on the
        // machine's regional settings.
        return value is IFormattable fmt
            ? fmt.ToString(null, CultureInfo.InvariantCulture)
            : value.ToString() ?? string.Empty;
    }

    /// <summary>Kopiert einen Bereich als TSV.</summary>
    public static string Copy(IDataStore store, CellRange range)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The range is clamped to the store, so a selection that reaches past the grid copies only
        // the cells that exist.
        int rowFrom = Math.Max(0, range.FirstRow);
        int rowTo = Math.Min(store.RowCount - 1, range.LastRow);
        int colFrom = Math.Max(0, range.FirstColumn);
        int colTo = Math.Min(store.ColumnCount - 1, range.LastColumn);
        // An empty or fully out-of-range selection yields an empty string, not a block of blank
        // cells.
        if (rowFrom > rowTo || colFrom > colTo)
        {
            return string.Empty;
        }

        var rows = new string[rowTo - rowFrom + 1][];
        for (int r = rowFrom; r <= rowTo; r++)
        {
            var cells = new string[colTo - colFrom + 1];
            for (int c = colFrom; c <= colTo; c++)
            {
                cells[c - colFrom] = ReadCellText(store, r, c);
            }
            rows[r - rowFrom] = cells;
        }
        return ClipboardBlock.ToTsv(rows);
    }

    /// <summary>Fügt einen Clipboard-Block ab <paramref name="target"/>.TopLeft ein.</summary>
    public static PasteReport Paste(IDataStore store, IReadOnlyList<IReadOnlyList<string>> block,
        CellRange target, ClipboardOrigin origin = ClipboardOrigin.Foreign)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(block);
        int row0 = Math.Max(0, target.FirstRow);
        int col0 = Math.Max(0, target.FirstColumn);
        if (block.Count == 0 || row0 >= store.RowCount || col0 >= store.ColumnCount)
        {
            return PasteReport.Empty;
        }

        // Ragged clipboard lines are allowed; the widest line decides the block width used for
        // clipping and for the report.
        int blockCols = 0;
        foreach (var line in block)
        {
            blockCols = Math.Max(blockCols, line.Count);
        }

        // Single selected cell = anchor: paste the full block as far as the
        // store reaches (bulk load batches the cells into one version).
        int rowsAvail = target.IsSingleCell ? int.MaxValue : target.RowCount;
        int colsAvail = target.IsSingleCell ? int.MaxValue : target.ColumnCount;
        // Example: a 10-row block pasted at row 95 of a 100-row store writes 5 rows and reports 5
        // rows clipped.
        int rowsToWrite = Math.Min(block.Count, Math.Min(rowsAvail, store.RowCount - row0));
        int colsToWrite = Math.Min(blockCols, Math.Min(colsAvail, store.ColumnCount - col0));

        var skipped = new List<CellRef>();
        int written = 0;
        store.BeginBulkLoad();
        try
        {
            for (int r = 0; r < rowsToWrite; r++)
            {
                IReadOnlyList<string> line = block[r];
                for (int c = 0; c < colsToWrite; c++)
                {
                    // A short line ends early, so the cells to its right keep their old values and
                    // are not counted as written.
                    if (c >= line.Count)
                    {
                        break;
                    }
                    int row = row0 + r;
                    int col = col0 + c;
                    // A cell that cannot be read is still overwritten with the column's empty
                    // value and listed as skipped, so no stale value stays behind under a failed
                    // paste.
                    if (TryCoerce(line[c], store, col, out object? value, origin))
                    {
                        store.SetValue(row, col, value!);
                    }
                    else
                    {
                        store.SetValue(row, col, EmptyValueFor(store, col));
                        skipped.Add(new CellRef(row, col));
                    }
                    written++;
                }
            }
        }
        finally
        {
            // EndBulkLoad runs even if SetValue throws, so the store is never left in bulk mode.
            store.EndBulkLoad();
        }

        return new PasteReport(
            written,
            Math.Max(0, block.Count - rowsToWrite),
            Math.Max(0, blockCols - colsToWrite),
            skipped);
    }

    /// <summary>
    /// Richtet einen Text an einer Spalte aus: Zahl für numerische, roher
    /// Text für nicht-numerische Spalten.
    /// </summary>
    public static bool TryCoerce(string text, IDataStore store, int col,
        out object value,
        ClipboardOrigin origin = ClipboardOrigin.Foreign)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (col < 0 || col >= store.ColumnCount)
        {
            value = string.Empty;
            return false;
        }

        if (!IsNumericColumn(store, col))
        {
            // Text columns accept anything; only surrounding whitespace is removed.
            value = text?.Trim() ?? string.Empty;
            return true;
        }

        value = double.NaN;
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank input counts as success and clears the cell to NaN, so it is not reported as
            // skipped.
            return true;   // empty cell (-> NaN)
        }
        string cleaned = Clean(text);
        NumericFormat format = store.GetColumnMetadata(col).Format;

        // Text copied from this app was written by NumericFormatter in invariant culture, so it is
        // read back only through the column format, with no separator guessing.
        if (origin == ClipboardOrigin.Own)
        {
            if (NumericFormatter.TryParse(cleaned, format, out double ownParsed, CultureInfo.InvariantCulture))
            {
                value = ownParsed;
                return true;
            }
            return false;   // not readable in the column format -> invalid
        }

        // Internationale Separator-Konventionen (DE "1.234,56" /
        // EN "1,234.56"): das LETZTE Trennzeichen ist der Dezimalpunkt —
        // unabhängig von der Windows-Gruppentrennzeichen-Einstellung.
        if (TryParseSeparated(cleaned, format, out double dotComma))
        {
            value = dotComma;
            return true;
        }

        // Ziffern mit Komma/Punkt, die oben nicht eindeutig lesbar waren,
        // werden im Standardformat verweigert statt geraten.
        if (format == NumericFormat.GeneralPoint && IsDigitsAndSeparators(cleaned))
        {
            return false;
        }

        // Invariant culture is tried first, so a value readable both ways takes the invariant
        // meaning.
        if (NumericFormatter.TryParse(cleaned, format, out double parsed, CultureInfo.InvariantCulture)
            || NumericFormatter.TryParse(cleaned, format, out parsed, CultureInfo.CurrentCulture))
        {
            value = parsed;
            return true;
        }
        return false;
    }

    /// <summary>Nur Ziffern und Trennzeichen, mit mindestens einem Komma oder Punkt.</summary>
    private static bool IsDigitsAndSeparators(string cleaned)
    {
        return Separated().IsMatch(cleaned)
            && (cleaned.Contains(',') || cleaned.Contains('.'));
    }

    private static bool IsNumericColumn(IDataStore store, int col)
    {
        Type type = store.GetColumnClrType(col);
        return type == typeof(double) || type == typeof(float)
            || type == typeof(int) || type == typeof(long) || type == typeof(decimal);
    }

    /// <summary>Was "verwerfen" in diese Zelle schreibt: NaN im numerischen Zweig
    /// (Spalte war numerisch), sonst Text — damit zählt der Report ehrlich.</summary>
    private static object EmptyValueFor(IDataStore store, int col)
    {
        return IsNumericColumn(store, col) ? double.NaN : string.Empty;
    }

    private static string Clean(string text)
    {
        string t = text.Trim();
        // Only a single trailing percent sign is removed, and the value is not divided by 100.
        if (t.EndsWith('%'))
        {
            t = t[..^1];
        }
        // Ordinary, no-break and narrow no-break spaces are stripped, so grouped input like "1
        // 234,5" reaches the separator parse as digits and separators only.
        return t.Replace(" ", string.Empty).Replace("\u00A0", string.Empty)
            .Replace("\u202F", string.Empty);
    }

    [GeneratedRegex(@"^[+-]?[\d.,]+$", RegexOptions.CultureInvariant)]
    private static partial Regex Separated();

    /// <summary>Parset Zahlen MIT Trennzeichen: kommen Komma und Punkt vor, ist das
    /// letzte Trennzeichen der Dezimalpunkt (DE-Paste "1.234,56" / EN-Paste "1,234.56").
    /// Kommt nur eine Art vor, gilt: mehrfach = Tausender; einmal mit genau 3 Ziffern
    /// danach = Tausender, wenn die aktuelle Culture dieses Zeichen als
    /// Gruppentrennzeichen nutzt, sonst Dezimal; sonst Dezimal.</summary>
    private static bool TryParseSeparated(string cleaned, NumericFormat format, out double value)
    {
        value = double.NaN;
        if (!Separated().IsMatch(cleaned))
        {
            return false;
        }
        int lastComma = cleaned.LastIndexOf(',');
        int lastDot = cleaned.LastIndexOf('.');
        if (lastComma < 0 && lastDot < 0)
        {
            return false;
        }
        char decimalChar;
        bool tieBroken = false;
        char tieDecimal = '\0';   // warum Default '\0' ist: der Sonder-Pfad (Kommentar unten)
        if (lastComma >= 0 && lastDot >= 0)
        {
            // With both separators present, the one that comes last is the decimal: "1.234,56"
            // gives ',', and "1,234.56" gives '.'.
            decimalChar = lastComma > lastDot ? ',' : '.';
        }
        else
        {
            // warum sep/decimalChar beibehalten wurden: ob das einzige Trennzeichen
            // Tausender- oder Dezimaltrennzeichen ist, hängt von der Form ab.
            char sep = lastComma >= 0 ? ',' : '.';
            int sepCount = cleaned.Count(c => c == sep);
            // tailLen counts the characters after the last separator: "1.234" gives 3, and "12,5"
            // gives 1.
            int tailLen = cleaned.Length - cleaned.LastIndexOf(sep) - 1;
            if (sepCount > 1)
            {
                // "1.234.567" hat kein Dezimaltrennzeichen: EIN Trennzeichen =
                // Dezimaltrennzeichen — mehrere = Tausender.
                decimalChar = sep == ',' ? '.' : ',';
            }
            else if (tailLen == 3)
            {
                // Genau 3 Ziffern nach dem einzigen Trennzeichen: ist es das
                // Gruppentrennzeichen der aktuellen Culture, gilt es als Tausender;
                // scheitert diese Lesart an der Form, wird es unten als Dezimal
                // versucht.
                string groupSep = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
                // The culture's group separator is matched only when it is a single character; a
                // multi-character one never breaks the tie.
                bool groupsAsGiven = groupSep.Length == 1 && groupSep[0] == sep
                    && cleaned.TrimStart('+', '-')[0] != '0';
                // Example: under a culture grouping with ',', "1,234" is read as 1234; when ',' is
                // not the group separator, it is read as 1.234.
                decimalChar = groupsAsGiven ? (sep == ',' ? '.' : ',') : sep;
                tieBroken = groupsAsGiven;
                tieDecimal = sep;
            }
            else
            {
                decimalChar = sep;
            }
        }
        char groupingChar = decimalChar == ',' ? '.' : ',';
        if (!IsWellFormed(cleaned, decimalChar, groupingChar))
        {
            // Sonder-Pfad: war die Tausender-Lesart nur geraten, das
            // Trennzeichen als Dezimaltrennzeichen erneut prüfen.
            if (!tieBroken)
            {
                return false;
            }
            // If "1,234" was taken as grouping but does not fit that form, it is tried again with
            // the same character as the decimal.
            decimalChar = tieDecimal;
            groupingChar = decimalChar == ',' ? '.' : ',';
            if (!IsWellFormed(cleaned, decimalChar, groupingChar))
            {
                return false;
            }
        }
        // Grouping characters are removed and the decimal becomes '.', so the invariant parse sees
        // only digits, sign and a point: "1.234,56" becomes "1234.56".
        string normalized = cleaned.Replace(groupingChar.ToString(), string.Empty)
            .Replace(decimalChar, '.');
        return NumericFormatter.TryParse(normalized, format, out value, CultureInfo.InvariantCulture);
    }

    /// <summary>Form-Gültigkeit: optional ±, Ziffern oder (einmal) Tausender-Gruppen,
    /// optionaler Dezimalteil. "1.234.567" ist Tausender-Form (Ziffernblöcke zu je
    /// drei), "1.2.3" nicht.</summary>
    private static bool IsWellFormed(string cleaned, char decimalChar, char groupChar)
    {
        string body = cleaned.Length > 0 && (cleaned[0] == '+' || cleaned[0] == '-')
            ? cleaned[1..] : cleaned;
        // A second decimal separator makes the text invalid, for example "1,2,3" read with ',' as
        // the decimal.
        if (body.Length == 0 || body.Count(c => c == decimalChar) > 1)
        {
            return false;
        }
        int decimalIndex = body.IndexOf(decimalChar);
        string intPart = decimalIndex < 0 ? body : body[..decimalIndex];
        string fracPart = decimalIndex < 0 ? string.Empty : body[(decimalIndex + 1)..];
        // Nachkommateil = NUR Ziffern und nicht leer.
        if (decimalIndex >= 0)
        {
            if (fracPart.Length == 0 || !fracPart.All(char.IsAsciiDigit))
            {
                return false;
            }
        }
        if (intPart.Length == 0)
        {
            return false;
        }
        if (!intPart.Contains(groupChar))
        {
            return intPart.All(char.IsAsciiDigit);
        }
        string[] groups = intPart.Split(groupChar);
        // The first group has 1 to 3 digits and each later group exactly 3: "12.345.678" passes,
        // "1.2.3" and "1234.567" fail.
        if (groups.Length < 2 || groups[0].Length is < 1 or > 3
            || !groups[0].All(char.IsAsciiDigit))
        {
            return false;
        }
        for (int i = 1; i < groups.Length; i++)
        {
            if (groups[i].Length != 3 || !groups[i].All(char.IsAsciiDigit))
            {
                return false;
            }
        }
        return true;
    }
}
