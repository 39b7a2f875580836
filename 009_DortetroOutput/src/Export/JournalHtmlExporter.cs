/*
 * Builds one self-contained HTML page from a journal and returns it as a string. Export filters
 * the entries, then writes the head with an inline stylesheet. Next comes a header with the title
 * and a localized line holding the timestamp and entry count. For each entry, RenderEntry asks the
 * caller's resolver for that entry's block and hands it to OutputBlockHtmlRenderer. The entry's
 * user note is appended after the block. Text taken from the journal passes through E for HTML
 * encoding before it is appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Dortetro.Preferences;
using Dortetro.Output.Blocks;
using Dortetro.Output.Journal;

namespace Dortetro.Output.Export;

public static class JournalHtmlExporter
{
    /// <summary>
    /// Returning null means the entry's source block cannot be found; the entry is then rendered as
    /// a "source unavailable" paragraph.
    /// </summary>
    public delegate OutputBlock? BlockResolver(JournalEntry entry);

    public static string Export(
        JournalDocument journal,
        BlockResolver resolve,
        IReadOnlySet<Guid>? selectedEntryIds = null,
        IPlotImageProvider? plotImages = null,
        ExportOptions? options = null)
    {
        if (journal is null) throw new ArgumentNullException(nameof(journal));
        if (resolve is null) throw new ArgumentNullException(nameof(resolve));

        // A null selection exports every entry. An empty set exports none and produces the empty
        // message. Output order follows journal.Entries, not the set.
        var entries = selectedEntryIds is null
            ? journal.Entries.ToList()
            : journal.Entries.Where(e => selectedEntryIds.Contains(e.Id)).ToList();

        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.Append("<title>").Append(E(journal.Title)).Append("</title>");
        AppendInlineStyles(sb);
        sb.Append("</head><body>");
        sb.Append("<header class=\"ana-journal-header\">");
        sb.Append("<h1>").Append(E(journal.Title)).Append("</h1>");
        // Universal sortable format in UTC with the invariant culture, so the stamp reads the same
        // on every machine.
        var exportedAt = E(DateTimeOffset.UtcNow.ToString("u", CultureInfo.InvariantCulture));
        // One entry picks the singular template; any other count, including zero, picks the
        // plural. Argument {0} is the already encoded timestamp and {1} is the count.
        var meta = string.Format(CultureInfo.CurrentCulture,
            Loc.T(entries.Count == 1 ? "Output.Journal.MetaSingular" : "Output.Journal.MetaPlural"),
            exportedAt, entries.Count);
        sb.Append("<p class=\"ana-meta\">").Append(meta).Append("</p>");
        sb.Append("</header>");
        sb.Append("<main>");
        if (entries.Count == 0)
        {
            sb.Append("<p class=\"ana-empty\">").Append(E(Loc.T("Output.Journal.Empty"))).Append("</p>");
        }
        else
        {
            foreach (var entry in entries)
                RenderEntry(entry, resolve, sb, plotImages, options);
        }
        sb.Append("</main>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    private static void RenderEntry(
        JournalEntry entry, BlockResolver resolve, StringBuilder sb,
        IPlotImageProvider? plotImages, ExportOptions? options)
    {
        sb.Append("<section class=\"ana-journal-entry\">");
        var block = resolve(entry);
        if (block is null)
        {
            // Only the analysis id argument is encoded here; the localized template text is
            // appended as it comes from Loc.
            sb.Append("<p class=\"ana-missing\">")
              .Append(string.Format(CultureInfo.CurrentCulture,
                  Loc.T("Output.Journal.SourceUnavailableHtml"),
                  E(entry.SourceAnalysisId.ToString())))
              .Append("</p>");
        }
        else
        {
            // Options are passed through unchanged, including null.
            OutputBlockHtmlRenderer.Render(block, sb, plotImages, options);
        }

        // Notes that are empty or whitespace-only produce no aside element.
        if (!string.IsNullOrWhiteSpace(entry.UserNote))
            sb.Append("<aside class=\"ana-user-note\">").Append(E(entry.UserNote)).Append("</aside>");
        sb.Append("</section>");
    }

    private static void AppendInlineStyles(StringBuilder sb)
    {
        // Inline-only stylesheet so the exported HTML is self-contained
        // (no external assets to bundle when handing a report to someone).
        sb.Append("<style>");
        sb.Append("body{font-family:system-ui,-apple-system,Segoe UI,sans-serif;max-width:900px;margin:2rem auto;padding:0 1rem;color:#222;}");
        sb.Append(".ana-journal-header{border-bottom:1px solid #ddd;margin-bottom:1.5rem;}");
        sb.Append(".ana-meta{color:#666;font-size:.9rem;}");
        sb.Append(".ana-journal-entry{margin:2rem 0;padding:1rem;border:1px solid #eee;border-radius:6px;}");
        sb.Append(".ana-table{border-collapse:collapse;width:100%;margin:.5rem 0;}");
        sb.Append(".ana-table th,.ana-table td{border:1px solid #ddd;padding:.35rem .6rem;font-size:.9rem;}");
        sb.Append(".ana-table th{background:#f6f6f6;text-align:left;}");
        sb.Append(".ana-kv{display:grid;grid-template-columns:max-content 1fr;");
        sb.Append("gap:.2rem 1rem;margin:.5rem 0;}");
        sb.Append(".ana-kv dt{font-weight:600;color:#555;}");
        sb.Append(".ana-kv-strong{font-weight:700;}");
        sb.Append(".ana-kv-muted{color:#888;}");
        sb.Append(".ana-code{background:#f6f6f6;padding:.75rem;border-radius:4px;overflow-x:auto;font-size:.85rem;}");
        sb.Append(".ana-annotation{background:#fff7e6;border-left:3px solid #d9a40a;padding:.35rem .75rem;margin:.4rem 0;}");
        sb.Append(".ana-user-note{background:#eef6ff;border-left:3px solid #4a90e2;padding:.35rem .75rem;margin-top:.5rem;font-style:italic;}");
        sb.Append(".ana-interpretation{color:#555;font-style:italic;margin-top:.4rem;}");
        sb.Append(".ana-group{margin:.5rem 0;}");
        sb.Append(".ana-group>summary{cursor:pointer;font-weight:600;padding:.2rem 0;}");
        sb.Append(".ana-plot{margin:.5rem 0;padding:.5rem;background:#fafafa;border-radius:4px;text-align:center;}");
        sb.Append(".ana-plot-placeholder{color:#aaa;font-family:monospace;}");
        sb.Append(".ana-missing,.ana-empty{color:#999;font-style:italic;}");
        sb.Append(".ana-text-note{color:#555;}");
        sb.Append(".ana-text-warning{color:#b8620b;}");
        sb.Append("</style>");
    }

    /// <summary>
    /// Null turns into an empty string, so callers never need to check before encoding.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
