namespace ObtaRen.Core.DataTable;

/// <summary>A block of clipboard text in the tab-separated form spreadsheets exchange.</summary>
public static class ClipboardBlock
{
    /// <summary>
    /// Cells joined by tabs, rows by CR LF. A cell holding a tab, a line break or a quote is
    /// quoted, its quotes doubled.
    /// </summary>
    public static string ToTsv(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return string.Join("\r\n", rows.Select(row => string.Join("\t", row.Select(Quote))));
    }

    private static string Quote(string? cell)
    {
        cell ??= string.Empty;
        return cell.IndexOfAny(['\t', '\r', '\n', '"']) >= 0
            ? "\"" + cell.Replace("\"", "\"\"") + "\""
            : cell;
    }
}
