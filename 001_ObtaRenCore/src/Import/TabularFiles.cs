namespace ObtaRen.Core.Import;

using ObtaRen.Core.Localization;

/// <summary>
/// A rectangular, headered view on measurement data already loaded as a <see cref="TabularTable"/>
/// — the same shape the CSV/XLSX readers produce, so every reader feeds one mapping, matching
/// and preview pipeline.
/// </summary>
public sealed class TabularTable {
    public TabularTable(
        IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<TabularCell>> rows,
        bool hadHeaderRow,
        IReadOnlyList<string>? warnings = null,
        char? delimiter = null,
        string? sheetName = null) {
        Headers = headers ?? throw new ArgumentNullException(nameof(headers));
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        HadHeaderRow = hadHeaderRow;
        Warnings = warnings ?? Array.Empty<string>();
        Delimiter = delimiter;
        SheetName = sheetName;
    }

    /// <summary>Column headers.</summary>
    public IReadOnlyList<string> Headers {
        get;
    }

    /// <summary>Data rows.</summary>
    public IReadOnlyList<IReadOnlyList<TabularCell>> Rows {
        get;
    }

    /// <summary>Whether <see cref="Headers"/> came from the file (otherwise generated).</summary>
    public bool HadHeaderRow {
        get;
    }

    /// <summary>Non-fatal diagnostics collected while reading (skipped lines...).</summary>
    public IReadOnlyList<string> Warnings {
        get;
    }

    /// <summary>CSV delimiter that was detected/used; null for spreadsheets.</summary>
    public char? Delimiter {
        get;
    }

    /// <summary>The read worksheet's name; null for CSV.</summary>
    public string? SheetName {
        get;
    }

    public int ColumnCount => Headers.Count;

    public int RowCount => Rows.Count;

    /// <summary>Cell at (row, column); out-of-range lookups return the empty cell.</summary>
    public TabularCell Cell(int row, int column) {
        // Short rows are tolerated: cells past a row's end read as empty instead of throwing.
        if (row < 0 || row >= Rows.Count || column < 0 || column >= Rows[row].Count) {
            return TabularCell.Empty;
        }

        return Rows[row][column];
    }

    /// <summary>Spreadsheet-style letter for a 0-based column index (0 => A, 26 => AA).</summary>
    public static string ColumnLetter(int index) {
        string letters = string.Empty;
        // Bijective base 26 with no zero digit: index 25 gives n=26, which is "Z"; index 26 gives
        // n=27, which is "AA".
        for (int n = index + 1; n > 0; n = (n - 1) / 26) {
            letters = (char)('A' + (n - 1) % 26) + letters;
        }

        return letters;
    }
}

/// <summary>
/// One readable table file: comma/semicolon/tab-separated text files (.csv, .txt, .tsv, .tab)
/// and .xlsx worksheets. The legacy binary .xls format is deliberately not supported
/// — it is reported with a clear "save as .xlsx" hint.
/// </summary>
public static class TabularFileReader {
    /// <summary>
    /// .xls is not listed; Read rejects it with its own message instead.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedExtensions = new[] { ".csv", ".txt", ".tsv", ".tab", ".xlsx", ".xlsm" };

    /// <summary>
    /// Whether the extension addresses a worksheet file (otherwise the CSV reader handles it):
    /// the literal ".xlsx" plus ".xlsm" — the same decision the dispatcher below makes.
    /// </summary>
    public static bool IsSpreadsheet(string path) {
        string extension = Path.GetExtension(path);
        // Comparison ignores case, so ".XLSX" also goes to the worksheet reader.
        return extension != null
            && (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Dispatches by extension: .xlsx to the OpenXML reader (optionally a specific worksheet),
    /// everything else — including the generic .txt export format — to the delimited reader.
    /// </summary>
    /// <exception cref="TabularImportException">The file cannot be read at all.</exception>
    public static TabularTable Read(string path, CsvOptions csvOptions = null, string sheetName = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string extension = Path.GetExtension(path);
        // Checked before dispatch; otherwise .xls would go to the CSV reader and fail obscurely.
        if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase)) {
            throw new TabularImportException("Import.LegacyXls");
        }

        if (IsSpreadsheet(path)) {
            // Only the header flag of the CSV options applies to worksheets.
            return XlsxTableReader.ReadFile(path, sheetName, csvOptions?.HasHeader);
        }

        // Every extension that is not a worksheet, including unknown ones, is read as delimited
        // text.
        return CsvTableReader.ReadFile(path, csvOptions);
    }
}

/// <summary>
/// The key is a localization key resolved for display, not the message text.
/// </summary>
public sealed class TabularImportException : CoreUserException {
    public TabularImportException(string key, params object[] args)
        : base(key, args) {
    }
}
