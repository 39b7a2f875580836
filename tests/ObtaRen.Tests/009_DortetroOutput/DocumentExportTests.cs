using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using Dortetro.Output.Export;
using Dortetro.Output.Journal;
using Xunit;

namespace ObtaRen.Tests.Output;

public class DocumentExportTests
{
    private static OutputDocument BuildDocument()
    {
        var builder = new OutputDocumentBuilder("Fit report");
        builder.Group("Model", level: 1, configure: g =>
        {
            g.Param("Runs", 12);
            g.TableHeader("Term", "Estimate", "p");
            g.TableRow(null, "A", 1.25, Dortetro.Output.Values.OutputValue.FromPValue(0.0004));
            g.TableRow(null, "B", -0.5, Dortetro.Output.Values.OutputValue.FromPValue(0.2));
            g.Annotation("checked by hand");
        });
        return builder.Build();
    }

    [Fact]
    public void Builder_puts_params_table_and_note_into_the_group()
    {
        OutputDocument doc = BuildDocument();

        var group = Assert.IsType<GroupBlock>(Assert.Single(doc.Blocks));
        Assert.Equal("Model", group.Title);
        var kv = Assert.IsType<KeyValueBlock>(group.Children[0]);
        Assert.Equal("Runs", kv.Pairs[0].Key);
        var table = Assert.IsType<TableBlock>(group.Children[1]);
        Assert.Equal(3, table.Columns.Count);
        Assert.Equal(2, table.Columns[0].Values.Count);
        table.CellActions[TableBlock.CellKey(1, 2)] = new ActionButton { Caption = "Drop B" };
        Assert.Equal("Drop B", TableBlockTranspose.Build(table, _ => string.Empty).CellActions[TableBlock.CellKey(2, 2)]!.Caption);
        var note = Assert.IsType<AnnotationBlock>(group.Children[2]);
        Assert.Equal(table.BlockId, note.Target.BlockId);
        Assert.Equal(doc.Id, note.Target.DocumentId);
    }

    [Fact]
    public void Pdf_export_gives_a_pdf_with_a_page()
    {
        byte[] pdf = DocumentPdfExporter.ToBytes(BuildDocument());

        string text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-", text);
        Assert.Matches(@"/Type\s*/Page\b", text);
        Assert.Contains("/FontFile2", text);
        Assert.Contains("Liberation#20Sans", text);
    }

    [Fact]
    public void Pdf_export_embeds_a_rendered_plot_and_falls_back_to_a_caption()
    {
        var builder = new OutputDocumentBuilder("Plots");
        builder.MiniPlot(MiniPlotKind.Histogram, MiniPlotData.Empty, caption: "drawn");
        builder.MiniPlot(MiniPlotKind.Histogram, MiniPlotData.Empty, caption: "undecodable");
        OutputDocument doc = builder.Build();
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==");
        var images = new Dictionary<OutputBlock, byte[]> { [doc.Blocks[0]] = png, [doc.Blocks[1]] = [1, 2, 3] };

        string text = Encoding.Latin1.GetString(DocumentPdfExporter.ToBytes(doc, plotImages: images));

        Assert.Single(Regex.Matches(text, @"/Subtype\s*/Image"));
    }

    [Fact]
    public void Html_export_renders_the_table_in_the_export_culture()
    {
        var group = (GroupBlock)BuildDocument().Blocks[0];

        string html = OutputBlockHtmlRenderer.Render(group, options: new ExportOptions(CultureInfo.GetCultureInfo("de-DE")));

        Assert.Contains("<table", html);
        Assert.Contains("<td>A</td><td>1,25</td><td>0,0004</td>", html);
        Assert.Contains("checked by hand", html);
    }

    [Fact]
    public void Journal_exports_its_entries_to_html_and_pdf()
    {
        OutputDocument doc = BuildDocument();
        var journals = JournalService.CreateDefaultJournals();
        var service = new JournalService(journals);
        JournalDocument journal = journals[0];
        service.AddEntry(journal.Id, new JournalEntry { SourceBlockId = "x", SourceDocumentTitle = doc.Title, UserNote = "keep" });
        OutputBlock? Resolve(JournalEntry e) => doc.Blocks[0];

        string html = JournalHtmlExporter.Export(journal, Resolve);
        byte[] pdf = JournalPdfExporter.ExportToBytes(journal, Resolve);

        Assert.Contains("keep", html);
        Assert.Contains("Term", html);
        Assert.StartsWith("%PDF-", Encoding.Latin1.GetString(pdf));
    }

    [Fact]
    public void Journal_pdf_continues_long_text_on_the_next_page()
    {
        OutputBlock text = new OutputDocumentBuilder().Text(string.Join(" ", Enumerable.Repeat("interpretation", 1500))).Build().Blocks[0];
        var journals = JournalService.CreateDefaultJournals();
        new JournalService(journals).AddEntry(journals[0].Id, new JournalEntry { SourceBlockId = text.BlockId });

        string pdf = Encoding.Latin1.GetString(JournalPdfExporter.ExportToBytes(journals[0], _ => text));

        Assert.True(Regex.Matches(pdf, @"/Type\s*/Page\b").Count >= 2);
    }
}
