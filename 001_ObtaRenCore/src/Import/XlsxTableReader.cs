using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Import;

/// <summary>Reads worksheet data from a SpreadsheetML (.xlsx) workbook.</summary>
/// <remarks>
/// <para>
/// The container is handled by the DocumentFormat.OpenXml SDK so part resolution, shared strings, inline
/// strings, booleans and error markers are parsed exactly as Excel writes them. What the SDK deliberately does
/// not do is interpret cell <em>styles</em>: a date-formatted cell comes back as its raw serial number.
/// </para>
/// <para>
/// Date detection therefore resolves the <c>numFmtId</c> of each cell's <c>cellXfs</c> entry and classifies
/// built-in date formats plus custom format strings containing y/m/d/h/s tokens. Serials are converted with the
/// 1900 (or, when workbook properties flag it, 1904) calendar using .NET's OADate base of 1899-12-30.
/// </para>
/// <para>Row placement uses each row's explicit <c>r</c> attribute; cells are placed by their <c>r</c> column
/// letters, so sparse rows keep their true column positions. Blank edge rows are trimmed.</para>
/// </remarks>
public static class XlsxTableReader
{
    /// <summary>Lists the workbook's sheet names in order.</summary>
    public static IReadOnlyList<string> SheetNames(string path)
    {
        using var document = OpenWorkbook(path);
        return document.WorkbookPart?.Workbook.Sheets?.Elements<Sheet>()
                           .Select(s => s.Name?.Value ?? string.Empty).ToList()
               ?? new List<string>();
    }

    /// <summary>Opens a workbook and returns one sheet as a <see cref="TabularTable"/>.</summary>
    /// <param name="path">The workbook file to open.</param>
    /// <param name="sheetName">The sheet to read, or <see langword="null"/> for the first sheet.</param>
    /// <param name="hasHeader">An explicit header decision, or <see langword="null"/> to sniff the first row.</param>
    public static TabularTable ReadFile(string path, string? sheetName = null, bool? hasHeader = null)
    {
        using var document = OpenWorkbook(path);

        var workbookPart = document.WorkbookPart
                           ?? throw new TabularImportException("Import.NoWorkbook", Path.GetFileName(path));

        var sheets = workbookPart.Workbook.Sheets?.Elements<Sheet>().ToList() ?? new List<Sheet>();
        if (sheets.Count == 0)
        {
            throw new TabularImportException("Import.NoWorksheet", Path.GetFileName(path));
        }

        // Sheet names are matched exactly, including case.
        var selected = sheetName is null
            ? sheets[0]
            : sheets.FirstOrDefault(s => string.Equals(s.Name?.Value, sheetName, StringComparison.Ordinal))
              ?? throw new TabularImportException("Import.SheetNotFound", sheetName);

        // A sheet whose relationship is missing or points to a non-worksheet part, such as a
        // chartsheet, is reported as having no worksheet.
        var worksheetPart = selected.Id?.Value is { } relId
            ? workbookPart.GetPartById(relId) as WorksheetPart
            : null;
        if (worksheetPart is null)
        {
            throw new TabularImportException("Import.NoWorksheet", Path.GetFileName(path));
        }

        var shared = workbookPart.SharedStringTablePart?.SharedStringTable;
        var styles = workbookPart.WorkbookStylesPart?.Stylesheet;
        var use1904 = workbookPart.Workbook.WorkbookProperties?.Date1904?.Value == true;
        var warnings = new List<string>();

        var grid = ReadGrid(worksheetPart, shared, styles, use1904, warnings);
        if (grid.Count == 0)
        {
            throw new TabularImportException("Import.NoRows");
        }

        // The width is the longest row, and shorter rows are padded with empty cells so every row
        // has the same length.
        var width = grid.Max(r => r.Count);
        if (width == 0)
        {
            throw new TabularImportException("Import.NoColumns");
        }

        // Header sniffing looks only at the first row left after trimming. Any number there makes
        // it data. An all-blank row cannot remain after trimming.
        var headerDecision = hasHeader ?? LooksLikeHeader(grid[0]);
        var columns = headerDecision ? BuildHeaders(grid[0], width) : SyntheticHeaders(width);

        var rows = new List<IReadOnlyList<TabularCell>>(grid.Count);
        for (var i = headerDecision ? 1 : 0; i < grid.Count; i++)
        {
            var padded = new TabularCell[width];
            for (var c = 0; c < width; c++)
            {
                padded[c] = c < grid[i].Count ? grid[i][c] : TabularCell.Empty;
            }

            rows.Add(padded);
        }

        return new TabularTable(columns, rows, headerDecision, warnings, sheetName: selected.Name?.Value);
    }

    private static SpreadsheetDocument OpenWorkbook(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            // The package is opened read-only, so reading never writes to the file.
            return SpreadsheetDocument.Open(path, isEditable: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or FormatException
                                       or OpenXmlPackageException)
        {
            throw new TabularImportException("Import.NotAWorkbook", Path.GetFileName(path), ex.Message);
        }
    }

