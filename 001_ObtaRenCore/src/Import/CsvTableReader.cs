using System.Text;

namespace ObtaRen.Core.Import;

/// <summary>
/// Plain-CSV file/text reader with delimiter auto-detection (semicolon, comma, tab,
/// pipe) and header detection. The explicit-options file read is <see cref="ReadFile"/>.
/// </summary>
/// <remarks>
/// <see cref="CsvOptions.Delimiter"/> and <see cref="CsvOptions.HasHeader"/> are
/// nullable; a missing value is detected from the text (<see cref="DetectDelimiter"/>
/// and the first record). The delimiter is a single character, leading <c>#</c>-comment
/// lines are dropped, and no decimal-comma normalization happens before splitting (it is
/// per-cell, see <see cref="LocaleNumber"/>).
/// </remarks>
public static class CsvTableReader
{
    /// <summary>The four auto-detection candidates, in priority order.</summary>
    public static readonly char[] CandidateDelimiters = [';', ',', '\t', '|'];

    /// <summary>Number of records examined when detecting the delimiter.</summary>
    private const int SniffLines = 20;

    /// <summary>
    /// Reads a CSV file from disk with explicit options. The file is decoded as UTF-8
    /// unless a byte order mark says otherwise.
    /// </summary>
    public static TabularTable ReadFile(string path, CsvOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string text;
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            text = reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new TabularImportException(
                "Import.FileNotReadable",
                Path.GetFileName(path),
                ex.Message);
        }
        return Read(text, options);
    }

    /// <summary>
    /// Drops leading <c>#</c>-comment lines.
    /// </summary>
    /// <remarks>
    /// A line is a comment when its first non-whitespace character is <c>#</c>; leading
    /// comment lines are skipped until the first other line (a blank line included), and
    /// everything from that line on is left exactly as it was (a <c>#</c> elsewhere in the
    /// file is data). The newline terminating the last stripped line is consumed;
    /// every remaining line keeps exactly its own terminator.
    /// </remarks>
    internal static string StripLeadingComments(string text)
    {
        int pos = 0;
        while (pos < text.Length)
        {
            int newline = text.IndexOf('\n', pos);
            string line = newline >= 0 ? text[pos..newline] : text[pos..];
            // TrimStart lets indented comment lines count; a blank line does not start with #, so
            // it ends the comment block.
            if (!line.TrimStart().StartsWith('#'))
            {
                break;
            }
            if (newline < 0)
            {
                // The last line has no newline and is a comment, so nothing remains after it.
                return string.Empty; // the rest of the text is one comment line
            }
            pos = newline + 1;
        }
        return pos == 0 ? text : text[pos..];
    }

    /// <summary>
    /// Reads a table from delimited text; options left unset are detected from the text.
    /// </summary>
    public static TabularTable Read(string text, CsvOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        options ??= CsvOptions.Auto;

        // Comments are stripped before sniffing, so comment lines never count toward the delimiter
        // choice.
        text = StripLeadingComments(text);
        char delimiter = options.Delimiter ?? DetectDelimiter(text, options.Quote);
        var records = SplitRecords(text, delimiter, options.Quote);
        // Reached when the text is empty, holds only comments, or holds only blank lines.
        if (records.Count == 0)
        {
            throw new TabularImportException("Import.NoRows");
        }

        // Records may be ragged; the widest one sets the column count and shorter rows are padded
        // with empty cells below.
        int width = 0;
        foreach (var row in records)
        {
            width = Math.Max(width, row.Count);
        }
        if (width == 0)
        {
            throw new TabularImportException("Import.NoColumns");
        }

        // The header guess always looks at records[0], which may be a blank leading record,
        // because only trailing blank records are removed.
        bool hasHeader = options.HasHeader ?? LooksLikeHeader(records[0]);
        var headers = hasHeader ? BuildHeaders(records[0], width) : SyntheticHeaders(width);

        var rows = new List<IReadOnlyList<TabularCell>>(records.Count);
        // When there is a header, row 0 is skipped, so a file with only a header gives a table
        // with columns and no rows.
        for (int r = hasHeader ? 1 : 0; r < records.Count; r++)
        {
            var cells = new TabularCell[width];
            for (int c = 0; c < width; c++)
            {
                cells[c] = c < records[r].Count ? TabularCell.FromText(records[r][c]) : TabularCell.Empty;
            }
            rows.Add(cells);
        }
        return new TabularTable(headers, rows, hasHeader, delimiter: delimiter);
    }

    /// <summary>
    /// Picks the delimiter for text whose quote character is <paramref name="quote"/>.
    /// Each candidate splits the first 20 records; it qualifies when the most common
    /// field count is at least two and the first record has that count. Among qualifying
    /// candidates the one whose most common count occurs most often wins; ties go to the
    /// larger field count, then to the earlier-listed candidate. Falls back to the first
    /// candidate (semicolon).
    /// </summary>
    /// <remarks>
    /// A candidate inside a quoted field does not split it.
    /// </remarks>
    public static char DetectDelimiter(string text, char quote = '"')
    {
        char best = CandidateDelimiters[0];
        int bestCount = 0;
        // Starting at 1 means any qualifying candidate (modal of at least 2) beats the initial
        // state when counts tie at zero.
        int bestColumns = 1;
        foreach (var delimiter in CandidateDelimiters)
        {
            var counts = new List<int>();
            foreach (var row in SplitRecords(text, delimiter, quote))
            {
                counts.Add(row.Count);
                // Only the first 20 records are counted, so one long file costs no more to sniff
                // than a short one; the full split still runs per candidate.
                if (counts.Count >= SniffLines)
                {
                    break;
                }
            }
            if (counts.Count == 0)
            {
                continue;
            }
            var (modal, modalCount) = Modal(counts);
            // The first record must have the modal width, so a delimiter that happens to split
            // only the data rows, and not the header, cannot win.
            if (modal >= 2 && counts[0] == modal
                && (modalCount > bestCount || (modalCount == bestCount && modal > bestColumns)))
            {
                best = delimiter;
                bestCount = modalCount;
                bestColumns = modal;
            }
        }
        return best;
    }

    /// <summary>
    /// The first record is a header when it has at least one non-blank cell and none of
    /// its cells parses as a number.
    /// </summary>
    /// <remarks>
    /// Numbers are recognized by <see cref="LocaleNumber.TryParse"/>. Empty cells are not
    /// evidence either way.
    /// </remarks>
    private static bool LooksLikeHeader(IReadOnlyList<string> firstRow)
    {
        int nonEmpty = 0;
        foreach (var cell in firstRow)
        {
            if (string.IsNullOrWhiteSpace(cell))
            {
                continue;
            }
            nonEmpty++;
            // A single numeric cell is enough to treat the first row as data, even if the other
            // cells are text.
            if (LocaleNumber.TryParse(cell, out _))
            {
                return false;
            }
        }
        // An all-blank first row is not a header, so it is kept as a data row under letter names.
        return nonEmpty > 0;
    }

    /// <summary>
    /// Turns the header row into column names, padded to <paramref name="width"/>.
    /// A blank name becomes the spreadsheet-letter label of its position; a repeated
    /// name gets a numeric suffix so reports can tell the columns apart.
    /// </summary>
    /// <remarks>
    /// Dedupe scheme: first occurrence verbatim; the n-th occurrence (n >= 2) is
    /// "{name} ({n})". A generated name (a suffixed duplicate or a synthesized letter)
    /// can itself collide with a name that appears elsewhere in the row
    /// (<c>["A", "A (2)", "A"]</c>), so the candidate is checked against the taken
    /// names — case-insensitively — and the counter keeps going until it finds a free one.
    /// </remarks>
    private static List<string> BuildHeaders(List<string> row, int width)
    {
        var headers = new List<string>(width);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int c = 0; c < width; c++)
        {
            string name = c < row.Count ? row[c].Trim() : string.Empty;
            if (name.Length == 0)
            {
                // A blank name takes the letter of its position and then goes through the same
                // duplicate check, because that letter may already be a header elsewhere in the
                // row.
                name = TabularTable.ColumnLetter(c);
            }
            // Uniqueness is checked case-insensitively, so "Temp" after "temp" becomes "Temp (2)";
            // for example ["A", "A (2)", "A"] gives "A", "A (2)", "A (3)".
            if (taken.Contains(name))
            {
                int occurrence = 2;
                while (taken.Contains($"{name} ({occurrence})"))
                {
                    occurrence++;
                }
                name = $"{name} ({occurrence})";
            }
            taken.Add(name);
            headers.Add(name);
        }
        return headers;
    }

    private static List<string> SyntheticHeaders(int width)
    {
        var headers = new List<string>(width);
        for (int c = 0; c < width; c++)
        {
            headers.Add(TabularTable.ColumnLetter(c));
        }
        return headers;
    }

    /// <summary>
    /// The most common value and its frequency; ties prefer the larger value.
    /// </summary>
    private static (int Value, int Count) Modal(IReadOnlyList<int> values)
    {
        var tallies = new Dictionary<int, int>();
        foreach (int value in values)
        {
            tallies[value] = tallies.TryGetValue(value, out int n) ? n + 1 : 1;
        }
        int bestValue = 0;
        int bestCount = 0;
        foreach (var (value, n) in tallies)
        {
            // On equal counts the larger width wins, for example counts {1:5, 3:5} give (3, 5),
            // which favours the delimiter that really splits fields.
            if (n > bestCount || (n == bestCount && value > bestValue))
            {
                bestValue = value;
                bestCount = n;
            }
        }
        return (bestValue, bestCount);
    }

    /// <summary>Splits text into records of fields (RFC 4180 double-quote convention; <c>""</c> is an escaped quote).</summary>
    private static List<List<string>> SplitRecords(string text, char delimiter, char quote)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;
        bool fieldWasQuoted = false;

        void EndField()
        {
            record.Add(field.ToString());
            field.Clear();
            fieldWasQuoted = false;
        }

        void EndRecord()
        {
            EndField();
            records.Add(record);
            record = new List<string>();
        }

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (inQuotes)
            {
                if (ch == quote)
                {
                    // A doubled quote inside a quoted field is one literal quote; skipping the
                    // second stops it from being read as a closing quote followed by a reopening
                    // one.
                    if (i + 1 < text.Length && text[i + 1] == quote)
                    {
                        field.Append(quote);
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(ch);
                }
            }
            else if (ch == quote && field.Length == 0 && !fieldWasQuoted)
            {
                inQuotes = true;
                fieldWasQuoted = true;
            }
            else if (ch == delimiter)
            {
                EndField();
            }
            else if (ch == '\r')
            {
                // CRLF counts as one line break; a lone CR also ends a record.
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRecord();
            }
            else if (ch == '\n')
            {
                EndRecord();
            }
            else
            {
                field.Append(ch);
            }
        }

        // Only text that has no final newline leaves a pending record here; without this check,
        // text that ends in a newline would gain an empty record.
        if (field.Length > 0 || record.Count > 0)
        {
            EndRecord();
        }
        // Trailing blank records (trailing newlines or stray delimiters) are dropped;
        // leading and interior blank records are kept.
        for (int i = records.Count - 1; i >= 0 && IsBlank(records[i]); i--)
        {
            records.RemoveAt(i);
        }
        return records;
    }

    private static bool IsBlank(IReadOnlyList<string> record)
    {
        foreach (var field in record)
        {
            if (!string.IsNullOrWhiteSpace(field))
            {
                return false;
            }
        }
        return true;
    }
}
