using System.Globalization;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Values;
using Dortetro.Preferences;

namespace Dortetro.Output.Export;

/// <summary>
/// Renders an <see cref="OutputDocument"/> (the Smart Output block tree) to a
/// PDF.
///
/// The exporter walks the block tree (<see cref="SectionHeaderBlock"/>,
/// <see cref="TableBlock"/>, <see cref="TextBlock"/>, <see cref="KeyValueBlock"/>,
/// <see cref="GroupBlock"/>, <see cref="PlotBlock"/> …) and lays it out in
/// reading order. Presentation metadata
/// (<see cref="OutputBlock.IsVisible"/>, <see cref="OutputBlock.IsCollapsed"/>)
/// is honored.
///
/// Layout (P3-3a): italic wrapped paragraph for help text;
/// <see cref="GroupBlock.ShowChrome"/> caption + italic interpretation
/// paragraph below the children;
/// <see cref="PlotBlock"/> / <see cref="MiniPlotBlock"/> embed a rendered PNG
/// when <c>plotImages</c> supplies one (the caller pre-renders it), otherwise
/// an italic caption placeholder; <see cref="MiniPlotsRowBlock"/> writes each
/// child sequentially.
/// </summary>
public static class DocumentPdfExporter
{
    private const double Margin = 36;
    private const double LineHeight = 13;
    private const double SectionGap = 8;

    static DocumentPdfExporter()
    {
        // Font resolver must be registered before any XFont is created, so it runs in the static
        // constructor.
        EmbeddedFontResolver.EnsureRegistered();
    }

    public static int WriteTo(
        string path,
        OutputDocument document,
        ExportOptions? options = null,
        IReadOnlyDictionary<OutputBlock, byte[]>? plotImages = null)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (document == null) throw new ArgumentNullException(nameof(document));

