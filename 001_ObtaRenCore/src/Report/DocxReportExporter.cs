using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Export;

namespace ObtaRen.Core.Report;

/// <summary>Word (.docx) output via the shared Dortetro exporter, with optional plot images,
/// a page footer, SHA-256 stamp, and a chosen paper size.</summary>
public sealed class DocxReportExporter : IReportExporter
{
    /// <inheritdoc />
    public string FormatName => "Word (DOCX)";

    /// <inheritdoc />
    public string FileExtension => "docx";

    /// <inheritdoc />
    public byte[] Export(OutputDocument document, ExportOptions? options = null,
        IReadOnlyDictionary<OutputBlock, byte[]>? plotImages = null, string? footerText = null,
        string? contentHashLabel = null, ReportPaperSize paperSize = ReportPaperSize.A4)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The Dortetro exporter does not set a page size at all (its root section
        // properties carry only a header/footer reference; the SDK then emits no
        // <w:pgSz> so the renderer falls back to Word's own default, US Letter),
        // so without this every export is 8.5×11 no matter what the "Paper" option
        // says. Headings are still laid out for A4 widths, so Letter shows
        // slightly wider margins — visually safe, no reflow.
        // No footer text → leave the exporter's (empty) header/footer references alone.
        byte[] word = ApplyPageSetup(DocumentDocxExporter.ToBytes(document, options, plotImages), paperSize, footerText);
        // Append last, so the hash is of every byte except the hash stamp itself — the
        // recipient's check is identical to every other renderer's.
        return contentHashLabel is null ? word : AppendContentHash(word, contentHashLabel);
    }

    /// <summary>Append a closing <c>label: &lt;hex SHA-256&gt;</c> line to the end of the
    /// last section (before its sectPr, so a footer doesn't suppress it).</summary>
    private static byte[] AppendContentHash(byte[] docx, string label)
    {
        // Hash is taken over the incoming package bytes, before the paragraph below is added.
        string line = label + ": " + ReportContentHash.OfBytes(docx);
        using var stream = new MemoryStream();
        // Copied into an expandable stream because the package is opened for writing and may grow.
        stream.Write(docx, 0, docx.Length);
        using (var document = WordprocessingDocument.Open(stream, true))
        {
            MainDocumentPart part = document.MainDocumentPart!;
            Body body = part.Document.Body!;
            var paragraph = new Paragraph(
                new Run(
                    new RunProperties(new FontSize { Val = "14" }, new Color { Val = "808080" }),
                    new Text(line)));
            // OpenXML child order: sectPr last.
            SectionProperties? sectionProperties = body.Elements<SectionProperties>().LastOrDefault();
            // A body without section properties just gets the paragraph appended at the end.
            if (sectionProperties is null)
                body.Append(paragraph);
            else
                body.InsertBefore(paragraph, sectionProperties);
            // Saving inside the using block ensures the package is flushed before the stream is
            // read.
            part.Document.Save();
        }
        return stream.ToArray();
    }

    private static byte[] ApplyPageSetup(byte[] docx, ReportPaperSize paperSize, string? footerText)
    {
        using var stream = new MemoryStream();
        stream.Write(docx, 0, docx.Length);
        using (var document = WordprocessingDocument.Open(stream, true))
        {
            MainDocumentPart part = document.MainDocumentPart!;
            Body body = part.Document.Body!;
            // Reuses the last section properties, or appends new ones so a page size can always be
            // set.
            SectionProperties sectionProperties =
                body.Elements<SectionProperties>().LastOrDefault() ?? body.AppendChild(new SectionProperties());
            (int width, int height) = ReportPaperSizes.TwipsSize(paperSize);
            // Removes any existing size first so the section never carries two page-size elements.
            sectionProperties.RemoveAllChildren<PageSize>();
            // Prepended because the schema places page size ahead of most section-property
            // children.
            sectionProperties.PrependChild(new PageSize { Width = (uint)width, Height = (uint)height });

            // Without footer text no footer part is created and existing references stay
            // untouched.
            if (footerText is not null)
            {
                FooterPart footerPart = part.AddNewPart<FooterPart>();
                // PAGE and NUMPAGES are field codes, so Word fills in the current page and total
                // at render time.
                footerPart.Footer = new Footer(
                    new Paragraph(
                        new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                        new Run(new Text(footerText + "  ·  ") { Space = SpaceProcessingModeValues.Preserve }),
                        new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                        new Run(new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve }),
                        new Run(new FieldChar { FieldCharType = FieldCharValues.End }),
                        new Run(new Text(" / ") { Space = SpaceProcessingModeValues.Preserve }),
                        new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                        new Run(new FieldCode(" NUMPAGES ") { Space = SpaceProcessingModeValues.Preserve }),
                        new Run(new FieldChar { FieldCharType = FieldCharValues.End })));
                footerPart.Footer.Save();
                string footerId = part.GetIdOfPart(footerPart);
                // The footer reference must come before the page size in section-property order,
                // so it is prepended after it.
                sectionProperties.PrependChild(
                    new FooterReference { Type = HeaderFooterValues.Default, Id = footerId });
            }
            part.Document.Save();
        }
        return stream.ToArray();
    }
}