    private static List<List<TabularCell>> ReadGrid(
        WorksheetPart part,
        SharedStringTable? shared,
        Stylesheet? styles,
        bool use1904,
        List<string> warnings)
    {
        var rows = new SortedDictionary<uint, List<TabularCell>>();
        var dateCells = 0;

        foreach (var row in part.Worksheet.Descendants<Row>())
        {
            // Rows without an r attribute follow the highest index seen so far. The sorted
            // dictionary keeps rows in sheet order, and a repeated index replaces the earlier row.
            var index = row.RowIndex?.Value
                        ?? (rows.Count == 0 ? 1u : rows.Keys.Max() + 1u);
            var cells = new List<TabularCell>();

            foreach (var cell in row.Elements<Cell>())
            {
                // Cells without a usable reference go right after the last placed cell. The
                // padding loop below fills gaps left by omitted blank cells, so column positions
                // stay true.
                var position = ColumnIndex(cell.CellReference?.Value) ?? cells.Count;
                while (cells.Count < position)
                {
                    cells.Add(TabularCell.Empty);
                }

                var value = ReadCell(cell, shared, styles, use1904, ref dateCells);
                // A reference that points back to a column already filled overwrites that slot and
                // does not shift later cells.
                if (cells.Count == position)
                {
                    cells.Add(value);
                }
                else
                {
                    cells[position] = value;
                }
            }

            // Rows the worksheet omits leave no entry here, so gaps between row numbers collapse
            // rather than producing blank rows.
            rows[index] = cells;
        }

        if (dateCells > 0)
        {
            warnings.Add(CoreMessages.Localized("Import.DatesAsText", dateCells));
        }

        var grid = rows.Values.ToList();
        // Trimming runs before the caller's empty check, so a sheet made only of blank rows is
        // reported as having no rows.
        TrimBlankEdges(grid);
        return grid;
    }

    private static TabularCell ReadCell(
        Cell cell,
        SharedStringTable? shared,
        Stylesheet? styles,
        bool use1904,
        ref int dateCells)
    {
        var raw = cell.CellValue?.InnerText;

        switch (cell.DataType?.Value)
        {
            case { } t when t == CellValues.SharedString:
                if (raw is null || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sstIdx))
                {
                    return TabularCell.Empty;
                }

                // An index past the end of the shared string table yields an empty cell rather
                // than an exception.
                var item = shared?.Elements<SharedStringItem>().ElementAtOrDefault(sstIdx);
                return TabularCell.FromText(item?.InnerText);

            case { } t when t == CellValues.InlineString:
                return TabularCell.FromText(cell.InlineString?.InnerText);

            case { } t when t == CellValues.Boolean:
                // Only "1" is true. Any other raw value, including a missing one, reads as FALSE.
                return TabularCell.FromText(raw == "1" ? "TRUE" : "FALSE");

            case { } t when t == CellValues.Error:
                return TabularCell.FromText(raw);

            case { } t when t == CellValues.String:
                return TabularCell.FromText(raw);
        }

