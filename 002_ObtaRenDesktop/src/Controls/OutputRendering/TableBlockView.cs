using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ObtaRen.Desktop.Localization;
using Dortetro.Output.Blocks;
using Dortetro.Output.Values;
using TextBlock = Avalonia.Controls.TextBlock;

namespace ObtaRen.Desktop.Controls.OutputRendering;

/// <summary>
/// A grid-locked table: <see cref="Grid"/> with one column definition per table column, so an
/// audit / ANOVA / coefficient table lines up in a monospace font the way SAS and R print it.
/// A header click sorts the table's rows ascending, then descending, then back to the
/// engine's order.
/// </summary>
internal sealed class SortableTableView : Grid
{
    private readonly TableBlock _table;
    private readonly int _rowCount;
    private bool _descending;
    private int _sortColumn = -1;

    public SortableTableView(TableBlock table)
    {
        _table = table ?? throw new ArgumentNullException(nameof(table));
        // The row count is the longest column. Shorter columns render empty cells for the missing
        // rows and sort those rows as blanks.
        foreach (var column in _table.Columns) _rowCount = Math.Max(_rowCount, column.Values.Count);
        HorizontalAlignment = HorizontalAlignment.Left;
        Build();
    }

    /// <summary>The column the rows are sorted by (-1: the engine's order).</summary>
    internal int SortColumn => _sortColumn;

    /// <summary>True when the current sort is descending.</summary>
    internal bool Descending => _descending;

    /// <summary>The display order of the source rows.</summary>
    internal int[] DisplayOrder => TableSorting.Order(_table, _rowCount, _sortColumn, _descending);

    /// <summary>Sort by <paramref name="column"/>: fresh → ascending; ascending → descending; descending → off.</summary>
    internal void ToggleSort(int column)
    {
        // Clicking a different column always restarts at ascending. Clicking the same column goes
        // ascending, then descending, then back to the engine order with -1.
        if (_sortColumn != column) { _sortColumn = column; _descending = false; }
        else if (!_descending) { _descending = true; }
        else { _sortColumn = -1; _descending = false; }
        Build();
    }

    private void Build()
    {
        var columnCount = _table.Columns.Count;
        // Each sort rebuilds every header and cell from scratch, so header indicators and cell
        // positions never go stale.
        Children.Clear();
        ColumnDefinitions.Clear();
        RowDefinitions.Clear();
        for (var c = 0; c < columnCount; c++) ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // One extra row, because row 0 holds the headers.
        for (var r = 0; r <= _rowCount; r++) RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var c = 0; c < columnCount; c++) Children.Add(BuildHeader(c));

        var order = TableSorting.Order(_table, _rowCount, _sortColumn, _descending);
        for (var i = 0; i < order.Length; i++)
        {
            var srcRow = order[i];
            for (var c = 0; c < columnCount; c++)
            {
                var column = _table.Columns[c];
                // Rows beyond a short column's length show as empty text.
                var text = srcRow < column.Values.Count ? BlockChrome.CellText(column.Values[srcRow]) : string.Empty;
                var cell = new Border
                {
                    Padding = new Thickness(6, 1, 6, 1),
                    Child = new TextBlock
                    {
                        Text = text,
                        FontFamily = c == 0 ? FontFamily.Default : new FontFamily("Consolas, Menlo, monospace"),
                    },
                };
                // Offset by one past the header row. The grid row is the display position, while
                // srcRow picks the data.
                Grid.SetRow(cell, i + 1);
                Grid.SetColumn(cell, c);
                Children.Add(cell);
            }
        }
    }

    private Control BuildHeader(int c)
    {
        var indicator = _sortColumn == c ? (_descending ? " ▼" : " ▲") : string.Empty;
        var header = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock
            {
                Text = (c < _table.Headers.Count ? _table.Headers[c] : _table.Columns[c].Name) + indicator,
                FontWeight = FontWeight.SemiBold,
            },
        };
        header[!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceMutedBrush");
        header[!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush");
        ToolTip.SetTip(header, Loc.T("Table.SortHint"));
        // Marking the event handled keeps the click from reaching parent controls. The lambda
        // captures this header's column index.
        header.PointerPressed += (_, e) => { e.Handled = true; ToggleSort(c); };
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, c);
        return header;
    }
}

