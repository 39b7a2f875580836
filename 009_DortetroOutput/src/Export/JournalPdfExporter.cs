/*
 * Lays out a journal as PDF pages with PDFsharp, drawing plain text lines from top to bottom.
 * Export, which saves to a path, and ExportToBytes both go through BuildDocument. BuildDocument
 * opens the first page, with a title, meta line and rule, then writes each selected entry. One
 * Cursor object carries the current page, its XGraphics and the Y position. Every writer takes the
 * cursor and returns the one to keep using, because EnsureRoom replaces it with a fresh page when
 * the next item will not fit. WriteBlock picks the drawing for each block type: text is wrapped by
 * measuring words, and tables become padded monospaced rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using Dortetro.Preferences;
using Dortetro.Output.Blocks;
using Dortetro.Output.Journal;
using Dortetro.Output.Values;

namespace Dortetro.Output.Export;

public static class JournalPdfExporter
{
    public delegate OutputBlock? BlockResolver(JournalEntry entry);

    /// <summary>
    /// Points, at 72 per inch, so 36 is a half-inch margin. It is used for the left, top and bottom
    /// edges and for wrap width.
    /// </summary>
    private const double Margin = 36;
    /// <summary>
    /// Each line advances Y by 13 points; the text baseline sits 11 points below the line's top.
    /// </summary>
    private const double LineHeight = 13;
    private const double SectionGap = 8;

    static JournalPdfExporter()
    {
        // PDFsharp needs a font resolver before any XFont is constructed.
        // The embedded resolver ships Liberation Sans / Liberation Mono and
        // maps Helvetica / Courier New in the XFont calls below onto them.
        EmbeddedFontResolver.EnsureRegistered();
    }

    /// <summary>
    /// Renders the journal as an A4 PDF and returns the page count in the
    /// resulting document.
    /// </summary>
    /// <param name="options">
    /// Format-relevant options. Right now only <see cref="ExportOptions.FormatCulture"/>
    /// influences output. Passing <see langword="null"/> uses the default
    /// (<see cref="CultureInfo.InvariantCulture"/>).
    /// </param>
    public static int Export(
        JournalDocument journal,
        BlockResolver resolve,
        string path,
        IReadOnlySet<Guid>? selectedEntryIds = null,
        IPlotImageProvider? plotImages = null,
        ExportOptions? options = null)
    {
        if (journal is null) throw new ArgumentNullException(nameof(journal));
        if (resolve is null) throw new ArgumentNullException(nameof(resolve));
        if (path is null) throw new ArgumentNullException(nameof(path));

        // The document is disposed when the method returns, so PageCount is read before that.
        using var doc = BuildDocument(journal, resolve, selectedEntryIds, plotImages, options);
        doc.Save(path);
        return doc.PageCount;
    }

    /// <summary>
    /// Renders the journal as an A4 PDF and returns the bytes.
    /// </summary>
    public static byte[] ExportToBytes(
        JournalDocument journal,
        BlockResolver resolve,
        IReadOnlySet<Guid>? selectedEntryIds = null,
        IPlotImageProvider? plotImages = null,
        ExportOptions? options = null)
    {
        if (journal is null) throw new ArgumentNullException(nameof(journal));
        if (resolve is null) throw new ArgumentNullException(nameof(resolve));

        using var doc = BuildDocument(journal, resolve, selectedEntryIds, plotImages, options);
        using var ms = new MemoryStream();
        // closeStream: false keeps the MemoryStream open so ToArray can still read it after the
        // save.
        doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    private static PdfDocument BuildDocument(
        JournalDocument journal,
        BlockResolver resolve,
        IReadOnlySet<Guid>? selectedEntryIds,
        IPlotImageProvider? plotImages,
        ExportOptions? options)
    {
        // This culture formats only output values; labels and templates use CurrentCulture.
        var culture = (options ?? ExportOptions.Default).FormatCulture;

        var entries = selectedEntryIds is null
            ? journal.Entries.ToList()
            : journal.Entries.Where(e => selectedEntryIds.Contains(e.Id)).ToList();

        var doc = new PdfDocument();
        doc.Info.Title = string.IsNullOrWhiteSpace(journal.Title) ? Loc.T("Output.Journal.DefaultTitle") : journal.Title;
        doc.Info.Creator = "Dortetro";
        doc.Info.CreationDate = DateTime.Now;

        var fonts = new Fonts();
        // The first page, with its title block, exists before any entry is written, so every
        // writer always has a page.
        var cursor = NewPage(doc, fonts, journal, entries.Count);

        var images = plotImages ?? NullPlotImageProvider.Instance;
        if (entries.Count == 0)
        {
            cursor = WriteLine(cursor, fonts.BodyItalic, Loc.T("Output.Journal.Empty"));
        }
        else
        {
            for (var i = 0; i < entries.Count; i++)
            {
                // A blank line separates consecutive entries; none is added before the first.
                if (i > 0) cursor = WriteLine(cursor, fonts.Body, "");
                cursor = WriteEntry(doc, fonts, cursor, entries[i], resolve, images, culture);
            }
        }

        return doc;
    }

    private static Cursor WriteEntry(
        PdfDocument doc, Fonts fonts, Cursor cursor, JournalEntry entry,
        BlockResolver resolve, IPlotImageProvider images, CultureInfo culture)
    {
        // Two lines are reserved, so after the header at least one more line still fits on the
        // same page.
        cursor = EnsureRoom(doc, fonts, cursor, LineHeight * 2);
        var blockId = string.IsNullOrEmpty(entry.SourceBlockId) ? Loc.T("Output.Journal.NoBlockId") : entry.SourceBlockId;
        var header = string.Format(CultureInfo.CurrentCulture,
            Loc.T("Output.Journal.EntryHeader"), blockId, entry.Position);
        cursor = WriteLine(cursor, fonts.Caption, header);

        if (!string.IsNullOrWhiteSpace(entry.UserNote))
        {
            cursor = EnsureRoom(doc, fonts, cursor, LineHeight);
            cursor = WriteLine(cursor, fonts.BodyItalic,
                string.Format(CultureInfo.CurrentCulture, Loc.T("Output.Journal.Note"), entry.UserNote));
        }

        var block = resolve(entry);
        if (block is null)
        {
            cursor = EnsureRoom(doc, fonts, cursor, LineHeight);
            cursor = WriteLine(cursor, fonts.BodyItalic, Loc.T("Output.Journal.SourceUnavailable"));
        }
        else
        {
            cursor = WriteBlock(doc, fonts, cursor, block, images, culture);
        }
        // The gap is added without a room check. If it pushes Y past the bottom margin, the next
        // EnsureRoom call starts a new page.
        cursor.Y += SectionGap;
        return cursor;
    }

    private static Cursor WriteBlock(
        PdfDocument doc, Fonts fonts, Cursor cursor, OutputBlock block,
        IPlotImageProvider images, CultureInfo culture)
    {
        switch (block)
        {
            case SectionHeaderBlock h:
                // Reserves 17 points for the 12-point heading, but WriteLine still advances Y by
                // LineHeight only.
                cursor = EnsureRoom(doc, fonts, cursor, 17);
                return WriteLine(cursor, fonts.Heading, h.Text);

            case TextBlock tb:
                // Runs are joined with their formatting dropped; a run with null text counts as
                // empty.
                var joined = string.Concat(tb.Content.Select(r => r.Text ?? ""));
                return WriteWrapped(doc, fonts, cursor, fonts.Body, joined);

            case CodeBlock cb:
                return WriteWrapped(doc, fonts, cursor, fonts.Code, cb.Source);

            case KeyValueBlock kv:
                // Each pair is drawn on a single line as "key: value", with no wrapping.
                foreach (var p in kv.Pairs)
                {
                    cursor = EnsureRoom(doc, fonts, cursor, LineHeight);
                    cursor = WriteLine(cursor, fonts.Body, p.Key + ": " + FormatValue(p.Value, culture));
                }
                return cursor;

            case TableBlock tb:
                return WriteTable(doc, fonts, cursor, tb, culture);

            case AnnotationBlock a:
                return WriteWrapped(doc, fonts, cursor, fonts.BodyItalic,
                    string.Format(CultureInfo.CurrentCulture, Loc.T("Output.Journal.Annotation"), a.Note));

            case GroupBlock g:
                if (!string.IsNullOrEmpty(g.Title))
                {
                    cursor = EnsureRoom(doc, fonts, cursor, 15);
                    cursor = WriteLine(cursor, fonts.Heading, g.Title);
                }
                // Children are written recursively, so nested groups are drawn inline at the same
                // left margin.
                foreach (var child in g.Children)
                    cursor = WriteBlock(doc, fonts, cursor, child, images, culture);
                if (!string.IsNullOrWhiteSpace(g.InterpretationText))
                {
                    cursor = EnsureRoom(doc, fonts, cursor, LineHeight);
                    cursor = WriteWrapped(doc, fonts, cursor, fonts.BodyItalic, g.InterpretationText!);
                }
                return cursor;

            case PlotBlock pb:
                // A 720 by 480 pixel PNG is requested. A null or empty result skips straight to
                // the text placeholder.
                var png = images.Capture(pb, 720, 480, "png");
                if (png is not null && png.Length > 0)
                {
                    // 200 points are reserved whatever the image's real height turns out to be.
                    cursor = EnsureRoom(doc, fonts, cursor, 200);
                    try
                    {
                        using var ms = new MemoryStream(png);
                        using var img = XImage.FromStream(ms);
                        var maxWidth  = cursor.Page.Width.Point - 72;
                        // Pixels are halved into points. For example, a 720 by 480 image on A4
                        // (595 points wide) gets maxWidth 523, so drawWidth is min(523, 360) = 360
                        // and drawHeight is 360 × 480 / 720 = 240.
                        var drawWidth = Math.Min(maxWidth, img.PixelWidth * 0.5);
                        // Math.Max keeps a zero pixel width from dividing by zero.
                        var drawHeight = drawWidth * img.PixelHeight / Math.Max(1, img.PixelWidth);
                        cursor.Gfx.DrawImage(img, Margin, cursor.Y, drawWidth, drawHeight);
                        cursor.Y += drawHeight + 6;
                        return cursor;
                    }
                    catch
                    {
                        // Fall through to placeholder if the PNG is malformed.
                    }
                }
                // A plot without an outline title is labelled "Plot".
                var outline = string.IsNullOrEmpty(pb.OutlineTitle) ? "Plot" : pb.OutlineTitle;
                return WriteLine(cursor, fonts.BodyItalic,
                    string.Format(CultureInfo.CurrentCulture, Loc.T("Output.Journal.PlotPlaceholder"), outline));

            default:
                // Block types without a case here are printed as a line naming their Kind.
                return WriteLine(cursor, fonts.Body,
                    string.Format(CultureInfo.CurrentCulture, Loc.T("Output.Journal.UnknownBlock"), block.Kind));
        }
    }

    /// <summary>
    /// Draws the table as fixed-width text rows, header row first.
    /// </summary>
    private static Cursor WriteTable(
        PdfDocument doc, Fonts fonts, Cursor cursor, TableBlock tb,
        CultureInfo culture)
    {
        // The row count is the longest column's length; shorter columns are padded with empty
        // cells below.
        var rowCount = tb.Columns.Count == 0 ? 0 : tb.Columns.Max(c => c.Values.Count);
        if (tb.Columns.Count == 0) return cursor;

        // Column widths sized to the longest cell (header + values).
        var colCount = tb.Columns.Count;
        // Row 0 holds the headers. Columns beyond the header list get a blank header, and headers
        // beyond the column count are never read.
        var cells = new string[rowCount + 1, colCount];
        for (var c = 0; c < colCount; c++)
        {
            cells[0, c] = c < tb.Headers.Count ? tb.Headers[c] ?? "" : "";
            for (var r = 0; r < rowCount; r++)
            {
                cells[r + 1, c] = r < tb.Columns[c].Values.Count
                    ? FormatValue(tb.Columns[c].Values[r], culture)
                    : "";
            }
        }

        // Widths are counted in characters, which line up only because rows are drawn in a
        // monospaced font. For example, a header "n" with values "10" and "200" gives width 3, and
        // each cell is padded to it. Columns are joined by two spaces.
        var colWidths = new int[colCount];
        for (var c = 0; c < colCount; c++)
        {
            for (var r = 0; r <= rowCount; r++)
                colWidths[c] = Math.Max(colWidths[c], (cells[r, c] ?? "").Length);
        }

        for (var r = 0; r <= rowCount; r++)
        {
            cursor = EnsureRoom(doc, fonts, cursor, LineHeight);
            var sb = new StringBuilder();
            for (var c = 0; c < colCount; c++)
            {
                if (c > 0) sb.Append("  ");
                var cell = cells[r, c] ?? "";
                sb.Append(cell.PadRight(colWidths[c]));
            }
            // The header row uses the bold monospaced font; data rows use the regular one.
            cursor = WriteLine(cursor, r == 0 ? fonts.HeadingMono : fonts.Mono, sb.ToString());
        }
        return cursor;
    }

    private static string FormatValue(OutputValue v, CultureInfo culture) =>
        OutputValueFormatter.FormatJournal(v, culture);

    // ---- low-level drawing ---------------------------------------------

    private sealed class Cursor
    {
        /// <summary>
        /// The Page and Gfx pair is replaced together by EnsureRoom; they always refer to the same
        /// page.
        /// </summary>
        public required PdfPage Page { get; set; }
        public required XGraphics Gfx { get; set; }
        /// <summary>
        /// Distance in points from the top of the page to the top of the next line. It is changed
        /// in place by every writer.
        /// </summary>
        public double Y;
    }

    /// <summary>
    /// Built once per document, after the static constructor has registered the resolver. The
    /// Helvetica and Courier New names are resolved to the embedded Liberation faces.
    /// </summary>
    private sealed class Fonts
    {
        public XFont Title        { get; } = new("Helvetica", 18, XFontStyleEx.Bold);
        public XFont Heading      { get; } = new("Helvetica", 12, XFontStyleEx.Bold);
        public XFont HeadingMono  { get; } = new("Courier New", 9, XFontStyleEx.Bold);
        public XFont Body         { get; } = new("Helvetica", 10);
        public XFont BodyItalic   { get; } = new("Helvetica", 10, XFontStyleEx.Italic);
        public XFont Caption      { get; } = new("Helvetica", 8);
        public XFont Code         { get; } = new("Courier New", 9);
        public XFont Mono         { get; } = new("Courier New", 9);
    }

    private static Cursor NewPage(PdfDocument doc, Fonts fonts, JournalDocument journal, int entryCount)
    {
        var page = doc.AddPage();
        var gfx = XGraphics.FromPdfPage(page);
        var cursor = new Cursor { Page = page, Gfx = gfx, Y = Margin };
        // Only the first page gets the title, meta line and rule; later pages start content at the
        // top margin.
        if (doc.PageCount == 1)
        {
            gfx.DrawString(string.IsNullOrWhiteSpace(journal.Title) ? Loc.T("Output.Journal.DefaultTitle") : journal.Title,
                fonts.Title, XBrushes.Black, new XPoint(Margin, cursor.Y + 18));
            cursor.Y += 24;
            // Local time here, where the HTML exporter stamps UTC.
            var meta = DateTime.Now.ToString("u", CultureInfo.InvariantCulture);
            var metaText = string.Format(CultureInfo.CurrentCulture,
                Loc.T(entryCount == 1 ? "Output.Journal.MetaSingular" : "Output.Journal.MetaPlural"),
                meta, entryCount);
            gfx.DrawString(metaText, fonts.Caption, XBrushes.Gray, new XPoint(Margin, cursor.Y + 10));
            cursor.Y += 18;
            gfx.DrawLine(XPens.LightGray, new XPoint(Margin, cursor.Y), new XPoint(page.Width.Point - Margin, cursor.Y));
            cursor.Y += SectionGap;
        }
        return cursor;
    }

    private static Cursor EnsureRoom(PdfDocument doc, Fonts fonts, Cursor cursor, double needed)
    {
        // Room left between Y and the bottom margin.
        var available = cursor.Page.Height.Point - Margin - cursor.Y;
        if (needed <= available) return cursor;
        // The old page's graphics are disposed before the new page is made. Callers must continue
        // with the returned cursor.
        cursor.Gfx.Dispose();
        // The blank journal and zero count are never read, because the title block is drawn only
        // while the document has one page.
        return NewPage(doc, fonts, new JournalDocument(), 0);
    }

    private static Cursor WriteLine(Cursor cursor, XFont font, string text)
    {
        // The baseline is placed at Y + 11 so the text sits inside its 13-point line.
        cursor.Gfx.DrawString(text, font, XBrushes.Black, new XPoint(Margin, cursor.Y + LineHeight - 2));
        cursor.Y += LineHeight;
        return cursor;
    }

    private static Cursor WriteWrapped(PdfDocument doc, Fonts fonts, Cursor cursor,
        XFont font, string text)
    {
        // Empty or null text draws nothing and adds no trailing space.
        if (string.IsNullOrEmpty(text)) return cursor;
        cursor = EnsureRoom(doc, fonts, cursor, LineHeight);
        // Wrap width is the page width minus both margins. Each wrapped line checks room, so
        // long text continues on a new page.
        var maxWidth = cursor.Page.Width.Point - Margin * 2;
        foreach (var line in WrapLines(cursor.Gfx, font, text, maxWidth))
        {
            cursor = EnsureRoom(doc, fonts, cursor, LineHeight);
            cursor = WriteLine(cursor, font, line);
        }
        cursor.Y += 2;
        return cursor;
    }

    private static List<string> WrapLines(XGraphics gfx, XFont font, string text, double maxWidth)
    {
        var lines = new List<string>();
        // Text is split on '\n', and the trailing '\r' of each line is trimmed, so CRLF and LF
        // input wrap the same way. Every paragraph yields at least one line, even an empty one.
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            var started = false;
            foreach (var word in paragraph.TrimEnd('\r').Split(' '))
            {
                var candidate = started ? line + " " + word : word;
                // The first word of a line is always placed, so a single word wider than maxWidth
                // stays whole on its own line. Later words start a new line once the measured
                // width would exceed maxWidth.
                if (started && gfx.MeasureString(candidate, font).Width > maxWidth)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
                started = true;
            }
            lines.Add(line);
        }
        return lines;
    }
}
