namespace Dortetro.DataTable.Selection;

/// <summary>
/// Shared row selection per data store, so every view of one store shows the same selected rows.
/// </summary>
public interface IRowSelectionService
{
    event EventHandler<RowSelectionChangedEventArgs>? SelectionChanged;

    RowSelection GetSelection(Guid storeId);
    void SetSelection(Guid storeId, IReadOnlySet<int> rows);
    void ToggleRow(Guid storeId, int row);
    void AddRange(Guid storeId, IEnumerable<int> rows);
    void ClearSelection(Guid storeId);
}
