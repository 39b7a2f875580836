/*
 * Turns an output document of typed blocks into a Word document built with the Open XML SDK.
 * WriteTo and ToBytes both hand a stream to Build, which creates the package, adds an optional
 * title and walks the top-level blocks through WriteBlock. WriteBlock dispatches on the block type
 * and recurses into groups and mini-plot rows, passing a nesting depth that sets group heading
 * levels. One DocxContext per build carries the body, the main part, the number culture, optional
 * PNG bytes keyed by block, and a running drawing id. Plots with usable PNG bytes become inline
 * images sized from the PNG header; other plots become an italic placeholder line.
 */
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Export;
using Dortetro.Output.Values;
using Wp = DocumentFormat.OpenXml.Wordprocessing;

namespace ObtaRen.Core.Report;

public static class DocumentDocxExporter
{
    /// <summary>
    /// Creates or overwrites the file at path and disposes it only after Build has finished writing
    /// the package into it.
    /// </summary>
    public static void WriteTo(string path, OutputDocument document, ExportOptions? options = null, IReadOnlyDictionary<OutputBlock, byte[]>? plotImages = null)
    {
        using FileStream fs = File.Create(path);
        Build(fs, document, options, plotImages);
    }

    public static byte[] ToBytes(OutputDocument document, ExportOptions? options = null, IReadOnlyDictionary<OutputBlock, byte[]>? plotImages = null)
    {
        using MemoryStream ms = new();
        // Build disposes the WordprocessingDocument before it returns, which writes the package
        // into ms, so ToArray must come after this call to get a complete file.
        Build(ms, document, options, plotImages);
        return ms.ToArray();
    }

    /// <summary>
    /// Per-build state shared by the writers; a new instance is made for each Build call, so
    /// drawing ids restart for each document.
    /// </summary>
    private sealed class DocxContext
    {
        public DocumentFormat.OpenXml.Wordprocessing.Body Body { get; init; } = null!;
        public MainDocumentPart Main { get; init; } = null!;
        public IReadOnlyDictionary<OutputBlock, byte[]>? PlotImages { get; init; }
        public CultureInfo Culture { get; init; } = CultureInfo.InvariantCulture;
        /// <summary>
        /// A mutable field rather than an init property because TryAppendImage pre-increments it
        /// for every embedded image; the first image gets id 1, the next gets 2, and so on.
        /// </summary>
        public uint NextDrawingId;
    }