        // Untyped cells with no value, or only whitespace, count as empty.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return TabularCell.Empty;
        }

        // Text that does not parse as a number in the invariant culture is kept as text, not
        // dropped.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return TabularCell.FromText(raw);
        }

        if (IsDateFormatted(cell, styles))
        {
            dateCells++;
            return TabularCell.FromDate(FormatSerialDate(number, use1904));
        }

        return TabularCell.FromNumber(number);
    }

    /// <summary>Whether the cell's number format is a built-in or custom date/time format.</summary>
    private static bool IsDateFormatted(Cell cell, Stylesheet? styles)
    {
        if (cell.StyleIndex?.Value is not { } styleIndex || styles?.CellFormats is null)
        {
            return false;
        }

        // A style index beyond the cellXfs list is treated as not a date rather than an error.
        if (styles.CellFormats.ElementAtOrDefault((int) styleIndex) is not CellFormat xf)
        {
            return false;
        }

        // A missing numFmtId means format 0, which is General, so the cell is not a date.
        var numberFormatId = xf.NumberFormatId?.Value ?? 0;
        if (IsBuiltInDateFormat(numberFormatId))
        {
            return true;
        }

        var custom = styles.NumberingFormats?.Elements<NumberingFormat>()
            .FirstOrDefault(f => f.NumberFormatId?.Value is { } id && id == numberFormatId)
            ?.FormatCode?.Value;

        return custom is not null && LooksLikeDateFormat(custom);
    }

    /// <summary>Recognises the built-in <c>numFmtId</c> values Excel reserves for dates and times.</summary>
    private static bool IsBuiltInDateFormat(uint id) => id is >= 14 and <= 22 or >= 45 and <= 47;

    /// <summary>True when a format code scans as a date/time pattern: y, m, d, h or s outside literals and brackets.</summary>
    internal static bool LooksLikeDateFormat(string code)
    {
        var inLiteral = false;
        var inBracket = false;

        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];

            if (inLiteral)
            {
                inLiteral = c != '"';
                continue;
            }

            if (inBracket)
            {
                inBracket = c != ']';
                continue;
            }

            switch (c)
            {
                case '"':
                    inLiteral = true;
                    break;
                case '[':
                    // Bracketed directives ([Red], [$€-407], [h]) are skipped as a whole.
                    inBracket = true;
                    break;
                case '\\':
                    // A backslash escapes the next character as a literal, so "\d" does not count
                    // as a day token.
                    i++;
                    break;
                case 'y' or 'Y':
                case 'd' or 'D':
                case 'h' or 'H':
                case 'm' or 'M':
                case 's' or 'S':
                    // Any single date letter, including m for minute or month, marks the format as
                    // a date or time. This also means elapsed-time formats count as dates.
                    return true;
            }
        }

        return false;
    }

    /// <summary>Converts an OADate serial number to a ObtaRen date string in the invariant culture.</summary>
    internal static string FormatSerialDate(double serial, bool use1904)
    {
        try
        {
            // 1904-system serials count days from 1904-01-01, so adding 1462 moves them onto the
            // OADate base of 1899-12-30. Example: serial 0 becomes 1462, which is 1904-01-01.
            var shifted = serial + (use1904 ? 1462d : 0d); // 1899-12-30 + 1462 days == 1904-01-01
            var dateTime = DateTime.FromOADate(shifted);
            // A serial with no fraction, such as 45000, has midnight as its time of day and prints
            // as a date only. A fractional one, such as 45000.5, keeps HH:mm:ss.
            return dateTime.TimeOfDay == TimeSpan.Zero
                ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        catch (ArgumentException)
        {
            // DateTime.FromOADate throws ArgumentException for serials outside its range, so the
            // raw number is kept as round-trippable text instead of failing the import.
            return serial.ToString("R", CultureInfo.InvariantCulture); // Out of DateTime range
        }
    }

    /// <summary>The number of columns a SpreadsheetML worksheet can hold (A through XFD).</summary>
    private const int MaxColumns = 16384;

    /// <summary>Converts a cell reference's column letters (“C12”) to a zero-based index; <see langword="null"/> when absent or beyond column XFD.</summary>
    internal static int? ColumnIndex(string? cellReference)
    {
        if (string.IsNullOrEmpty(cellReference))
        {
            return null;
        }

        var value = 0;
        var letters = 0;
        foreach (var ch in cellReference)
        {
            var upper = char.ToUpperInvariant(ch);
            if (upper is < 'A' or > 'Z')
            {
                // Scanning stops at the first non-letter, so the row digits in "C12" are ignored.
                break;
            }

            // This is bijective base-26, where A=1 and Z=26. Example: "AB" gives 1*26+2 = 28,
            // which returns 27. The early exit beyond 16384 also keeps long letter runs from
            // overflowing int.
            value = value * 26 + (upper - 'A' + 1);
            letters++;
            if (value > MaxColumns)
            {
                return null;
            }
        }

        return letters == 0 ? null : value - 1;
    }

    private static void TrimBlankEdges(List<List<TabularCell>> grid)
    {
        // Only leading and trailing blank rows are removed. Blank rows between data rows stay in
        // the table.
        while (grid.Count > 0 && IsBlank(grid[0]))
        {
            grid.RemoveAt(0);
        }

        while (grid.Count > 0 && IsBlank(grid[^1]))
        {
            grid.RemoveAt(grid.Count - 1);
        }
    }

    private static bool IsBlank(IReadOnlyList<TabularCell> row) => row.All(c => c.IsEmpty);

    private static bool LooksLikeHeader(IReadOnlyList<TabularCell> firstRow)
    {
        var anyText = false;
        foreach (var cell in firstRow)
        {
            if (cell.IsEmpty)
            {
                continue;
            }

            anyText = true;
            if (cell.IsNumber)
            {
                return false;
            }
        }

        // A row with no non-empty cells is never taken as a header.
        return anyText;
    }

    /// <summary>Uses non-blank first-row values as headers, blanks as column letters, and disambiguates repeats.</summary>
    private static List<string> BuildHeaders(IReadOnlyList<TabularCell> row, int width)
    {
        var headers = new List<string>(width);
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < width; i++)
        {
            var name = i < row.Count ? row[i].Text.Trim() : string.Empty;
            if (name.Length == 0)
            {
                // A blank header takes its column letter, which keeps it aligned with unnamed
                // columns.
                name = TabularTable.ColumnLetter(i);
            }

            // Names are compared ignoring case, so "Temp" and "temp" become "Temp" and "temp (2)".
            // A later literal "temp (2)" is not checked against this and can repeat.
            if (seen.TryGetValue(name, out var count))
            {
                seen[name] = count + 1;
                name = $"{name} ({count + 1})";
            }
            else
            {
                seen[name] = 1;
            }

            headers.Add(name);
        }

        return headers;
    }

    private static List<string> SyntheticHeaders(int width)
    {
        var headers = new List<string>(width);
        for (var i = 0; i < width; i++)
        {
            headers.Add(TabularTable.ColumnLetter(i));
        }

        return headers;
    }
}