/// <summary>
/// The sort an output table's rows use — factored out of the view so the comparer works without
/// an Avalonia thread: numbers sort before text, text sorts under the current culture ignoring
/// case, empty cells stay last both ways.
/// </summary>
internal static class TableSorting
{
    /// <summary>The row permutation for sorting by <paramref name="column"/> (-1: the natural
    /// order): ascending, or descending with <paramref name="descending"/>. Stable.</summary>
    public static int[] Order(TableBlock table, int rowCount, int column, bool descending)
    {
        ArgumentNullException.ThrowIfNull(table);
        // A negative row count yields an empty order rather than throwing.
        var order = Enumerable.Range(0, Math.Max(rowCount, 0)).ToArray();
        // An out-of-range column, or fewer than two rows, keeps the natural order unchanged.
        if (column < 0 || column >= table.Columns.Count || order.Length < 2) return order;
        var values = table.Columns[column].Values;
        var keys = new SortKey[order.Length];
        // Keys are computed once per row, so parsing text happens n times rather than on every
        // comparison.
        for (var r = 0; r < order.Length; r++) keys[r] = KeyOf(r < values.Count ? values[r] : OutputValue.Missing);
        // LINQ OrderBy is stable, so equal keys keep the engine's relative order. False sorts
        // before true, which puts blanks last whichever direction is chosen.
        return order
            .OrderBy(r => keys[r].Rank == CellRank.Blank) // empties last, both directions
            .ThenBy(r => keys[r], Comparer<SortKey>.Create(
                (a, b) => Compare(a, b, descending)))
            .ToArray();
    }

    private static int Compare(in SortKey a, in SortKey b, bool descending)
    {
        // Rank is compared before the direction is applied, so numbers precede text both ascending
        // and descending.
        if (a.Rank != b.Rank) return a.Rank.CompareTo(b.Rank);
        var cmp = a.Rank == CellRank.Numeric
            ? a.Number.CompareTo(b.Number)
            // Text compares under the current culture, ignoring case.
            : System.Globalization.CultureInfo.CurrentCulture.CompareInfo
                .Compare(a.Text, b.Text, System.Globalization.CompareOptions.IgnoreCase);
        return descending ? -cmp : cmp;
    }

    /// <summary>
    /// A NaN double counts as blank rather than as a number. A bool sorts as 0 or 1 among the
    /// numbers.
    /// </summary>
    private static SortKey KeyOf(OutputValue value) => value.Kind switch
    {
        OutputValueKind.Double or OutputValueKind.PValue => double.IsNaN(value.Double) ? new SortKey(CellRank.Blank, 0d, string.Empty) : new SortKey(CellRank.Numeric, value.Double, string.Empty),
        OutputValueKind.Long => new SortKey(CellRank.Numeric, value.Long, string.Empty),
        OutputValueKind.Bool => new SortKey(CellRank.Numeric, value.Bool ? 1 : 0, string.Empty),
        OutputValueKind.String => FromText(value.String),
        _ => new SortKey(CellRank.Blank, 0d, string.Empty),
    };

    /// <summary>
    /// Parse a rendered cell back into a key — the engine stores model-term rows and p-values as
    /// text ("Model", "0.0000", "&lt;0.0001"), and a table should sort those numerically, not as
    /// strings (<c>&lt;0.0001</c> &lt; <c>0.9987</c>, never the other way round).
    /// </summary>
    private static SortKey FromText(string text)
    {
        // Common placeholder texts count as empty and sort with the blanks.
        if (string.IsNullOrWhiteSpace(text) || text == "—" || text == "-" || text == "n/a")
        {
            return new SortKey(CellRank.Blank, 0d, string.Empty);
        }
        var trimmed = text.Trim();
        // The earlier whitespace check guarantees trimmed is non-empty, so indexing [0] is valid.
        var sentinel = trimmed[0] is '<' or '>';
        var body = sentinel ? trimmed[1..].Trim() : trimmed;
        // The current culture is tried first, then invariant. This way "0.5" still parses under a
        // comma-decimal culture.
        if (double.TryParse(body, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var n)
            || double.TryParse(body, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n))
        {
            // The displayed cell is rounded: a value under "<0.0001" reads back as exactly
            // 0.0001, which would sort equal to a genuine 0.0001 — one ULP to either side keeps
            // it where "less than" / "greater than" points.
            if (sentinel) n = trimmed[0] == '<' ? Math.BitDecrement(n) : Math.BitIncrement(n);
            return new SortKey(CellRank.Numeric, n, string.Empty);
        }
        // Text that is not numeric keeps its trimmed form for culture-aware comparison.
        return new SortKey(CellRank.Text, 0d, trimmed);
    }

    /// <summary>
    /// The declaration order is the sort order of the ranks: Numeric &lt; Text &lt; Blank.
    /// </summary>
    private enum CellRank : int { Numeric, Text, Blank }

    private readonly record struct SortKey(CellRank Rank, double Number, string Text);
}