    private static void Build(Stream output, OutputDocument document, ExportOptions? options, IReadOnlyDictionary<OutputBlock, byte[]>? plotImages)
    {
        // With no options, the culture falls back to ExportOptions.Default.FormatCulture; every
        // key-value and table value is formatted with this culture.
        CultureInfo culture = (options ?? ExportOptions.Default).FormatCulture;
        using WordprocessingDocument docx = WordprocessingDocument.Create(output, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        MainDocumentPart main = docx.AddMainDocumentPart();
        main.Document = new Wp.Document();
        Wp.Body body = main.Document.AppendChild(new Wp.Body());
        // A null document still yields a valid package holding an empty body, because the part and
        // body are created before this check.
        if (document is null) return;
        DocxContext ctx = new() { Body = body, Main = main, Culture = culture, PlotImages = plotImages };
        if (!string.IsNullOrEmpty(document.Title))
            body.AppendChild(TitleParagraph(document.Title));
        foreach (OutputBlock block in document.Blocks)
            WriteBlock(ctx, block, 0);
    }

    private static void WriteBlock(DocxContext ctx, OutputBlock block, int depth)
    {
        // A hidden block is still written when PNG bytes were supplied for it, but a collapsed
        // block is skipped even then, because the collapse check comes second.
        bool hasPlotImage = ctx.PlotImages is not null && ctx.PlotImages.ContainsKey(block);
        if (!block.IsVisible && !hasPlotImage) return;
        if (block.IsCollapsed) return;
        // Block types with no case here are skipped without output; only GroupBlock and
        // MiniPlotsRowBlock recurse back into WriteBlock.
        switch (block)
        {
            case SectionHeaderBlock sh: WriteSectionHeader(ctx.Body, sh, depth); break;
            case TextBlock tb: WriteTextBlock(ctx.Body, tb); break;
            case KeyValueBlock kvb: WriteKeyValueBlock(ctx.Body, kvb, ctx.Culture); break;
            case TableBlock tbl: WriteTableBlock(ctx.Body, tbl, ctx.Culture); break;
            case AnnotationBlock ann: WriteAnnotationBlock(ctx.Body, ann); break;
            case GroupBlock grp: WriteGroupBlock(ctx, grp, depth); break;
            case PlotBlock p: WritePlotBlock(ctx, p); break;
            case MiniPlotBlock mp: WriteMiniPlotBlock(ctx, mp); break;
            case MiniPlotsRowBlock row: WriteMiniPlotsRow(ctx, row); break;
            case CodeBlock cb: WriteCodeBlock(ctx.Body, cb); break;
        }
    }

    /// <summary>
    /// Font sizes in Open XML are in half-points, so "40" renders the title at 20 pt.
    /// </summary>
    private static Wp.Paragraph TitleParagraph(string text) =>
        new(
            new Wp.ParagraphProperties(new Wp.ParagraphStyleId { Val = "Title" }),
            new Wp.Run(new Wp.RunProperties(new Wp.Bold(), new Wp.FontSize { Val = "40" }), new Wp.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));

    private static void WriteSectionHeader(Wp.Body body, SectionHeaderBlock sh, int baseDepth)
    {
        string text = sh.Text ?? string.Empty;
        if (string.IsNullOrEmpty(text)) return;
        // Zero or negative levels become 1 and levels above 6 are capped; for example level 9
        // gives Heading6 and level 0 gives Heading1.
        int level = Math.Clamp(sh.Level <= 0 ? 1 : sh.Level, 1, 6);
        body.AppendChild(HeadingParagraph(text, level));
    }

    private static void WriteTextBlock(Wp.Body body, TextBlock block)
    {
        // All returns true for an empty Content list, so a block with no runs, or only empty runs,
        // adds no paragraph at all.
        if (block.Content.All(r => string.IsNullOrEmpty(r.Text))) return;
        Wp.ParagraphProperties pPr = new();
        // Italic-style blocks get the same left border and shading fill that annotations and group
        // interpretations use; border sizes are in eighths of a point, so 18 is 2.25 pt.
        if (block.Style == TextBlockStyle.Italic)
        {
            pPr.AppendChild(new Wp.ParagraphBorders(new Wp.LeftBorder { Val = Wp.BorderValues.Single, Size = 18, Color = "E6C558", Space = 4 }));
            pPr.AppendChild(new Wp.Shading { Val = Wp.ShadingPatternValues.Clear, Color = "auto", Fill = "FFF7E0" });
        }
        Wp.Paragraph para = new(pPr);
        foreach (InlineRun run in block.Content)
        {
            // Empty runs are dropped so that they add no bare Run elements; whitespace-only runs
            // are kept, and Preserve stops their spaces from collapsing.
            if (string.IsNullOrEmpty(run.Text)) continue;
            Wp.RunProperties? rPr = BuildRunProperties(block.Style, run.Kind);
            para.AppendChild(new Wp.Run(rPr, new Wp.Text(run.Text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
        }
        body.AppendChild(para);
    }

    private static Wp.RunProperties? BuildRunProperties(TextBlockStyle style, InlineRunKind kind)
    {
        Wp.RunProperties rPr = new();
        // Interpretation text (the Italic style) is always bold. Note and warning styles, as well
        // as italic runs, are italic. The result is never null, and can be an empty property set.
        if (style == TextBlockStyle.Italic || kind == InlineRunKind.Bold)
            rPr.Append(new Wp.Bold());
        if (style == TextBlockStyle.Note || style == TextBlockStyle.Warning || kind == InlineRunKind.Italic)
            rPr.Append(new Wp.Italic());
        return rPr;
    }

    private static void WriteKeyValueBlock(Wp.Body body, KeyValueBlock block, CultureInfo culture)
    {
        // Each pair becomes its own paragraph made of a bold "Key: " run followed by the formatted
        // value; a null key still prints ": ".
        foreach (KeyValuePairEntry pair in block.Pairs)
        {
            List<DocumentFormat.OpenXml.OpenXmlElement> runs = new();
            runs.Add(new Wp.Run(new Wp.RunProperties(new Wp.Bold()), new Wp.Text((pair.Key ?? string.Empty) + ": ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
            runs.Add(new Wp.Run(new Wp.Text(FormatValue(pair.Value, culture)) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
            // Strong emphasis replaces the plain value run at index 1 with a bold run that holds
            // the same formatted text.
            if (pair.Emphasis == KeyValueEmphasis.Strong)
            {
                runs[1] = new Wp.Run(new Wp.RunProperties(new Wp.Bold()), new Wp.Text(FormatValue(pair.Value, culture)) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
            }
            Wp.Paragraph para = new();
            foreach (DocumentFormat.OpenXml.OpenXmlElement el in runs) para.AppendChild(el);
            body.AppendChild(para);
        }
    }

    private static void WriteTableBlock(Wp.Body body, TableBlock block, CultureInfo culture)
    {
        // The transposed block replaces the parameter, so the header and row logic below only ever
        // sees the non-transposed shape.
        if (block.Transposed) block = TableBlockTranspose.Build(block, v => FormatValue(v, culture));
        // Explicit headers win; otherwise each column's Tag is used, with null tags shown as empty
        // cells. With no headers and no columns, no header row is written.
        List<string> headers = block.Headers.Count > 0 ? block.Headers : block.Columns.Select(c => c.Tag ?? string.Empty).ToList();
        // The row count is the longest column; for columns of 3 and 5 values there are 5 rows, and
        // the first column fills rows 3 and 4 with OutputValue.Missing.
        int rows = block.Columns.Count > 0 ? block.Columns.Max(c => c.Values.Count) : 0;
        Wp.Table table = new();
        table.AppendChild(new Wp.TableProperties(
            new Wp.TableBorders(
                new Wp.TopBorder { Val = Wp.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new Wp.BottomBorder { Val = Wp.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new Wp.LeftBorder { Val = Wp.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new Wp.RightBorder { Val = Wp.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new Wp.InsideHorizontalBorder { Val = Wp.BorderValues.Single, Size = 2, Color = "D0D4DA" },
                new Wp.InsideVerticalBorder { Val = Wp.BorderValues.Single, Size = 2, Color = "D0D4DA" }),
            new Wp.TableLayout { Type = Wp.TableLayoutValues.Autofit }));
        if (headers.Count > 0)
        {
            Wp.TableRow hr = new();
            foreach (string h in headers) hr.AppendChild(TableCellWithText(h ?? string.Empty, true, "F4F6F8"));
            table.AppendChild(hr);
        }
        for (int r = 0; r < rows; r++)
        {
            Wp.TableRow row = new();
            for (int c = 0; c < block.Columns.Count; c++)
            {
                OutputColumn col = block.Columns[c];
                OutputValue v = r < col.Values.Count ? col.Values[r] : OutputValue.Missing;
                row.AppendChild(TableCellWithText(FormatValue(v, culture), false));
            }
            table.AppendChild(row);
        }
        body.AppendChild(table);
        // The empty paragraph after the table keeps the next block, including a following table,
        // from sitting directly against this one.
        body.AppendChild(new Wp.Paragraph());
    }

    /// <summary>
    /// Every cell gets exactly one paragraph holding one run; shading is added only for header
    /// cells, which pass a fill.
    /// </summary>
    private static Wp.TableCell TableCellWithText(string text, bool bold, string? shadingFill = null)
    {
        Wp.RunProperties rPr = new();
        if (bold) rPr.Append(new Wp.Bold());
        Wp.ParagraphProperties pPr = new();
        Wp.TableCellProperties tcPr = new();
        if (shadingFill is not null)
            tcPr.AppendChild(new Wp.Shading { Val = Wp.ShadingPatternValues.Clear, Color = "auto", Fill = shadingFill });
        return new Wp.TableCell(
            tcPr,
            new Wp.Paragraph(
                pPr,
                new Wp.Run(rPr, new Wp.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
    }

    private static void WriteAnnotationBlock(Wp.Body body, AnnotationBlock a)
    {
        string text = a.Note ?? string.Empty;
        // Null or empty notes add nothing; a non-empty note is one italic paragraph with a wider
        // left border (24) than italic text blocks use (18).
        if (string.IsNullOrEmpty(text)) return;
        Wp.ParagraphProperties pPr = new(
            new Wp.ParagraphBorders(new Wp.LeftBorder { Val = Wp.BorderValues.Single, Size = 24, Color = "E6C558", Space = 6 }),
            new Wp.Shading { Val = Wp.ShadingPatternValues.Clear, Color = "auto", Fill = "FFF7E0" });
        body.AppendChild(new Wp.Paragraph(pPr, new Wp.Run(new Wp.RunProperties(new Wp.Italic()), new Wp.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
    }

    private static void WriteGroupBlock(DocxContext ctx, GroupBlock g, int depth)
    {
        Wp.Body body = ctx.Body;
        // Without chrome the group is transparent: its children are written at the same depth, and
        // no title, help text or interpretation is added.
        if (!g.ShowChrome)
        {
            foreach (OutputBlock child in g.Children)
                WriteBlock(ctx, child, depth);
            return;
        }
        if (!string.IsNullOrEmpty(g.Title))
        {
            // Group titles start at Heading2 and go one level deeper per nesting; depth 0 gives 2,
            // depth 3 gives 5, and depth 5 or more stays at 6.
            int hLevel = Math.Clamp(depth + 2, 2, 6);
            body.AppendChild(HeadingParagraph(g.Title, hLevel));
        }
        if (g.ShowHelp && !string.IsNullOrEmpty(g.HelpText))
        {
            body.AppendChild(new Wp.Paragraph(
                new Wp.Run(
                    new Wp.RunProperties(new Wp.Italic(), new Wp.Color { Val = "5A6676" }),
                    new Wp.Text(g.HelpText) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
        }
        // Children are written one level deeper, and they come before the interpretation
        // paragraph, which therefore appears after the group's content.
        foreach (OutputBlock child in g.Children)
            WriteBlock(ctx, child, depth + 1);
        if (g.ShowInterpretation && !string.IsNullOrEmpty(g.InterpretationText))
        {
            Wp.ParagraphProperties interpPPr = new(
                new Wp.ParagraphBorders(new Wp.LeftBorder { Val = Wp.BorderValues.Single, Size = 24, Color = "E6C558", Space = 6 }),
                new Wp.Shading { Val = Wp.ShadingPatternValues.Clear, Color = "auto", Fill = "FFF7E0" });
            body.AppendChild(new Wp.Paragraph(
                interpPPr,
                new Wp.Run(new Wp.RunProperties(new Wp.Bold()), new Wp.Text("Interpretation: ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                new Wp.Run(new Wp.Text(g.InterpretationText) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
        }
    }

    private static void WritePlotBlock(DocxContext ctx, PlotBlock p)
    {
        // The plot type hint serves both as alt text for an embedded image and as the placeholder
        // label, falling back to "Plot".
        string hint = p.PlotRef?.PlotTypeHint ?? "Plot";
        if (TryEmbed(ctx, p, hint))
            return;
        // Reached when no PNG bytes were given for this block or when they could not be embedded.
        AppendPlotPlaceholder(ctx.Body, hint);
    }

    private static void WriteMiniPlotBlock(DocxContext ctx, MiniPlotBlock mp)
    {
        // A null, empty or whitespace-only caption falls back to "Plot"; the caption becomes the
        // image Description when the plot is embedded.
        string alt = string.IsNullOrWhiteSpace(mp.Caption) ? "Plot" : mp.Caption!;
        if (TryEmbed(ctx, mp, alt))
            return;
        AppendPlotPlaceholder(ctx.Body, alt);
    }

    private static void WriteMiniPlotsRow(DocxContext ctx, MiniPlotsRowBlock row)
    {
        // Row titles always use Heading3, whatever the row's nesting depth.
        if (!string.IsNullOrEmpty(row.Title))
            ctx.Body.AppendChild(HeadingParagraph(row.Title, 3));
        // Each mini plot goes back through WriteBlock, so visibility and collapse rules still
        // apply, and each one lands in its own paragraph, so the images are stacked vertically.
        foreach (MiniPlotBlock mp in row.Plots)
            WriteBlock(ctx, mp, 0);
    }

    private static bool TryEmbed(DocxContext ctx, OutputBlock block, string altText)
    {
        // The lookup uses the block object itself as the key; a missing, null or zero-length entry
        // leads to the placeholder.
        if (ctx.PlotImages is null || !ctx.PlotImages.TryGetValue(block, out byte[]? png) || png is null || png.Length == 0)
            return false;
        return TryAppendImage(ctx, png, altText);
    }

    private static void AppendPlotPlaceholder(Wp.Body body, string hint)
    {
        body.AppendChild(new Wp.Paragraph(
            new Wp.Run(
                new Wp.RunProperties(new Wp.Italic(), new Wp.Color { Val = "808080" }),
                new Wp.Text("[Plot: " + hint + "]") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
    }

    /// <summary>
    /// Returns false before adding any image part when the size cannot be read, so a rejected image
    /// leaves no part in the package.
    /// </summary>
    private static bool TryAppendImage(DocxContext ctx, byte[] png, string altText)
    {
        (int pw, int ph) = ReadPngSize(png);
        if (pw <= 0 || ph <= 0) return false;
        (long cx, long cy) = FitEmu(pw, ph);
        if (cx <= 0 || cy <= 0) return false;
        ImagePart imgPart = ctx.Main.AddImagePart(ImagePartType.Png);
        string relId;
        using (MemoryStream ms = new(png)) imgPart.FeedData(ms);
        // The relationship id links the Blip in the drawing to the image part just added.
        relId = ctx.Main.GetIdOfPart(imgPart);
        // Pre-increment makes the first DocProperties id 1, and every later image in the same
        // build gets a higher one.
        uint docPropId = ++ctx.NextDrawingId;
        ctx.Body.AppendChild(new Wp.Paragraph(
            new Wp.Run(BuildInlineImage(relId, cx, cy, docPropId, altText))));
        return true;
    }

    /// <summary>
    /// EMU per inch in Office drawing units; pixels are treated as 96 per inch, and images are
    /// capped at a width of 6 inches.
    /// </summary>
    private const long EmuPerInch = 914400L;
    private const double PxPerInch = 96.0;
    private const double MaxWidthInch = 6.0;

    private static (int W, int H) ReadPngSize(byte[] png)
    {
        // Checks the first four bytes of the PNG signature and then reads the big-endian width and
        // height at offsets 16 and 20 of the IHDR chunk. A high byte of 0x80 or more turns the int
        // negative, and the positivity check then rejects it.
        if (png.Length >= 24 && png[0] == 0x89 && png[1] == 0x50 && png[2] == 0x4E && png[3] == 0x47)
        {
            int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            if (w > 0 && h > 0) return (w, h);
        }
        return (0, 0);
    }

    private static (long Cx, long Cy) FitEmu(int pw, int ph)
    {
        double wi = pw / PxPerInch;
        double hi = ph / PxPerInch;
        // Only wide images are scaled, keeping the aspect ratio; 1200x800 px is 12.5x8.33 in,
        // scaled by 0.48 to 6x4 in, giving 5486400 by 3657600 EMU. An image of 480x240 px stays at
        // 5x2.5 in.
        if (wi > MaxWidthInch) { double s = MaxWidthInch / wi; wi = MaxWidthInch; hi *= s; }
        return ((long)(wi * EmuPerInch), (long)(hi * EmuPerInch));
    }

    private static Wp.Drawing BuildInlineImage(string relId, long cx, long cy, uint id, string altText)
    {
        // The Inline's Extent and the shape's Extents carry the same cx and cy, so the displayed
        // size matches the fitted size, and NoChangeAspect locks the ratio when the image is
        // resized in the editor.
        return new Wp.Drawing(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties { Id = id, Name = "Plot " + id.ToString(Inv), Description = altText },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                new DocumentFormat.OpenXml.Drawing.Graphic(
                    new DocumentFormat.OpenXml.Drawing.GraphicData(
                        new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = 0U, Name = "Plot " + id.ToString(Inv) },
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                            new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                new DocumentFormat.OpenXml.Drawing.Blip { Embed = relId, CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print },
                                new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                            new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                new DocumentFormat.OpenXml.Drawing.Transform2D(
                                    new DocumentFormat.OpenXml.Drawing.Offset { X = 0, Y = 0 },
                                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                                new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                                {
                                    Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                                })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                // EditId is the drawing id as eight hex digits, so id 1 becomes "00000001".
                DistanceFromTop = 0U,
                DistanceFromBottom = 0U,
                DistanceFromLeft = 0U,
                DistanceFromRight = 0U,
                EditId = id.ToString("X8", Inv)
            });
    }

    /// <summary>
    /// Used for the id and heading-level strings, so that they never depend on the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Monospace block: one paragraph per source line (SpaceProcessing preserve keeps
    // the leading spaces the alignment depends on).
    private static void WriteCodeBlock(Wp.Body body, CodeBlock c)
    {
        string source = c.Source ?? string.Empty;
        // A null or empty source adds nothing; otherwise splitting on '\n' and trimming '\r'
        // handles both LF and CRLF text, and a trailing newline yields one final empty paragraph.
        if (string.IsNullOrEmpty(source)) return;
        Wp.ParagraphProperties pPr = new(new Wp.Shading { Val = Wp.ShadingPatternValues.Clear, Color = "auto", Fill = "F3F3F3" });
        foreach (string line in source.Split('\n'))
        {
            // The shared properties are cloned for each paragraph because an Open XML element can
            // belong to only one parent.
            body.AppendChild(new Wp.Paragraph(
                (Wp.ParagraphProperties)pPr.CloneNode(true),
                new Wp.Run(
                    new Wp.RunProperties(new Wp.RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" }),
                    new Wp.Text(line.TrimEnd('\r')) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
        }
    }

    private static Wp.Paragraph HeadingParagraph(string text, int level)
    {
        // Sizes are in half-points, so level 1 is 16 pt and levels 5 and 6 are both 10 pt; the
        // style id is Heading1 to Heading6.
        string fontSize = level switch { 1 => "32", 2 => "28", 3 => "24", 4 => "22", _ => "20" };
        return new Wp.Paragraph(
            new Wp.ParagraphProperties(new Wp.ParagraphStyleId { Val = "Heading" + level.ToString(Inv) }),
            new Wp.Run(new Wp.RunProperties(new Wp.Bold(), new Wp.FontSize { Val = fontSize }), new Wp.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
    }

    /// <summary>
    /// Both key-value and table cells go through this single formatter, so they share one
    /// culture-aware text form for each value.
    /// </summary>
    private static string FormatValue(OutputValue v, CultureInfo culture) =>
        OutputValueFormatter.FormatDocument(v, culture);
}
