using Dortetro.DataTable.Enums;
using Dortetro.DataTable.Preprocessing;
using Dortetro.DataTable.Recoding;

namespace Dortetro.DataTable.Arrow;

/// <summary>
/// Undo/redo manager for ArrowDataTableStore. Batch-based stacks of undo operations covering cell changes,
/// row insert/delete, column insert/delete, rename/add-computed/format changes and row/cell sidecar changes.
///
/// Design decisions:
/// - IsUndoRedo guard prevents re-entrant recording during undo/redo operations
/// - Stack cap is configurable (default 100) and truly bounded: once a batch lands the oldest is dropped.
/// - CellChangeOp carries full old/new values
/// - DeleteColumnOp snapshots all cell values to support complete column restoration
/// - DeleteRowOp snapshots the row payload AND its sidecar entry (exclusion/color/marker)
/// </summary>
public class ArrowUndoRedoManager
{
    public const int DefaultMaxStackSize = 100;

    /// <summary>
    /// Create an undo/redo manager bound to the given store.
    /// </summary>
    /// <param name="store">The store whose mutations will be recorded.</param>
    /// <param name="maxStackSize">
    /// Maximum number of batches retained for undo and for redo. Each batch is a single committed
    /// transaction; individual ops recorded outside a batch each occupy one slot. Must be positive.
    /// </param>
    public ArrowUndoRedoManager(ArrowDataTableStore store, int maxStackSize)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A cap of zero would drop every batch as soon as it was pushed, so the cap must be
        // positive.
        if (maxStackSize <= 0) throw new ArgumentOutOfRangeException(nameof(maxStackSize), "Stack size limit must be positive.");
        _maxStackSize = maxStackSize;
    }

    /// <summary>Create an undo/redo manager bound to the given store with the default stack cap (<see cref="DefaultMaxStackSize"/>).</summary>
    public ArrowUndoRedoManager(ArrowDataTableStore store) : this(store, DefaultMaxStackSize) { }

    private readonly ArrowDataTableStore _store;
    private readonly int _maxStackSize;
    private readonly LinkedList<List<IUndoOperation>> _undoStack = new();
    private readonly LinkedList<List<IUndoOperation>> _redoStack = new();
    private List<IUndoOperation>? _currentBatch;
    private bool _isUndoRedo;

    /// <summary>Configured upper bound on retained undo/redo batches per stack. Immutable after construction.</summary>
    public int MaxStackSize => _maxStackSize;

    /// <summary>Gets whether an undo/redo operation is currently being applied.</summary>
    public bool IsUndoRedo => _isUndoRedo;

    #region Undo Operation Classes

    internal interface IUndoOperation
    {
        void Undo(ArrowDataTableStore store);
        void Redo(ArrowDataTableStore store);
    }

    internal sealed class CellChangeOp : IUndoOperation
    {
        public required int Row { get; init; }
        public required string Column { get; init; }
        public object OldValue { get; init; } = null!;
        public object NewValue { get; init; } = null!;

        public void Undo(ArrowDataTableStore store)
        {
            // A stale row or column is skipped silently, because earlier ops in the history may
            // have shrunk the table or dropped the column.
            if (Row < store.RowCount && store.ContainsColumn(Column))
                store.SetValueDirect(Row, Column, OldValue);
        }

        public void Redo(ArrowDataTableStore store)
        {
            if (Row < store.RowCount && store.ContainsColumn(Column))
                store.SetValueDirect(Row, Column, NewValue);
        }
    }

    internal sealed class DeleteRowOp : IUndoOperation
    {
        public required int RowIndex { get; init; }
        public object[] RowData { get; init; } = null!;

        /// <summary>Sidecar snapshot captured at record time. Applied after the row is re-inserted on Undo.</summary>
        public RowSidecarSnapshot Sidecar { get; init; } = null!;

        public void Undo(ArrowDataTableStore store)
        {
            // The row is reinserted before its sidecar is restored, so that the sidecar entries
            // land on the restored row index rather than the row that was shifted into that index.
            store.InsertRowDirect(RowIndex, RowData);
            store.RestoreRowSidecar(RowIndex, Sidecar);
        }

        public void Redo(ArrowDataTableStore store)
        {
            if (RowIndex < store.RowCount)
                store.RemoveRowDirect(RowIndex);
        }
    }

    /// <summary>
    /// Pre-computed per-row snapshot of the store's sidecar state (exclusions, row colors, row markers
    /// and their per-cell counterparts). Stored once at DeleteRow record time. Immutable to avoid
    /// aliasing with the live sidecar.
    /// </summary>
    internal sealed class RowSidecarSnapshot
    {
        public bool IsExcluded { get; init; }
        public string? RowColor { get; init; }
        public MarkerShape RowMarker { get; init; }
        public List<string>? ExcludedCellColumns { get; init; }
        public Dictionary<string, string>? CellColors { get; init; }
        public Dictionary<string, MarkerShape>? CellMarkers { get; init; }
    }

    internal sealed class InsertRowOp : IUndoOperation
    {
        public required int RowIndex { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            if (RowIndex < store.RowCount)
                store.RemoveRowDirect(RowIndex);
        }

        public void Redo(ArrowDataTableStore store) => store.InsertRowDirect(RowIndex, null);
    }

    internal sealed class DeleteColumnOp : IUndoOperation
    {
        public required int ColIndex { get; init; }
        public required string ColName { get; init; }
        public required Type ColType { get; init; }
        public required ColumnMetadata ColMetadata { get; init; }
        public object? DefaultValue { get; init; }
        public required object[] CellValues { get; init; }

        /// <summary>Formula for computed columns (null for data columns).</summary>
        public string? Formula { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            // A computed column is rebuilt from its formula, and CellValues is ignored for it.
            if (Formula != null)
            {
                // Re-insert a computed column at its original position.
                store.InsertComputedColumnDirect(ColIndex, ColName, Formula, ColMetadata);
            }
            else
            {
                store.InsertColumnDirect(ColIndex, ColName, ColType, ColMetadata, DefaultValue, CellValues);
            }
        }

        public void Redo(ArrowDataTableStore store)
        {
            if (store.ContainsColumn(ColName))
                store.RemoveColumnDirect(ColName);
        }
    }

    internal sealed class InsertColumnOp : IUndoOperation
    {
        public required int ColIndex { get; init; }
        public required string ColName { get; init; }
        public required Type ColType { get; init; }
        public ColumnMetadata ColMetadata { get; init; } = null!;
        public object? DefaultValue { get; init; }
        public object[]? CellValues { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            if (store.ContainsColumn(ColName))
                store.RemoveColumnDirect(ColName);
        }

        public void Redo(ArrowDataTableStore store)
        {
            // The metadata is cloned so the snapshot held here is never shared with the live
            // column, and repeated redos stay independent.
            if (!store.ContainsColumn(ColName))
                store.InsertColumnDirect(ColIndex, ColName, ColType, ColMetadata?.Clone(), DefaultValue, CellValues);
        }
    }

    internal sealed class RenameColumnOp : IUndoOperation
    {
        public required string OldName { get; init; }
        public required string NewName { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            // The guard refuses to rename when the target name already exists, so a name clash
            // leaves the store as it is instead of overwriting a column.
            if (store.ContainsColumn(NewName) && !store.ContainsColumn(OldName))
                store.RenameColumnDirect(NewName, OldName);
        }

        public void Redo(ArrowDataTableStore store)
        {
            if (store.ContainsColumn(OldName) && !store.ContainsColumn(NewName))
                store.RenameColumnDirect(OldName, NewName);
        }
    }

    internal sealed class AddComputedColumnOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public required string Formula { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            if (store.ContainsColumn(ColName))
                store.RemoveColumnDirect(ColName);
        }

        public void Redo(ArrowDataTableStore store)
        {
            if (!store.ContainsColumn(ColName))
                store.AddComputedColumnDirect(ColName, Formula);
        }
    }

    internal sealed class ColumnFormatChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public NumericFormat OldFormat { get; init; }
        public NumericFormat NewFormat { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetColumnFormatDirect(ColName, OldFormat);

        public void Redo(ArrowDataTableStore store) => store.SetColumnFormatDirect(ColName, NewFormat);
    }

    internal sealed class ColumnHiddenChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public bool OldHidden { get; init; }
        public bool NewHidden { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetColumnHiddenDirect(ColName, OldHidden);

        public void Redo(ArrowDataTableStore store) => store.SetColumnHiddenDirect(ColName, NewHidden);
    }

    internal sealed class ColumnOrdinalChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public int OldOrdinal { get; init; }
        public int NewOrdinal { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetColumnOrdinalDirect(ColName, OldOrdinal);

        public void Redo(ArrowDataTableStore store) => store.SetColumnOrdinalDirect(ColName, NewOrdinal);
    }

    internal sealed class ColumnDefaultValueChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public object? OldValue { get; init; }
        public object? NewValue { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetColumnDefaultValueDirect(ColName, OldValue);

        public void Redo(ArrowDataTableStore store) => store.SetColumnDefaultValueDirect(ColName, NewValue);
    }

    internal sealed class PreprocessingPipelineChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public IReadOnlyList<PreprocessingStep>? OldPipeline { get; init; }
        public IReadOnlyList<PreprocessingStep>? NewPipeline { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetPreprocessingPipelineDirect(ColName, OldPipeline);

        public void Redo(ArrowDataTableStore store) => store.SetPreprocessingPipelineDirect(ColName, NewPipeline);
    }

    internal sealed class ColumnTypeChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public required string OldType { get; init; }
        public required string NewType { get; init; }

        /// <summary>Original cell values snapshot taken BEFORE the physical cast. Undo restores these directly,
        /// avoiding the lossy double-cast round trip (e.g. "3.14"→int→"3"→double would lose the fraction).</summary>
        public object?[]? OriginalValues { get; init; }

        /// <summary>Original metadata snapshot. Undo restores it after replacing the column store.</summary>
        public ColumnMetadata? OriginalMetadata { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            // When values were captured, Undo restores them directly instead of casting back.
            // Otherwise only the type tag is reset.
            if (OriginalValues != null)
            {
                store.RestoreColumnTypePhysicalDirect(ColName, OldType, OriginalValues, OriginalMetadata);
            }
            else
            {
                store.SetColumnTypeDirect(ColName, OldType);
            }
        }

        public void Redo(ArrowDataTableStore store)
        {
            if (OriginalValues != null)
            {
                store.SetColumnTypePhysicalDirect(ColName, NewType);
            }
            else
            {
                store.SetColumnTypeDirect(ColName, NewType);
            }
        }
    }

    internal sealed class ColumnUnitChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }
        public string? OldUnit { get; init; }
        public string? NewUnit { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetColumnUnitDirect(ColName, OldUnit);

        public void Redo(ArrowDataTableStore store) => store.SetColumnUnitDirect(ColName, NewUnit);
    }

    internal sealed class ColumnMetadataChangeOp : IUndoOperation
    {
        public required string ColName { get; init; }

        /// <summary>Metadata snapshot taken BEFORE the change. Undo restores this whole object.</summary>
        public required ColumnMetadata OldMetadata { get; init; }

        /// <summary>Metadata after the change. Redo re-applies this snapshot.</summary>
        public required ColumnMetadata NewMetadata { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            if (!store.ContainsColumn(ColName)) return;
            // Restore from snapshot; skipped above when the column no longer exists.
            store.SetColumnMetadataDirect(ColName, OldMetadata.Clone());
        }

        public void Redo(ArrowDataTableStore store)
        {
            if (!store.ContainsColumn(ColName)) return;
            store.SetColumnMetadataDirect(ColName, NewMetadata.Clone());
        }
    }

    /// <summary>
    /// Undo/redo operation for a row-order permutation of the row sidecar. Undo applies the inverse
    /// permutation; redo re-applies the recorded one.
    /// </summary>
    internal sealed class RowSidecarPermutationOp : IUndoOperation
    {
        /// <summary>
        /// Permutation that the original mutation applied: index i contains the old index of the row now at i.
        /// </summary>
        public required int[] OriginalIndices { get; init; }

        public void Undo(ArrowDataTableStore store)
        {
            var inverse = Invert(OriginalIndices);
            store.PermuteRowSidecarDirect(inverse);
        }

        public void Redo(ArrowDataTableStore store)
        {
            store.PermuteRowSidecarDirect(OriginalIndices);
        }

        private static int[] Invert(int[] permutation)
        {
            var inverted = new int[permutation.Length];
            for (int i = 0; i < permutation.Length; i++)
            {
                // Inverting a permutation swaps each value with its position. For example,
                // OriginalIndices [2,0,1] inverts to [1,2,0]. The input must be a true permutation
                // of 0..n-1, or the write goes out of range or leaves gaps.
                inverted[permutation[i]] = i;
            }
            return inverted;
        }
    }

    internal sealed class ExclusionChangeOp : IUndoOperation
    {
        public required int RowIndex { get; init; }
        public required string ColName { get; init; }
        public bool OldExcluded { get; init; }
        public bool NewExcluded { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetExclusionDirect(RowIndex, ColName, OldExcluded);

        public void Redo(ArrowDataTableStore store) => store.SetExclusionDirect(RowIndex, ColName, NewExcluded);
    }

    internal sealed class ColorChangeOp : IUndoOperation
    {
        public required int RowIndex { get; init; }
        public required string ColName { get; init; }
        public string? OldColor { get; init; }
        public string? NewColor { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetColorDirect(RowIndex, ColName, OldColor);

        public void Redo(ArrowDataTableStore store) => store.SetColorDirect(RowIndex, ColName, NewColor);
    }

    internal sealed class MarkerChangeOp : IUndoOperation
    {
        public required int RowIndex { get; init; }
        public required string ColName { get; init; }
        public MarkerShape OldMarker { get; init; }
        public MarkerShape NewMarker { get; init; }

        public void Undo(ArrowDataTableStore store) => store.SetMarkerDirect(RowIndex, ColName, OldMarker);

        public void Redo(ArrowDataTableStore store) => store.SetMarkerDirect(RowIndex, ColName, NewMarker);
    }

    internal sealed class ClearTableOp : IUndoOperation
    {
        public required ColumnSnapshotInfo[] Columns { get; init; }
        public required object?[][] RowData { get; init; }
        public required TableSidecarSnapshot Sidecar { get; init; }

        public void Undo(ArrowDataTableStore store) => store.RestoreFromSnapshot(Columns, RowData, Sidecar);

        public void Redo(ArrowDataTableStore store) => store.ClearDirect();
    }

    internal sealed class TableSidecarSnapshot
    {
        public required HashSet<int> ExcludedRows { get; init; }
        public required Dictionary<string, HashSet<int>> ExcludedCells { get; init; }
        public required Dictionary<int, string> RowColors { get; init; }
        public required Dictionary<int, MarkerShape> RowMarkers { get; init; }
        public required Dictionary<string, Dictionary<int, string>> CellColors { get; init; }
        public required Dictionary<string, Dictionary<int, MarkerShape>> CellMarkers { get; init; }
        public required Dictionary<string, List<PreprocessingStep>> PreprocessingPipelines { get; init; }
        public required Dictionary<string, RecodingDefinition> ColumnRecodings { get; init; }
    }

    internal sealed class ColumnSnapshotInfo
    {
        public required string Name { get; init; }
        public required Type ClrType { get; init; }
        public required ColumnMetadata Metadata { get; init; }
        public bool IsHidden { get; init; }
        public object? DefaultValue { get; init; }
        public string? Formula { get; init; }
    }

    #endregion

    #region Public API

    /// <summary>Gets whether there are operations that can be undone.</summary>
    public bool CanUndo => _undoStack.Count > 0;

    /// <summary>Gets whether there are operations that can be redone.</summary>
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>Wipes both undo and redo stacks and discards any in-flight batch.</summary>
    internal void ClearHistory()
    {
        _undoStack.Clear();
        _redoStack.Clear();
        _currentBatch = null;
    }

    /// <summary>Begins collecting operations into a batch that will be undone/redone as a single unit.</summary>
    public void BeginBatch()
    {
        // Calling this while a batch is open discards the open batch's ops, because batches do not
        // nest.
        _currentBatch = new List<IUndoOperation>();
    }

    /// <summary>Commits the in-flight batch (if any) to the undo stack. Discarded silently when empty.</summary>
    public void EndBatch()
    {
        // An empty or never-started batch leaves both stacks untouched, so a batch that recorded
        // nothing does not clear the redo history.
        if (_currentBatch != null && _currentBatch.Count > 0)
        {
            PushBounded(_undoStack, _currentBatch);
            // A committed batch invalidates redo in the same way a lone op does.
            _redoStack.Clear();
        }
        _currentBatch = null;
    }

    /// <summary>
    /// Executes an action within a batch, ensuring the batch is ended even if an exception is thrown.
    /// </summary>
    public void RunInBatch(Action action)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        BeginBatch();
        // The finally commits whatever ops were recorded before an exception, so a partly applied
        // action can still be undone.
        try { action(); }
        finally { EndBatch(); }
    }

    /// <summary>Reverses the most recent batch of changes. No-op when the undo stack is empty.</summary>
    public void Undo()
    {
        if (_undoStack.Count == 0) return;
        var batch = PopTop(_undoStack);
        // This flag makes every Record* call a no-op while ops replay, so store mutations
        // triggered by undo/redo are not recorded as fresh history. The finally clears it even if
        // an op throws.
        _isUndoRedo = true;
        try
        {
            // Ops in a batch are undone in reverse recording order, so later ops that depend on
            // earlier ones are reversed first. For example, an inserted row that then had a cell
            // edited has the edit undone before the row is removed.
            for (int i = batch.Count - 1; i >= 0; i--)
                batch[i].Undo(_store);
        }
        finally { _isUndoRedo = false; }
        // The batch moves to redo only after all its ops ran. If an op throws, the batch has
        // already been popped and is lost from both stacks.
        PushBounded(_redoStack, batch);
    }

    /// <summary>Re-applies the most recently undone batch of changes. No-op when the redo stack is empty.</summary>
    public void Redo()
    {
        if (_redoStack.Count == 0) return;
        var batch = PopTop(_redoStack);
        _isUndoRedo = true;
        try
        {
            // Redo replays ops in recording order, which mirrors the reverse walk in Undo. This
            // keeps row and column indices valid for each op as it runs.
            for (int i = 0; i < batch.Count; i++)
                batch[i].Redo(_store);
        }
        finally { _isUndoRedo = false; }
        PushBounded(_undoStack, batch);
    }

    #endregion

    #region Recording Methods

    /// <summary>Records a cell value change for undo/redo. No-op while <see cref="IsUndoRedo"/> is true.</summary>
    /// <param name="row">Row index of the changed cell.</param>
    /// <param name="column">Column name of the changed cell.</param>
    /// <param name="oldValue">Boxed value before the change.</param>
    /// <param name="newValue">Boxed value after the change.</param>
    public void RecordCellChange(int row, string column, object oldValue, object newValue)
    {
        if (_isUndoRedo) return;
        PushOp(new CellChangeOp { Row = row, Column = column, OldValue = oldValue, NewValue = newValue });
    }

    /// <summary>Records a row deletion, snapshotting the row payload and its sidecar entry (exclusion/color/marker). No-op when undoing or when the row index is out of range.</summary>
    /// <param name="rowIndex">Row index being deleted (zero-based).</param>
    public void RecordDeleteRow(int rowIndex)
    {
        if (_isUndoRedo) return;
        // An out-of-range index records nothing. The row and sidecar snapshots need a live row to
        // read from.
        if (rowIndex < 0 || rowIndex >= _store.RowCount) return;
        var rowData = _store.GetRowSnapshot(rowIndex);
        PushOp(new DeleteRowOp
        {
            RowIndex = rowIndex,
            RowData = rowData,
            Sidecar = _store.GetRowSidecarSnapshot(rowIndex)
        });
    }

    /// <summary>Records a row insertion at the given index. No-op while <see cref="IsUndoRedo"/> is true.</summary>
    public void RecordInsertRow(int rowIndex)
    {
        if (_isUndoRedo) return;
        PushOp(new InsertRowOp { RowIndex = rowIndex });
    }

    /// <summary>Records a column deletion, snapshotting the column metadata, default value and all cell values. No-op when undoing or when the column does not exist.</summary>
    public void RecordDeleteColumn(string columnName)
    {
        if (_isUndoRedo) return;
        if (!_store.ContainsColumn(columnName)) return;

        int idx = _store.GetColumnIndex(columnName);
        var store = _store.GetColumnStoreInternal(columnName);
        // All cell values are captured now, because after deletion they cannot be read back for
        // Undo.
        var snap = store.GetSnapshot();

        PushOp(new DeleteColumnOp
        {
            ColIndex = idx,
            ColName = columnName,
            ColType = store.ElementType,
            ColMetadata = store.Metadata.Clone(),
            DefaultValue = store.DefaultValue,
            CellValues = snap,
            // Only computed columns carry a formula; data columns are null.
            Formula = (store as ComputedColumn)?.Formula
        });
    }

    /// <summary>Records insertion of a data column by name. No-op when undoing or when the column does not exist in the store.</summary>
    public void RecordInsertColumn(string columnName)
    {
        if (_isUndoRedo) return;
        if (!_store.ContainsColumn(columnName)) return;

        int idx = _store.GetColumnIndex(columnName);
        var store = _store.GetColumnStoreInternal(columnName);
        PushOp(new InsertColumnOp
        {
            ColIndex = idx,
            ColName = columnName,
            ColType = store.ElementType,
            ColMetadata = store.Metadata.Clone(),
            DefaultValue = store.DefaultValue,
            CellValues = store.GetSnapshot()
        });
    }

    /// <summary>Records a column rename. No-op when undoing or when either name is empty, equal, or the source column is missing.</summary>
    public void RecordRenameColumn(string oldName, string newName)
    {
        if (_isUndoRedo) return;
        if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) return;
        // Renaming a column to its own name is not recorded, because it would produce an op whose
        // Undo and Redo do nothing.
        if (oldName == newName) return;
        if (!_store.ContainsColumn(oldName)) return;

        PushOp(new RenameColumnOp { OldName = oldName, NewName = newName });
    }

    /// <summary>Records the addition of a computed column with the given formula. No-op when undoing, when the column name is empty or when the formula is null.</summary>
    public void RecordAddComputedColumn(string columnName, string formula)
    {
        if (_isUndoRedo) return;
        if (string.IsNullOrEmpty(columnName) || formula == null) return;

        PushOp(new AddComputedColumnOp { ColName = columnName, Formula = formula });
    }

    /// <summary>Records a numeric format change for a column. No-op while undoing or when the column name is empty.</summary>
    public void RecordColumnFormatChange(string columnName,
        Enums.NumericFormat oldFormat, Enums.NumericFormat newFormat)
    {
        if (_isUndoRedo) return;
        if (string.IsNullOrEmpty(columnName)) return;
        PushOp(new ColumnFormatChangeOp
        {
            ColName = columnName,
            OldFormat = oldFormat,
            NewFormat = newFormat
        });
    }

    /// <summary>Records a visibility change for a column. No-op while undoing or when the column name is empty.</summary>
    public void RecordColumnHiddenChange(string columnName, bool oldHidden, bool newHidden)
    {
        if (_isUndoRedo) return;
        if (string.IsNullOrEmpty(columnName)) return;
        PushOp(new ColumnHiddenChangeOp
        {
            ColName = columnName,
            OldHidden = oldHidden,
            NewHidden = newHidden
        });
    }

    /// <summary>Records a column ordinal (position) change. No-op while undoing, when the column name is empty, or when the ordinal is unchanged.</summary>
    public void RecordColumnOrdinalChange(string columnName, int oldOrdinal, int newOrdinal)
    {
        if (_isUndoRedo) return;
        // An unchanged ordinal is not recorded, so it does not consume a stack slot.
        if (string.IsNullOrEmpty(columnName) || oldOrdinal == newOrdinal) return;
        PushOp(new ColumnOrdinalChangeOp
        {
            ColName = columnName,
            OldOrdinal = oldOrdinal,
            NewOrdinal = newOrdinal
        });
    }

    /// <summary>Records a change to the column's metadata default value. No-op while undoing or when the column name is empty.</summary>
    public void RecordColumnDefaultValueChange(string columnName, object? oldValue, object? newValue)
    {
        if (_isUndoRedo) return;
        if (string.IsNullOrEmpty(columnName)) return;
        PushOp(new ColumnDefaultValueChangeOp
        {
            ColName = columnName,
            OldValue = oldValue,
            NewValue = newValue
        });
    }

    /// <summary>Records a column preprocessing-pipeline change. No-op while undoing or when the column name is empty.</summary>
    public void RecordPreprocessingPipelineChange(string columnName,
                                                  IReadOnlyList<PreprocessingStep>? oldPipeline,
                                                  IReadOnlyList<PreprocessingStep>? newPipeline)
    {
        if (_isUndoRedo) return;
        if (string.IsNullOrEmpty(columnName)) return;
        PushOp(new PreprocessingPipelineChangeOp
        {
            ColName = columnName,
            OldPipeline = oldPipeline == null ? null : new List<PreprocessingStep>(oldPipeline),
            NewPipeline = newPipeline == null ? null : new List<PreprocessingStep>(newPipeline)
        });
    }

    /// <summary>Records a column type change without a value snapshot. No-op while undoing.</summary>
    public void RecordColumnTypeChange(string columnName, string oldType, string newType)
    {
        RecordColumnTypeChange(columnName, oldType, newType, null);
    }

    internal void RecordColumnTypeChange(string columnName, string oldType, string newType, object?[]? originalValues, ColumnMetadata? originalMetadata = null)
    {
        if (_isUndoRedo) return;
        PushOp(new ColumnTypeChangeOp
        {
            ColName = columnName,
            OldType = oldType,
            NewType = newType,
            OriginalValues = originalValues,
            OriginalMetadata = originalMetadata?.Clone()
        });
    }

    internal void RecordRowSidecarPermutation(int[] originalIndices)
    {
        if (_isUndoRedo) return;
        // An empty or null permutation has nothing to undo and is not recorded.
        if (originalIndices == null || originalIndices.Length == 0) return;
        // The array is cloned so that later changes to the caller's array cannot alter the
        // recorded permutation.
        PushOp(new RowSidecarPermutationOp { OriginalIndices = (int[])originalIndices.Clone() });
    }

    /// <summary>Records a column unit change. No-op while undoing.</summary>
    public void RecordColumnUnitChange(string columnName, string? oldUnit, string? newUnit)
    {
        if (_isUndoRedo) return;
        PushOp(new ColumnUnitChangeOp
        {
            ColName = columnName,
            OldUnit = oldUnit,
            NewUnit = newUnit
        });
    }

    /// <summary>
    /// Records a ColumnMetadata change as a single op carrying full before/after snapshots. No-op
    /// while undoing, when the column name is empty or when either snapshot is null.
    /// </summary>
    public void RecordColumnMetadataChange(string columnName, ColumnMetadata oldMetadata, ColumnMetadata newMetadata)
    {
        if (_isUndoRedo) return;
        if (string.IsNullOrEmpty(columnName) || oldMetadata == null || newMetadata == null) return;
        PushOp(new ColumnMetadataChangeOp
        {
            ColName = columnName,
            OldMetadata = oldMetadata.Clone(),
            NewMetadata = newMetadata.Clone()
        });
    }

    /// <summary>Records a cell exclusion change. No-op while undoing.</summary>
    public void RecordExclusionChange(int rowIndex, string columnName, bool oldExcluded, bool newExcluded)
    {
        if (_isUndoRedo) return;
        PushOp(new ExclusionChangeOp
        {
            RowIndex = rowIndex,
            ColName = columnName,
            OldExcluded = oldExcluded,
            NewExcluded = newExcluded
        });
    }

    /// <summary>Records a row/cell color change. No-op while undoing.</summary>
    public void RecordColorChange(int rowIndex, string? columnName, string? oldColor, string? newColor)
    {
        if (_isUndoRedo) return;
        PushOp(new ColorChangeOp
        {
            RowIndex = rowIndex,
            ColName = columnName!,
            OldColor = oldColor,
            NewColor = newColor
        });
    }

    /// <summary>Records a row/cell marker change. No-op while undoing.</summary>
    public void RecordMarkerChange(int rowIndex, string? columnName, MarkerShape oldMarker, MarkerShape newMarker)
    {
        if (_isUndoRedo) return;
        PushOp(new MarkerChangeOp
        {
            RowIndex = rowIndex,
            ColName = columnName!,
            OldMarker = oldMarker,
            NewMarker = newMarker
        });
    }

    /// <summary>Records a full-table clear by snapshotting all columns, rows, and sidecar metadata. No-op while undoing.</summary>
    public void RecordClearTable()
    {
        if (_isUndoRedo) return;
        PushOp(new ClearTableOp
        {
            Columns = _store.GetColumnSnapshots(),
            RowData = _store.GetAllRowSnapshots(),
            Sidecar = _store.GetSidecarSnapshot()
        });
    }

    #endregion

    #region Internal Helpers

    private void PushOp(IUndoOperation op)
    {
        if (_currentBatch != null)
        {
            _currentBatch.Add(op);
        }
        else
        {
            // A lone op outside a batch is wrapped as a one-op batch and takes a full slot. Any
            // new recorded change invalidates the redo history.
            PushBounded(_undoStack, new List<IUndoOperation> { op });
            _redoStack.Clear();
        }
    }

    /// <summary>
    /// Adds a batch to the top of a bounded stack and drops excess entries from the bottom so the stack
    /// never holds more than <see cref="_maxStackSize"/> batches. Pairs with the O(1) <c>PopTop</c>
    /// helper so the per-op stack overhead is constant, independent of cap size.
    /// </summary>
    private void PushBounded(LinkedList<List<IUndoOperation>> stack, List<IUndoOperation> batch)
    {
        // New batches go on the tail and the oldest falls off the head, so with a cap of 3 and
        // batches A, B, C on the stack, pushing D leaves B, C, D. The loop runs at most once per
        // push because the count can exceed the cap by one only.
        stack.AddLast(batch);
        while (stack.Count > _maxStackSize)
        {
            stack.RemoveFirst();
        }
    }

    private static List<IUndoOperation> PopTop(LinkedList<List<IUndoOperation>> stack)
    {
        // Callers check Count first. On an empty stack, Last would be null.
        var batch = stack.Last!.Value;
        stack.RemoveLast();
        return batch;
    }

    #endregion
}
