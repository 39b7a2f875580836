/*
 * Keeps one mutable set of selected rows per store id behind a single lock and never hands those
 * sets out. Reads return a copy wrapped in a RowSelection, and each change builds a snapshot
 * inside the lock, then raises SelectionChanged with it after the lock is released, so handler
 * code never runs while holding the lock.
 */
namespace Dortetro.DataTable.Selection;

/// <summary>
/// Thread-safe, allocation-light selection store keyed by store id.
/// </summary>
public sealed class RowSelectionService : IRowSelectionService
{
    /// <summary>
    /// Owned only by this class: every read and every event gets a separate copy.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<int>> _byStore = new();
    private readonly object _gate = new();

    public event EventHandler<RowSelectionChangedEventArgs>? SelectionChanged;

    public RowSelection GetSelection(Guid storeId)
    {
        lock (_gate)
        {
            if (!_byStore.TryGetValue(storeId, out var set))
                return new RowSelection(storeId, new HashSet<int>());
            return new RowSelection(storeId, new HashSet<int>(set));
        }
    }

    public void SetSelection(Guid storeId, IReadOnlySet<int> rows)
    {
        HashSet<int> snapshot;
        lock (_gate)
        {
            snapshot = rows is null ? new HashSet<int>() : new HashSet<int>(rows);
            // Storing a second copy keeps the snapshot sent to subscribers apart from the set that
            // later calls mutate.
            _byStore[storeId] = new HashSet<int>(snapshot);
        }
        FireChanged(storeId, snapshot);
    }

    public void ToggleRow(Guid storeId, int row)
    {
        HashSet<int> snapshot;
        lock (_gate)
        {
            if (!_byStore.TryGetValue(storeId, out var set))
            {
                set = new HashSet<int>();
                _byStore[storeId] = set;
            }
            // Add fails only when the row is already present, so one call flips membership: {1,3}
            // toggling 3 gives {1}, toggling 5 gives {1,5}.
            if (!set.Add(row))
                set.Remove(row);
            snapshot = new HashSet<int>(set);
        }
        FireChanged(storeId, snapshot);
    }

    public void AddRange(Guid storeId, IEnumerable<int> rows)
    {
        // A null sequence returns without creating an entry or raising an event.
        if (rows is null) return;

        HashSet<int> snapshot;
        lock (_gate)
        {
            if (!_byStore.TryGetValue(storeId, out var set))
            {
                set = new HashSet<int>();
                _byStore[storeId] = set;
            }
            foreach (var r in rows) set.Add(r);
            snapshot = new HashSet<int>(set);
        }
        FireChanged(storeId, snapshot);
    }

    public void ClearSelection(Guid storeId)
    {
        bool changed;
        lock (_gate) { changed = _byStore.Remove(storeId); }
        // Fires whenever an entry existed, even an empty one left behind by toggling every row
        // off.
        if (changed) FireChanged(storeId, new HashSet<int>());
    }

    private void FireChanged(Guid storeId, IReadOnlySet<int> snapshot)
    {
        SelectionChanged?.Invoke(this, new RowSelectionChangedEventArgs
        {
            SourceStoreId = storeId,
            NewSelection = new RowSelection(storeId, snapshot),
        });
    }
}
