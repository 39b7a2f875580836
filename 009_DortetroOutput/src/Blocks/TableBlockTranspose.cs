using System;
using Dortetro.Output.Help;
using Dortetro.Output.Values;

namespace Dortetro.Output.Blocks;

/// <summary>
/// Builds a transposed copy of a <see cref="TableBlock"/>: the source's HEADER
/// texts (column names) become the first DATA COLUMN (each cell a string value),
/// and each source row becomes a data column. Mathematically this is the
/// classical matrix transpose: rows↔columns.
/// </summary>
public static class TableBlockTranspose
{
    /// <summary>
    /// Produce a NEW <see cref="TableBlock"/> that is the transpose of
    /// <paramref name="src"/>. The source block is not modified; the caller
    /// decides whether to keep the returned block or discard it.
    /// </summary>
    /// <param name="src">Source block. Must not be null.</param>
    /// <param name="formatHeaderValue">
    /// Caller-supplied formatter for each cell of the source's first column;
    /// the results become the column headers of the transposed block.
    /// Receives the source value <c>Columns[0].Values[j]</c> (or
    /// <c>OutputValue.Missing</c> past its end).
    /// </param>
    public static TableBlock Build(TableBlock src, Func<OutputValue, string> formatHeaderValue)
    {
        if (src is null) throw new ArgumentNullException(nameof(src));
        if (formatHeaderValue is null) throw new ArgumentNullException(nameof(formatHeaderValue));

        // nRows is the longest column's length, so ragged columns are padded. Source columns of 3
        // and 5 values give 5 data columns, and the short one reads Missing for rows 3 and 4.
        int nCols = src.Columns.Count;
        int nRows = 0;
        foreach (var srcCol in src.Columns)
        {
            if (srcCol.Values.Count > nRows) nRows = srcCol.Values.Count;
        }

        // Only these identity and display fields are carried over. Every collection on the new
        // block starts empty.
        var transposed = new TableBlock
        {
            BlockId = src.BlockId,
            OutlineTitle = src.OutlineTitle,
            HelpId = src.HelpId,
            RotatedHeaders = src.RotatedHeaders,
            IsCollapsed = src.IsCollapsed,
            IsVisible = src.IsVisible,
            Transposed = false,
        };

        // ── New header row ────────────────────────────────────
        // Position 0 is blank (over the label column); positions 1+ display
        // the formatted values of the source's first column.
        transposed.Headers.Add(string.Empty);
        // With no source columns nRows stays 0, so Columns[0] is never touched.
        for (int j = 0; j < nRows; j++)
        {
            var cell = j < src.Columns[0].Values.Count
                ? src.Columns[0].Values[j]
                : OutputValue.Missing;
            // A null from the formatter becomes an empty header, keeping Headers the same length
            // as Columns.
            transposed.Headers.Add(formatHeaderValue(cell) ?? string.Empty);
        }

        // ── Label column: one string cell per source column, taken from the
        //     source header (or the column name when no header exists). ──
        var labelCol = new OutputColumn { Name = string.Empty, Tag = "label" };
        for (int j = 0; j < nCols; j++)
        {
            string label = j < src.Headers.Count ? src.Headers[j] : src.Columns[j].Name;
            labelCol.Values.Add(OutputValue.FromString(label));
            // Each source column becomes a transposed row, so its help id moves to RowHelpIds.
            // That list ends with one entry per source column.
            transposed.RowHelpIds.Add(src.Columns[j].HelpId);
        }
        // The label column gets no help glyph.
        labelCol.HelpId = null;
        transposed.Columns.Add(labelCol);

        for (int j = 0; j < nRows; j++)
        {
            // Transposed data columns are tagged "r0", "r1", … by source row index.
            var rowKey = $"r{j}";
            var newCol = new OutputColumn { Name = rowKey, Tag = rowKey };
            for (int i = 0; i < nCols; i++)
            {
                var srcCol = src.Columns[i];
                var value = j < srcCol.Values.Count ? srcCol.Values[j] : OutputValue.Missing;
                newCol.Values.Add(value);
                string srcKey = TableBlock.CellKey(j, i);
                // Source cell (row j, col i) lands at (row i, col j + 1). The +1 skips the label
                // column: source "2,0" becomes "0,3".
                string newKey = TableBlock.CellKey(i, j + 1);
                // Only keys present in the source are copied; absent cells stay absent in the
                // result.
                if (src.CellStyles.TryGetValue(srcKey, out var style)) transposed.CellStyles[newKey] = style;
                if (src.CellPlots.TryGetValue(srcKey, out var plot))   transposed.CellPlots[newKey]  = plot;
                if (src.CellInterpretations.TryGetValue(srcKey, out var help)) transposed.CellInterpretations[newKey] = help;
                if (src.CellActions.TryGetValue(srcKey, out var action)) transposed.CellActions[newKey] = action;
            }
            transposed.Columns.Add(newCol);
        }

        return transposed;
    }
}
