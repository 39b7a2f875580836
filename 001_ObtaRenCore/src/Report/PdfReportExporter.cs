using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Export;

namespace ObtaRen.Core.Report;

/// <summary>PDF output via the shared Dortetro exporter, with optional plot images,
/// a per-page footer, SHA-256 stamp, and a chosen paper size.</summary>
public sealed class PdfReportExporter : IReportExporter
{
    /// <inheritdoc />
    public string FormatName => "PDF";

    /// <inheritdoc />
    public string FileExtension => "pdf";

    /// <inheritdoc />
    public byte[] Export(OutputDocument document, ExportOptions? options = null,
        IReadOnlyDictionary<OutputBlock, byte[]>? plotImages = null, string? footerText = null,
        string? contentHashLabel = null, ReportPaperSize paperSize = ReportPaperSize.A4)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The Dortetro exporter renders to A4; reflow onto the chosen page first.
        byte[] pdf = DocumentPdfExporter.ToBytes(document, options, plotImages);
        // Only Letter is reflowed; any other size keeps the exporter's A4 pages as rendered.
        if (paperSize == ReportPaperSize.Letter)
            pdf = ReimprintOnPaper(pdf, 612, 792);
        if (footerText is not null)
            pdf = StampFooter(pdf, footerText);
        // Hash the final bytes (footer stamped, content hash not yet) so a recipient can
        // verify that everything but the hash stamp is byte-identical.
        return contentHashLabel is null ? pdf : StampContentHash(pdf, contentHashLabel);
    }

    /// <summary>Reflow every page onto a fresh <paramref name="widthPt"/> × <paramref name="heightPt"/>
    /// portrait page, fit-to-width (centred horizontally, top-anchored).</summary>
    private static byte[] ReimprintOnPaper(byte[] pdf, double widthPt, double heightPt)
    {
        using var source = new MemoryStream(pdf);
        XPdfForm form = XPdfForm.FromStream(source);
        using var output = new PdfDocument();
        // Imported form pages are 1-based, so the loop runs 1..PageCount inclusive.
        for (int i = 1; i <= form.PageCount; i++)
        {
            form.PageNumber = i;
            PdfPage target = output.AddPage();
            target.Width = XUnit.FromPoint(widthPt);
            target.Height = XUnit.FromPoint(heightPt);

            // Uniform scale so the page fits both ways; A4 (595×842) onto Letter is limited by
            // width, 612/595 ≈ 1.03 overflows height, so min picks 792/842 ≈ 0.94.
            double scale = Math.Min(widthPt / form.PointWidth, heightPt / form.PointHeight);
            double drawWidth = form.PointWidth * scale;
            double drawHeight = form.PointHeight * scale;
            using XGraphics graphics = XGraphics.FromPdfPage(target);
            // Centred horizontally and drawn from the top, so any spare height falls at the bottom
            // of the page.
            graphics.DrawImage(form, (widthPt - drawWidth) / 2, 0, drawWidth, drawHeight);
        }
        using var stream = new MemoryStream();
        // closeStream false keeps the memory stream open for ToArray after saving.
        output.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    private static byte[] StampFooter(byte[] pdf, string footerText)
    {
        using var source = new MemoryStream(pdf);
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        var font = new XFont("Helvetica", 8);
        int pageCount = document.PageCount;
        for (int i = 0; i < pageCount; i++)
        {
            PdfPage page = document.Pages[i];
            using XGraphics graphics = XGraphics.FromPdfPage(page);
            // Footer baseline sits 18 pt above the page bottom, with a 36 pt side margin on both
            // ends.
            double y = page.Height.Point - 18;
            graphics.DrawString(footerText, font, XBrushes.Gray,
                new XPoint(36, y));
            // The total is read once before the loop, so each label shows its position out of the
            // full count.
            string pageLabel = $"{i + 1} / {pageCount}";
            // Page label is right-aligned by measuring its width in the same font.
            double width = graphics.MeasureString(pageLabel, font).Width;
            graphics.DrawString(pageLabel, font, XBrushes.Gray,
                new XPoint(page.Width.Point - 36 - width, y));
        }
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>Stamp <c>label: &lt;hex SHA-256&gt;</c> in small grey type on the last page's
    /// bottom margin, above the page-footer line.</summary>
    private static byte[] StampContentHash(byte[] pdf, string label)
    {
        // The hash covers the bytes as handed in, before this stamp is drawn, so recomputing it
        // over the stamped file will not match.
        string line = label + ": " + ReportContentHash.OfBytes(pdf);
        using var source = new MemoryStream(pdf);
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        var font = new XFont("Helvetica", 7);
        // An empty document has no last page and this index throws.
        PdfPage page = document.Pages[document.PageCount - 1];
        using (XGraphics graphics = XGraphics.FromPdfPage(page))
            graphics.DrawString(line, font, XBrushes.Gray,
                new XPoint(36, page.Height.Point - 28));
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }
}
