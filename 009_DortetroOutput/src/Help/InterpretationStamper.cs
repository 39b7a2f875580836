/*
 * Attaches interpretations to numeric table cells throughout a document: StampDocument recurses
 * into group children and hands each table to StampTable. For each cell whose value reads as a
 * double, a rule found through the row's help id takes precedence over the column's, both looked
 * up by column tag and language. The evaluated result is stored under the cell's row/column key.
 */
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Values;

namespace Dortetro.Output.Help;

/// <summary>GUI-V3-2: fills <see cref="TableBlock.CellInterpretations"/> from <see cref="OutputColumn.HelpId"/> / <see cref="TableBlock.RowHelpIds"/> rules.</summary>
public static class InterpretationStamper
{
    public static void StampDocument(OutputDocument document, string? lang = null)
    {
        if (document == null)
            return;
        StampBlocks(document.Blocks, lang);
    }

    public static int StampTable(TableBlock table, string? lang = null)
    {
        if (table == null)
            return 0;
        // Earlier interpretations are cleared first, so rerunning replaces them instead of
        // accumulating, and an empty table ends with none.
        table.CellInterpretations.Clear();
        // The longest column's length is passed to every evaluation as the row count; columns of 3
        // and 5 values both get 5.
        int rows = MaxColumnRowCount(table);
        if (rows == 0)
            return 0;

        int hits = 0;
        for (int c = 0; c < table.Columns.Count; c++)
        {
            OutputColumn? col = table.Columns[c];
            if (col == null)
                continue;
            string field = col.Tag ?? string.Empty;
            // Looked up once per column and reused for each of its cells.
            InterpretationRule? colRule = string.IsNullOrEmpty(col.HelpId)
                ? null
                : InterpretationRegistry.TryGet(col.HelpId, field, lang);
            for (int r = 0; r < col.Values.Count; r++)
            {
                if (!col.Values[r].TryGetDouble(out double value))
                    continue;
                // A row rule wins over the column rule when both exist.
                InterpretationRule? rule = ResolveRowRule(table, r, field, lang) ?? colRule;
                if (rule == null)
                    continue;
                var ctx = new InterpretationContext(value, rows, 0, null);
                Interpretation? interp = InterpretationEvaluator.Evaluate(rule, ctx);
                if (interp == null)
                    continue;
                table.CellInterpretations[TableBlock.CellKey(r, c)] = interp;
                hits++;
            }
        }
        return hits;
    }

    private static InterpretationRule? ResolveRowRule(TableBlock table, int row, string field, string? lang)
    {
        // Rows past the end of RowHelpIds have no row rule and fall back to the column rule.
        if (row < 0 || row >= table.RowHelpIds.Count)
            return null;
        string helpId = table.RowHelpIds[row];
        if (string.IsNullOrEmpty(helpId))
            return null;
        return InterpretationRegistry.TryGet(helpId, field, lang);
    }

    private static void StampBlocks(IEnumerable<OutputBlock> blocks, string? lang)
    {
        foreach (OutputBlock block in blocks)
        {
            switch (block)
            {
                case TableBlock table:
                    StampTable(table, lang);
                    break;
                // Groups are descended whatever their visibility or collapsed state; other block
                // kinds are skipped.
                case GroupBlock group:
                    StampBlocks(group.Children, lang);
                    break;
            }
        }
    }

    private static int MaxColumnRowCount(TableBlock table)
    {
        int max = 0;
        foreach (OutputColumn? col in table.Columns)
        {
            // Null columns or value lists count as empty.
            if (col?.Values != null && col.Values.Count > max)
                max = col.Values.Count;
        }
        return max;
    }
}
