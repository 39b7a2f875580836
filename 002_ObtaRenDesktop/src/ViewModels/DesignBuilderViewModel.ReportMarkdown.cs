using System.Globalization;
using System.Text;
using Dortetro.Output.Blocks;
using Dortetro.Output.Export;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The report as Markdown: the document of <see cref="BuildFullReport"/>, its plots left out but for their titles.</summary>
public sealed partial class DesignBuilderViewModel
{
    public string BuildReportMarkdown()
    {
        var document = BuildFullReport().Document;
        var ci = ExportOptions.WithCurrentCulture().FormatCulture;
        var md = new StringBuilder();
        // The document title gets the only level-one heading, and blocks start at level two.
        md.Append("# ").AppendLine(document.Title).AppendLine();
        foreach (var block in document.Blocks)
            WriteMarkdown(md, block, 0, ci);
        return md.ToString();
    }

    /// <summary>One block and its children; a group's title is a heading one level below its parent's.</summary>
    private static void WriteMarkdown(StringBuilder md, OutputBlock block, int depth, CultureInfo ci)
    {
        // A hidden or collapsed block is skipped together with all its children.
        if (!block.IsVisible || block.IsCollapsed) return;
        // Depth 0 gives "## " and depth 3 gives "##### ". Depth 4 or deeper stays at "###### ",
        // Markdown's deepest level.
        string heading = new string('#', Math.Clamp(depth + 2, 2, 6)) + " ";
        switch (block)
        {
            // As in the PDF and DOCX, a group without chrome shows no title and adds no level.
            case GroupBlock g when !g.ShowChrome:
                foreach (var child in g.Children) WriteMarkdown(md, child, depth, ci);
                break;
            case GroupBlock g:
                if (!string.IsNullOrEmpty(g.Title)) md.Append(heading).AppendLine(g.Title).AppendLine();
                if (g.ShowHelp && !string.IsNullOrEmpty(g.HelpText)) md.Append('*').Append(g.HelpText).AppendLine("*").AppendLine();
                foreach (var child in g.Children) WriteMarkdown(md, child, depth + 1, ci);
                if (g.ShowInterpretation && !string.IsNullOrWhiteSpace(g.InterpretationText)) md.AppendLine("> " + g.InterpretationText).AppendLine();
                break;
            // A section header without text matches no case and writes nothing.
            case SectionHeaderBlock h when !string.IsNullOrEmpty(h.Text):
                md.Append(heading).AppendLine(h.Text).AppendLine();
                break;
            case TextBlock t:
                md.AppendLine(string.Concat(t.Content.Select(r => r.Text))).AppendLine();
                break;
            case KeyValueBlock kv:
                foreach (var pair in kv.Pairs) md.Append("- ").Append(pair.Key).Append(": ").AppendLine(OutputValueFormatter.FormatDocument(pair.Value, ci));
                md.AppendLine();
                break;
            case TableBlock table:
                WriteMarkdownTable(md, table, ci);
                break;
            case CodeBlock code:
                md.AppendLine("```").AppendLine(code.Source).AppendLine("```").AppendLine();
                break;
            case AnnotationBlock note when !string.IsNullOrEmpty(note.Note):
                md.AppendLine("> " + note.Note).AppendLine();
                break;
            case MiniPlotBlock plot:
                md.Append('*').Append(string.IsNullOrWhiteSpace(plot.Caption) ? "Plot" : plot.Caption).AppendLine("*").AppendLine();
                break;
            case PlotBlock plot:
                md.Append('*').Append(plot.PlotRef?.PlotTypeHint ?? "Plot").AppendLine("*").AppendLine();
                break;
            case MiniPlotsRowBlock row:
                if (!string.IsNullOrEmpty(row.Title)) md.Append(heading).AppendLine(row.Title).AppendLine();
                foreach (var plot in row.Plots) WriteMarkdown(md, plot, depth, ci);
                break;
        }
    }

    private static void WriteMarkdownTable(StringBuilder md, TableBlock table, CultureInfo ci)
    {
        // A transposed table is turned before writing, and its cells are formatted with the same
        // culture.
        if (table.Transposed) table = TableBlockTranspose.Build(table, v => OutputValueFormatter.FormatDocument(v, ci));
        // With no columns nothing is written, which also keeps Max below from running on an empty
        // list.
        if (table.Columns.Count == 0) return;
        // Without headers, the column tags stand in. A missing header or tag leaves the cell
        // blank.
        var headers = table.Headers.Count > 0 ? table.Headers : table.Columns.Select(c => c.Tag ?? string.Empty).ToList();
        // Pipes are escaped and newlines flattened, since either would break the table row.
        static string Cell(string? text) => (text ?? string.Empty).Replace("|", "\\|").Replace('\n', ' ');
        md.Append("| ").AppendJoin(" | ", table.Columns.Select((_, j) => Cell(j < headers.Count ? headers[j] : ""))).AppendLine(" |");
        md.Append('|').AppendJoin("", table.Columns.Select(_ => "---|")).AppendLine();
        // The row count is that of the longest column, and shorter columns get empty cells.
        int rows = table.Columns.Max(c => c.Values.Count);
        for (int i = 0; i < rows; i++)
            md.Append("| ").AppendJoin(" | ", table.Columns.Select(c => Cell(i < c.Values.Count ? OutputValueFormatter.FormatDocument(c.Values[i], ci) : ""))).AppendLine(" |");
        md.AppendLine();
    }
}
