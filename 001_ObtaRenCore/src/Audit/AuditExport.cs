/*
 * Turns a list of audit entries into CSV text or PDF bytes, with column headers taken from the
 * supplied labels. The CSV has a header row and then one row per entry, including the app version.
 * The PDF is a single titled table group that leaves out the version column and cuts both hashes
 * to twelve characters.
 */
using System.Text;
using ObtaRen.Core.Report;
using Dortetro.Output;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using Dortetro.Output.Options;

namespace ObtaRen.Core.Audit;

public static class AuditExport
{
    public static string ToCsv(IReadOnlyList<AuditEntry> entries, AuditExportLabels labels)
    {
        StringBuilder sb = new();
        AppendCsvRow(sb, labels.ColTime, labels.ColUser, labels.ColAction, labels.ColDetail, labels.ColBefore, labels.ColAfter, labels.ColVersion);
        foreach (AuditEntry entry in entries)
            AppendCsvRow(sb, entry.TimestampUtc, entry.User, entry.Action, entry.Detail, entry.BeforeHash, entry.AfterHash, entry.AppVersion ?? string.Empty);
        return sb.ToString();
    }

    public static byte[] ToPdf(IReadOnlyList<AuditEntry> entries, AuditExportLabels labels, string footerText)
    {
        OutputDocumentBuilder builder = new(labels.Title);
        builder.Group(labels.Title, level: 1, configure: group =>
        {
            group.TableHeader(new[] { labels.ColTime, labels.ColUser, labels.ColAction, labels.ColDetail, labels.ColBefore, labels.ColAfter });
            foreach (AuditEntry entry in entries)
                group.TableRow(rowTag: null, new object[]
                {
                    entry.TimestampUtc,
                    entry.User,
                    entry.Action,
                    entry.Detail,
                    Shorten(entry.BeforeHash),
                    Shorten(entry.AfterHash),
                });
        });
        OutputDocument document = builder.Build();
        return new PdfReportExporter().Export(document, footerText: footerText);
    }

    /// <summary>
    /// Keeps the first 12 characters. A 64-character SHA-256 hex string shrinks to 12, while the
    /// one-character "-" marker comes back unchanged.
    /// </summary>
    public static string Shorten(string hash)
        => hash.Length <= 12 ? hash : hash[..12];

    private static void AppendCsvRow(StringBuilder sb, params string[] cells)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            if (i > 0) sb.Append(',');
            string cell = cells[i];
            // A cell is quoted only when it holds a comma, a double quote or a line feed, and
            // inner quotes are doubled. For example, a"b,c is written as "a""b,c".
            if (cell.Contains(',') || cell.Contains('"') || cell.Contains('\n'))
                sb.Append('"').Append(cell.Replace("\"", "\"\"")).Append('"');
            else
                sb.Append(cell);
        }
        // Every row ends with a bare line feed, the last one included. With no entries, the output
        // is just the header line.
        sb.Append('\n');
    }
}
