namespace ObtaRen.Core.DataTable;

/// <summary>A rectangular cell selection, corners inclusive.</summary>
public readonly record struct CellRange(int FirstRow, int FirstColumn, int LastRow, int LastColumn)
{
    public int RowCount => LastRow - FirstRow + 1;

    public int ColumnCount => LastColumn - FirstColumn + 1;

    /// <summary>One cell: a paste anchor rather than a target area.</summary>
    public bool IsSingleCell => FirstRow == LastRow && FirstColumn == LastColumn;
}
