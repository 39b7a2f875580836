namespace Dortetro.DataTable.Tidy.WideProjection;

using Dortetro.DataTable.Enums;

/// <summary>
/// Lays out a <see cref="TidyDataStore"/> as a wide grid of one shape, and writes grid edits back.
/// </summary>
public interface IWideProjection
{
    string DisplayName { get; }
    bool CanProject(TidyDataStore data);
    WideView Build(TidyDataStore data);
    bool ApplyCellEdit(TidyDataStore data, int row, int col, object? newValue);
}

/// <summary>
/// Lazy 2D view onto a <see cref="TidyDataStore"/>. One projection knows how
/// to lay out one layout; the grid viewmodel picks the right one from the dataset shape.
/// </summary>
public sealed class WideView
{
    public IReadOnlyList<WideColumn> Columns { get; init; } = new List<WideColumn>();
    public int RowCount { get; init; }

    private readonly Func<int, int, WideCell>? _cellFactory;
    /// <summary>
    /// A view built with the parameterless constructor has no factory and returns Empty for every
    /// cell.
    /// </summary>
    public WideCell GetCell(int row, int col) => _cellFactory?.Invoke(row, col) ?? WideCell.Empty;

    public WideView(IReadOnlyList<WideColumn> columns, int rowCount, Func<int, int, WideCell> cellFactory)
    {
        Columns = columns;
        RowCount = rowCount;
        _cellFactory = cellFactory;
    }

    public WideView()
    {
    }
}

public sealed class WideColumn
{
    public string Header { get; init; } = string.Empty;
    public string? SuperHeader { get; init; }
    public ColumnDataTypes DataType { get; init; }
    /// <summary>
    /// Columns are editable unless a projection says otherwise; all factor and subject columns here
    /// set false.
    /// </summary>
    public bool IsEditable { get; init; } = true;
    public string? Role { get; init; } // "factor" | "response" | "subject"
}

public sealed class WideCell
{
    /// <summary>
    /// Holds a string for factor and subject cells and the observation's numeric value for response
    /// cells.
    /// </summary>
    public object? Value { get; init; }
    /// <summary>Backing observation id, or <c>null</c> for a cell whose observation does not yet exist (write-on-commit).</summary>
    public long? BackingObservationId { get; init; }
    public LimitViolation? Violation { get; init; }

    public static readonly WideCell Empty = new();
}
