using Dortetro.Output.Builders;
using Dortetro.Output.Export;
using Xunit;

namespace ObtaRen.Tests.Output;

public class PdfTableWidthTests
{
    [Fact]
    public void Table_wider_than_the_page_wraps_its_widest_column_within_the_margins()
    {
        // A long unbroken string cannot wrap at spaces, so the column must break it mid-string to
        // fit.
        const string sha = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";
        var builder = new OutputDocumentBuilder("IQ");
        builder.TableHeader("Datei", "Größe [Bytes]", "SHA-256");
        builder.TableRow(null, "lib/native/libSkiaSharp.so", 9_876_543, sha);

        byte[] pdf = DocumentPdfExporter.ToBytes(builder.Build());

        using var read = UglyToad.PdfPig.PdfDocument.Open(pdf);
        var page = read.GetPage(1);
        // 595.3 pt is the A4 width; no glyph may pass a 36 pt right margin, with half a point of
        // slack.
        Assert.Equal(595.3, page.Width, 0.5);
        Assert.All(page.Letters, l => Assert.True(l.GlyphRectangle.Right <= page.Width - 36 + 0.5, l.Value));
        // Spaces are stripped because the wrapped value comes back split across lines.
        Assert.Contains(sha, string.Concat(page.Letters.Select(l => l.Value)).Replace(" ", ""));
    }
}
