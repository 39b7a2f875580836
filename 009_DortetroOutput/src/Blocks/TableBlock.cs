using System.Collections.Generic;
using System.Linq;
using Dortetro.Output.Help;
using Dortetro.Output.Values;

namespace Dortetro.Output.Blocks;

/// <summary>
/// Engine-supplied table with optional per-row/column/cell metadata.
/// <para>
/// <see cref="Columns"/> holds one <see cref="OutputColumn"/> per column, each carrying its
/// <see cref="OutputColumn.Values"/> (one entry per row) and stable
/// <see cref="OutputColumn.Tag"/>; <see cref="ColumnTags"/> is derived from it. <see cref="Headers"/>
/// holds the column-header texts, parallel to <see cref="Columns"/>, and <see cref="RowTags"/>
/// names the rows positionally.
/// </para>
/// <para>
/// Cell-keyed sparse dictionaries (<see cref="CellPlots"/>, <see cref="CellInterpretations"/>,
/// <see cref="CellActions"/>, <see cref="CellStyles"/>) use "row,col" composite string keys.
/// Per-row help identifiers (<see cref="RowHelpIds"/>) are a PARALLEL-TO-ROW list,
/// not a cell-keyed dictionary.
/// </para>
/// </summary>
public sealed class TableBlock : OutputBlock
{
    /// <summary>
    /// ColumnTags builds a new list from Columns on every read. Editing that list never changes the
    /// columns.
    /// </summary>
    public override BlockKind Kind => BlockKind.Table;

    /// <summary>Tags of <see cref="Columns"/>, in column order.</summary>
    public List<string> ColumnTags => Columns.Select(c => c.Tag).ToList();

    public TableRole SemanticRole { get; set; }

    public string? HelpId { get; set; }

    public bool Transposed { get; set; }

    public bool RotatedHeaders { get; set; }

    public bool BandedHeaders { get; set; }

    /// <summary>
    /// Parallel to Columns but may be shorter. The transpose falls back to the column name past its
    /// end.
    /// </summary>
    public List<string> Headers { get; set; } = [];

    /// <summary>One column per real column: name/tag + per-row values.</summary>
    public List<OutputColumn> Columns { get; set; } = [];

    /// <summary>Row tags, one per row; positional across all columns.</summary>
    public List<string> RowTags { get; set; } = [];

    /// <summary>
    /// Parallel-to-row help identifier, one per row. Empty
    /// list = no row carries a help tag. <c>RowHelpIds[i]</c> is the help topic
    /// whose panel renders when the user clicks the row's i-glyph. Scope is
    /// per-row, not per-cell (cell-level glyphs go through
    /// <see cref="CellInterpretations"/> instead).
    /// </summary>
    public List<string?> RowHelpIds { get; set; } = [];

    /// <summary>
    /// Row first, then column, with no padding: CellKey(2, 0) gives "2,0". Every cell dictionary
    /// must be written and read through this same format.
    /// </summary>
    public static string CellKey(int row, int col) => $"{row},{col}";

    /// <summary>
    /// An engine-supplied spark plot per cell — a miniature sketch drawn
    /// alongside the cell's number. Keyed by the same <c>"row,col"</c>
    /// convention as <see cref="CellStyles"/>. A missing key means "no spark
    /// for this cell"; renderers that don't know about sparks simply ignore it.
    /// </summary>
    public Dictionary<string, MiniPlotBlock?> CellPlots { get; set; } = [];

    /// <summary>
    /// Engine-supplied help tag per cell — sibling of <see cref="CellPlots"/>
    /// but carries an INTERPRETATION intent rather than a spark visual. Keyed by
    /// the same <c>"row,col"</c> convention as <see cref="CellStyles"/>. A missing
    /// key means "no interpretation for this cell". A cell may carry both a spark
    /// and an interpretation.
    /// </summary>
    public Dictionary<string, Interpretation?> CellInterpretations { get; set; } = [];

    /// <summary>
    /// An engine-supplied action button per cell — invokes a host-provided
    /// action when clicked. Keyed by the same <c>"row,col"</c> convention as
    /// <see cref="CellPlots"/>.
    /// </summary>
    public Dictionary<string, ActionButton?> CellActions { get; set; } = [];

    /// <summary>
    /// Per-cell styling overrides supplied by the engine, keyed by
    /// "row,col". Missing entries fall back to the column's default style.
    /// </summary>
    public Dictionary<string, CellStyle> CellStyles { get; set; } = [];

    /// <summary>Cell by column tag and row tag; <see cref="OutputValue.Missing"/> if either is absent.</summary>
    public OutputValue TryGet(string columnTag, string rowTag)
    {
        // A null or empty tag never matches, even a column or row whose tag is also empty.
        if (string.IsNullOrEmpty(columnTag) || string.IsNullOrEmpty(rowTag))
            return OutputValue.Missing;
        // Ordinal, case-sensitive match. With duplicate column tags, the first column wins.
        var col = Columns.FirstOrDefault(c => c.Tag == columnTag);
        if (col is null)
            return OutputValue.Missing;

        // Row index is the same across all columns (rows are positional).
        int rowIdx = -1;
        for (int i = 0; i < RowTags.Count; i++)
        {
            // With duplicate row tags, the first matching row wins.
            if (RowTags[i] == rowTag)
            {
                rowIdx = i;
                break;
            }
        }
        // A column shorter than RowTags yields Missing for the trailing rows instead of throwing.
        if (rowIdx < 0 || rowIdx >= col.Values.Count) return OutputValue.Missing;
        return col.Values[rowIdx];
    }
}