        using PdfDocument pdf = Build(document, options, plotImages);
        int pages = pdf.PageCount;
        pdf.Save(path);
        return pages;
    }

    /// <summary>As <see cref="WriteTo"/> but returns the PDF bytes (e.g. for an
    /// open-in-default-app flow).</summary>
    public static byte[] ToBytes(
        OutputDocument document,
        ExportOptions? options = null,
        IReadOnlyDictionary<OutputBlock, byte[]>? plotImages = null)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        using PdfDocument pdf = Build(document, options, plotImages);
        using MemoryStream ms = new();
        // false leaves the stream open so ToArray can read it afterwards.
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    private static PdfDocument Build(
        OutputDocument document,
        ExportOptions? options,
        IReadOnlyDictionary<OutputBlock, byte[]>? plotImages)
    {
        // Cell values use the export culture; localized labels below use CurrentCulture instead.
        CultureInfo culture = (options ?? ExportOptions.Default).FormatCulture;
        string docTitle = string.IsNullOrWhiteSpace(document.Title) ? "Dortetro" : document.Title;

        PdfDocument pdf = new();
        pdf.Info.Title = docTitle;
        pdf.Info.Creator = "Dortetro";
        pdf.Info.CreationDate = DateTime.Now;

        Fonts f = new();

        // The first page also carries the title header, drawn by NewPage only when the page count
        // is 1.
        Cursor c = NewPage(pdf, f, docTitle);
        foreach (OutputBlock block in document.Blocks)
            c = WriteBlock(pdf, f, c, block, depth: 0, culture, plotImages);

        return pdf;
    }

    private static Cursor WriteBlock(
        PdfDocument doc,
        Fonts f,
        Cursor c,
        OutputBlock block,
        int depth,
        CultureInfo culture,
        IReadOnlyDictionary<OutputBlock, byte[]>? images)
    {
        // A block with a supplied image is written even when hidden, so pre-rendered plots always
        // appear.
        bool hasImage = images != null && images.ContainsKey(block);
        // A supplied image overrides IsVisible=false.
        if (!block.IsVisible && !hasImage)
            return c;
        // Collapsed blocks are skipped entirely, including all children of a collapsed group.
        if (block.IsCollapsed)   // Presentation metadata: hidden, consistent with Compact.
            return c;

        switch (block)
        {
            case SectionHeaderBlock header:
                if (string.IsNullOrEmpty(header.Text))
                    return c;
                // Reserves 4 extra points so a heading is never the last line at the page bottom.
                c = EnsureRoom(doc, f, c, LineHeight + 4);
                return WriteLine(c, f.Heading, header.Text);

            case TextBlock text:
            {
                // Run formatting is dropped; only the concatenated text is written, in one font
                // chosen by the block style.
                string body = string.Concat(text.Content.Select(r => r.Text ?? ""));
                XFont font = text.Style is TextBlockStyle.Note or TextBlockStyle.Italic ? f.BodyItalic
                           : text.Style == TextBlockStyle.Warning ? f.BodyBold
                           : f.Body;
                return WriteWrapped(doc, f, c, font, body);
            }

            case CodeBlock code:
                return WriteWrapped(doc, f, c, f.Code, code.Source);

            case KeyValueBlock kv:
                foreach (KeyValuePairEntry pair in kv.Pairs)
                {
                    c = EnsureRoom(doc, f, c, LineHeight);
                    c = WriteLine(c, f.Body, pair.Key + ": " + FormatValue(pair.Value, culture));
                }
                return c;

            case TableBlock table:
                return WriteTable(doc, f, c, table, culture);

            case AnnotationBlock ann:
                return string.IsNullOrEmpty(ann.Note)
                    ? c
                    : WriteWrapped(doc, f, c, f.BodyItalic, ann.Note);

            case GroupBlock group:
                // Without chrome a group is transparent: children stay at the same depth and no
                // gap is added.
                if (!group.ShowChrome)
                {
                    foreach (OutputBlock child in group.Children)
                        c = WriteBlock(doc, f, c, child, depth, culture, images);
                    return c;
                }

                // Caption + italic help, children at depth+1, italic
                // interpretation below, extra gap after the group.
                if (!string.IsNullOrEmpty(group.Title))
                {
                    c = EnsureRoom(doc, f, c, LineHeight + 2);
                    c = WriteLine(c, f.Heading, group.Title);
                }
                if (group.ShowHelp && !string.IsNullOrEmpty(group.HelpText))
                    c = WriteWrapped(doc, f, c, f.BodyItalic, group.HelpText);
                foreach (OutputBlock child in group.Children)
                    c = WriteBlock(doc, f, c, child, depth + 1, culture, images);
                if (group.ShowInterpretation && !string.IsNullOrWhiteSpace(group.InterpretationText))
                {
                    c = WriteWrapped(doc, f, c, f.BodyItalic,
                        string.Format(CultureInfo.CurrentCulture,
                            Loc.T("Output.Document.Interpretation"), group.InterpretationText));
                }
                // Gap is added directly without EnsureRoom; the next write checks room before
                // drawing.
                c.Y += SectionGap;
                return c;

            case PlotBlock plot:
                // The hint shown in the placeholder falls back to "Plot" when the block has no
                // plot reference.
                return WritePlot(doc, f, c, plot, plot.PlotRef?.PlotTypeHint ?? "Plot", images);

            case MiniPlotBlock mini:
                return WritePlot(doc, f, c, mini, string.IsNullOrWhiteSpace(mini.Caption) ? "Plot" : mini.Caption, images);

            case MiniPlotsRowBlock row:
                // Mini plots are stacked vertically, one after another, not laid out side by side.
                foreach (MiniPlotBlock mini in row.Plots)
                    c = WriteBlock(doc, f, c, mini, depth, culture, images);
                return c;

            default:
                return c;
        }
    }

    /// <summary>TableBlock -> fixed-width text grid: a header row followed by
    /// one line per row, each column padded to its widest cell so values stay
    /// aligned in the monospace font; the widest cells wrap where the table would
    /// be wider than the page. Transposed tables are flipped before
    /// layout.</summary>
    private static Cursor WriteTable(PdfDocument doc, Fonts f, Cursor c, TableBlock tb, CultureInfo culture)
    {
        if (tb.Transposed)
        {
            // Transposition builds a new table with formatted values; the caller's table object is
            // not changed.
            tb = TableBlockTranspose.Build(tb, v => FormatValue(v, culture));
        }
        if (tb.Columns.Count == 0)
            return c;

        var headers = tb.Headers.Count > 0
            ? tb.Headers
            : tb.Columns.Select(col => col.Tag ?? string.Empty).ToList();
        // Columns may have different lengths; shorter ones are padded with empty cells.
        int rowCount = tb.Columns.Max(col => col.Values.Count);
        int n = tb.Columns.Count;
        var cells = new string[rowCount + 1, n];
        for (int j = 0; j < n; j++)
        {
            // Missing or null headers become empty strings so width calculation and padding still
            // work.
            cells[0, j] = j < headers.Count ? headers[j] ?? "" : "";
            for (int i = 0; i < rowCount; i++)
                cells[i + 1, j] = i < tb.Columns[j].Values.Count ? FormatValue(tb.Columns[j].Values[i], culture) : "";
        }

        // Pad every column to its widest cell so the fixed-width font aligns.
        var width = new int[n];
        // Width counts characters, which aligns only because the table lines use a monospace font.
        for (int j = 0; j < n; j++)
            for (int i = 0; i <= rowCount; i++)
                width[j] = Math.Max(width[j], (cells[i, j] ?? "").Length);

        // A table wider than the text column narrows its widest columns, one character at a time,
        // until a line fits; their cells then wrap onto further lines of the row.
        int fit = (int)((c.Page.Width.Point - 2 * Margin) / c.Gfx.MeasureString("0", f.Mono).Width);
        while (width.Sum() + 2 * (n - 1) > fit && width.Max() > 1)
            width[Array.IndexOf(width, width.Max())]--;

        for (int i = 0; i <= rowCount; i++)
        {
            var parts = new List<string>[n];
            for (int j = 0; j < n; j++)
                parts[j] = WrapCell(cells[i, j] ?? "", width[j]);
            int lines = parts.Max(p => p.Count);
            // Room is checked per row, so long tables split across pages without repeating the
            // header row, and a row's wrapped lines stay together.
            c = EnsureRoom(doc, f, c, LineHeight * lines);
            for (int k = 0; k < lines; k++)
            {
                var sb = new System.Text.StringBuilder();
                for (int j = 0; j < n; j++)
                {
                    // Two spaces separate columns.
                    if (j > 0) sb.Append("  ");
                    sb.Append((k < parts[j].Count ? parts[j][k] : "").PadRight(width[j]));
                }
                c = WriteLine(c, i == 0 ? f.HeadingMono : f.Mono, sb.ToString().TrimEnd());
            }
        }
        c.Y += 4;
        return c;
    }

    /// <summary>A cell's text in lines of at most <paramref name="width"/> characters, broken
    /// at spaces where a word fits and inside a longer word.</summary>
    private static List<string> WrapCell(string text, int width)
    {
        var lines = new List<string>();
        var line = new System.Text.StringBuilder();
        foreach (string word in text.Split(' '))
        {
            string rest = word;
            if (line.Length > 0 && line.Length + 1 + rest.Length > width)
            {
                lines.Add(line.ToString());
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            // Only a word longer than a whole line gets here with an empty line: it is cut.
            for (; line.Length + rest.Length > width; rest = rest[width..])
                lines.Add(rest[..width]);
            line.Append(rest);
        }
        lines.Add(line.ToString());
        return lines;
    }

    /// <summary>Plot slot: embed the pre-rendered PNG when provided; otherwise
    /// (or when the image cannot be decoded) write the italic caption
    /// placeholder.</summary>
    private static Cursor WritePlot(
        PdfDocument doc,
        Fonts f,
        Cursor c,
        OutputBlock block,
        string hint,
        IReadOnlyDictionary<OutputBlock, byte[]>? images)
    {
        if (images != null && images.TryGetValue(block, out byte[]? png) && png != null && png.Length > 0)
        {
            // Null means the bytes could not be decoded; execution falls through to the
            // placeholder line.
            Cursor? drawn = DrawPlotImage(doc, f, c, png);
            if (drawn != null)
                return drawn;
        }

        c = EnsureRoom(doc, f, c, LineHeight);
        return WriteLine(c, f.BodyItalic,
            string.Format(CultureInfo.CurrentCulture, Loc.T("Output.Document.PlotPlaceholder"), hint));
    }

    /// <summary>Raster embed: scale to fit the available column width (at most
    /// 0.5x the raster pixel width on paper); charts taller than a page are
    /// shrunk to fit. Returns null on undecodable bytes → caller falls back to
    /// placeholder.</summary>
    private static Cursor? DrawPlotImage(PdfDocument doc, Fonts f, Cursor c, byte[] png)
    {
        try
        {
            using var ms = new MemoryStream(png);
            using var xi = XImage.FromStream(ms);

            // Width is capped at half the pixel width, e.g. an 800 px chart is at most 400 points
            // wide.
            double maxW = Math.Min(c.Page.Width.Point - 2 * Margin, xi.PixelWidth * 0.5);
            // Height keeps the aspect ratio; Max(1, …) avoids division by zero for a zero-width
            // image.
            double drawH = maxW * xi.PixelHeight / Math.Max(1, xi.PixelWidth);

            // The page limit keeps EnsureRoom from asking for more room than a fresh page has,
            // which would otherwise never fit.
            double maxH = c.Page.Height.Point - 2 * Margin - 6;
            if (drawH > maxH)
            {
                // Shrinking width by the same factor keeps the aspect ratio after capping the
                // height.
                double shrink = maxH / drawH;
                drawH = maxH;
                maxW *= shrink;
            }

            c = EnsureRoom(doc, f, c, drawH + 6);
            c.Gfx.DrawImage(xi, Margin, c.Y, maxW, drawH);
            c.Y += drawH + 6;
            return c;
        }
#pragma warning disable CA1031 // Corrupt image: fall back to placeholder
        catch
        {
            return null;
        }
#pragma warning restore CA1031
    }

    private static string FormatValue(OutputValue v, CultureInfo culture)
        => OutputValueFormatter.FormatDocument(v, culture);

    // -----------------------------------------------------------------
    // Page / text layout primitives

    private sealed class Cursor
    {
        public double Y;
        public required PdfPage Page { get; set; }
        public required XGraphics Gfx { get; set; }
    }

    private static Cursor NewPage(PdfDocument doc, Fonts f, string title)
    {
        PdfPage page = doc.AddPage();
        // The report layout is A4 (the report exporter reflows it onto other paper), whatever
        // PDFsharp's default for the machine's region is.
        page.Size = PdfSharp.PageSize.A4;
        XGraphics gfx = XGraphics.FromPdfPage(page);
        var c = new Cursor { Page = page, Gfx = gfx, Y = Margin };

        // Only the first page gets the title, timestamp and rule; later pages start at the top
        // margin.
        if (doc.PageCount == 1)
        {
            gfx.DrawString(title, f.Title, XBrushes.Black, new XPoint(Margin, c.Y + 18));
            c.Y += 24;
            // The "u" format with InvariantCulture keeps the timestamp independent of the user's
            // culture.
            string meta = "Dortetro · " + DateTime.Now.ToString("u", CultureInfo.InvariantCulture);
            gfx.DrawString(meta, f.Caption, XBrushes.Gray, new XPoint(Margin, c.Y + 10));
            c.Y += 18;
            gfx.DrawLine(XPens.LightGray, new XPoint(Margin, c.Y), new XPoint(page.Width.Point - Margin, c.Y));
            c.Y += SectionGap;
        }
        return c;
    }

    private static Cursor EnsureRoom(PdfDocument doc, Fonts f, Cursor c, double needed)
    {
        // Content must end above the bottom margin; otherwise the current graphics is disposed and
        // a new page begins.
        if (c.Y + needed <= c.Page.Height.Point - Margin)
            return c;
        // The old page's graphics must be disposed before drawing on a new page; the returned
        // cursor replaces the old one.
        c.Gfx.Dispose();
        return NewPage(doc, f, string.Empty);
    }

    private static Cursor WriteLine(Cursor c, XFont font, string text)
    {
        // The baseline sits 2 points above the bottom of the line slot.
        c.Gfx.DrawString(text, font, XBrushes.Black, new XPoint(Margin, c.Y + LineHeight - 2));
        c.Y += LineHeight;
        return c;
    }

    /// <summary>Word-wrap a paragraph to the text column width.</summary>
    private static Cursor WriteWrapped(PdfDocument doc, Fonts f, Cursor c, XFont font, string text)
    {
        if (string.IsNullOrEmpty(text))
            return c;

        double colWidth = c.Page.Width.Point - 2 * Margin;

        // Each newline starts a new paragraph; an empty line adds one blank line height.
        foreach (string paragraph in text.Split('\n'))
        {
            if (paragraph.Length == 0) { c.Y += LineHeight; continue; }
            var current = new System.Text.StringBuilder();
            // Only spaces split words, so a single word wider than the column is written unbroken
            // and overflows.
            foreach (string word in paragraph.Split(' '))
            {
                string trial = current.Length == 0 ? word : current + " " + word;
                // A line is flushed only when it already has content, so the first word always
                // fits on its line.
                if (current.Length > 0 && c.Gfx.MeasureString(trial, font).Width > colWidth)
                {
                    c = EnsureRoom(doc, f, c, LineHeight);
                    c = WriteLine(c, font, current.ToString());
                    current.Clear();
                    current.Append(word);
                }
                else
                {
                    current.Clear();
                    current.Append(trial);
                }
            }
            if (current.Length > 0)
            {
                c = EnsureRoom(doc, f, c, LineHeight);
                c = WriteLine(c, font, current.ToString());
            }
        }

        // Small gap after every wrapped block.
        c.Y += 2;
        return c;
    }

    private sealed class Fonts
    {
        public XFont Title { get; } = new("Helvetica", 18, XFontStyleEx.Bold);
        public XFont Heading { get; } = new("Helvetica", 12, XFontStyleEx.Bold);
        public XFont HeadingMono { get; } = new("Courier New", 9, XFontStyleEx.Bold);
        public XFont Body { get; } = new("Helvetica", 10, XFontStyleEx.Regular);
        public XFont BodyBold { get; } = new("Helvetica", 10, XFontStyleEx.Bold);
        public XFont BodyItalic { get; } = new("Helvetica", 10, XFontStyleEx.Italic);
        public XFont Caption { get; } = new("Helvetica", 8, XFontStyleEx.Regular);
        public XFont Code { get; } = new("Courier New", 9, XFontStyleEx.Regular);
        public XFont Mono { get; } = new("Courier New", 9, XFontStyleEx.Regular);
    }
}
