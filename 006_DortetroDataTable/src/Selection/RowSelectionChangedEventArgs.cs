namespace Dortetro.DataTable.Selection;

/// <summary>
/// When raised by RowSelectionService, SourceStoreId equals NewSelection.SourceStoreId. The event
/// fires after the lock is released.
/// </summary>
public sealed class RowSelectionChangedEventArgs : EventArgs
{
    /// <summary>
    /// The store whose selection just changed.
    /// </summary>
    public required Guid SourceStoreId { get; init; }

    /// <summary>
    /// The new selection. Subscribers should re-read from this object rather
    /// than calling <see cref="IRowSelectionService.GetSelection"/> so that
    /// they observe a coherent snapshot even if a newer change has already
    /// landed by the time the event handler runs.
    /// </summary>
    public required RowSelection NewSelection { get; init; }
}
