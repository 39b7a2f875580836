namespace Dortetro.DataTable.Selection;

/// <summary>
/// Immutable description of which rows in a single grid are currently
/// selected. A new instance is produced on every selection change so that
/// downstream consumers can safely snapshot the value.
/// </summary>
public sealed class RowSelection
{
    /// <summary>
    /// A null set becomes empty. A non-null set is stored as passed, not copied, so it must not be
    /// changed afterwards.
    /// </summary>
    public RowSelection(Guid sourceStoreId, IReadOnlySet<int> selectedRowIndices)
    {
        SourceStoreId = sourceStoreId;
        SelectedRowIndices = selectedRowIndices ?? new HashSet<int>();
    }

    /// <summary>
    /// The grid/store this selection belongs to. Two grids bound to the same
    /// store share the same id and therefore the same selection.
    /// </summary>
    public Guid SourceStoreId { get; }

    /// <summary>
    /// Zero-based row indices of the rows the user has selected. Empty when
    /// nothing is selected — never null.
    /// </summary>
    public IReadOnlySet<int> SelectedRowIndices { get; }

    public bool IsEmpty => SelectedRowIndices.Count == 0;
    /// <summary>
    /// Shared instance with Guid.Empty as its store id.
    /// </summary>
    public static readonly RowSelection Empty = new(Guid.Empty, new HashSet<int>());
}
