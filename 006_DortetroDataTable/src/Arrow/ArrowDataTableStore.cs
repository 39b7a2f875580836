/*
 * Stores a table as a list of typed columns plus a name-to-position index, with one row count that
 * columns are padded or grown to match. Beside the columns it keeps sidecar state keyed by row
 * index: exclusions, colors and markers, some of it per row and some per column name. It also
 * keeps recodings and preprocessing pipelines keyed by column name. Row inserts, deletes and
 * reorders shift or permute that sidecar state so it stays with its rows. Most public mutators
 * record an entry with the undo/redo manager and then call OnDataChanged, which invalidates
 * computed columns and raises DataChanged unless a bulk load is open. The internal methods ending
 * in Direct are unrecorded bodies for the manager to replay, and the snapshot helpers let it
 * capture and rebuild the whole table.
 */
using Dortetro.Analysis.Formulas;
using Dortetro.DataTable.Enums;
using Dortetro.DataTable.Preprocessing;
using Dortetro.DataTable.Recoding;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dortetro.DataTable.Arrow
{
    /// <summary>
    /// In-memory <see cref="IDataStore"/> backed by per-column CLR arrays. Covers structure mutations,
    /// type/unit/format, row and cell reads, marked state (exclusion + visual), preprocessing pipelines,
    /// column recodings, computed (formula) columns and snapshot-based undo/redo.
    /// </summary>
    public class ArrowDataTableStore : IDataStore
    {
        /// <summary>
        /// Authoritative number of rows. Row operations change it together with every column's
        /// length, and range checks throughout the class compare against it rather than against any
        /// single column.
        /// </summary>
        private int _rowCount;
        /// <summary>
        /// Tables with more rows than this are sampled for type detection rather than scanned in
        /// full. The sample uses evenly spaced row positions.
        /// </summary>
        private const int TypeDetectionSampleSize = 1000;
        /// <summary>
        /// Created on first use by GetColumnContext and then reused for every computed-column
        /// evaluation. Clear does not reset it.
        /// </summary>
        private DataStoreColumnContext _columnContext;
        private readonly List<TypedColumn> _columns = new();
        /// <summary>
        /// Maps a column name to its position in _columns. The comparison is ordinal, so names that
        /// differ only in case are distinct columns. Any change to positions, such as a move,
        /// removal or insertion, must be followed by RebuildColumnIndex, or name lookups return the
        /// wrong column.
        /// </summary>
        private readonly Dictionary<string, int> _columnIndex = new(StringComparer.Ordinal);
        /// <summary>
        /// Zero-based indices of rows excluded as a whole. ShiftRowIndicesAfterInsert,
        /// ShiftRowIndicesAfterDelete and PermuteRowSidecarDirect rewrite these entries so each
        /// index stays on its row.
        /// </summary>
        private readonly HashSet<int> _excludedRows = new();
        /// <summary>
        /// Row index to color string. A row without an entry has no color; clearing a color removes
        /// the entry rather than storing null.
        /// </summary>
        private readonly Dictionary<int, string> _rowColors = new();
        private readonly Dictionary<int, MarkerShape> _rowMarkers = new();
        /// <summary>
        /// Column name, then row index, to color string. The inner dictionary is created lazily by
        /// ApplyCellColor. When a color is cleared the inner entry is removed, but the outer
        /// dictionary for that column is kept.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, string>> _cellColors = new();
        private readonly Dictionary<string, Dictionary<int, MarkerShape>> _cellMarkers = new();
        /// <summary>
        /// Column name to the set of row indices excluded only in that column.
        /// IsEffectivelyExcluded combines these with _excludedRows.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _excludedCells = new();
        /// <summary>
        /// Keyed by the output column's name with an ordinal comparer. RenameColumn moves the entry
        /// to the new name, and PurgeColumnKeyedState drops it.
        /// </summary>
        private readonly Dictionary<string, RecodingDefinition> _columnRecodings =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Only the names registered by the Ensure methods are kept here. No TypedColumn is created
        /// for them.
        /// </summary>
        private readonly HashSet<string> _registeredHiddenColumns = new();
        /// <summary>Unique identifier of this store instance.</summary>
        public Guid SourceStoreId { get; } = Guid.NewGuid();
        /// <summary>
        /// Column name to its ordered list of steps. SetPreprocessingPipelineDirect never stores an
        /// empty list: it removes the key instead, so the key set lists only columns that have
        /// steps.
        /// </summary>
        private readonly Dictionary<string, List<PreprocessingStep>> _preprocessingPipelines =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Receives this store in the constructor and calls back into the internal Direct and
        /// snapshot methods to apply undo and redo.
        /// </summary>
        private readonly ArrowUndoRedoManager _undoRedo;

        public ArrowDataTableStore()
        {
            // The manager is built in the constructor so recording calls made by any later mutator
            // have a target.
            _undoRedo = new ArrowUndoRedoManager(this);
        }

        /// <summary>Rows excluded from analysis.</summary>
        public IReadOnlySet<int> ExcludedRows => _excludedRows;
        /// <summary>Per-column sets of excluded cells.</summary>
        public IReadOnlyDictionary<string, HashSet<int>> ExcludedCells => _excludedCells;
        /// <summary>Recoding definitions keyed by output column name.</summary>
        public IReadOnlyDictionary<string, RecodingDefinition> ColumnRecodings => _columnRecodings;

        /// <summary>Mirrors DataTableStore.GetColumnRecoding.</summary>
        public RecodingDefinition GetColumnRecoding(string columnName)
            => _columnRecodings.TryGetValue(columnName, out var d) ? d : null;

        /// <summary>Mirrors DataTableStore.SetColumnRecoding.</summary>
        public void SetColumnRecoding(string columnName, RecodingDefinition definition)
        {
            // A null or empty name, or a null definition, is ignored without error. Callers cannot
            // tell whether the definition was stored.
            if (string.IsNullOrEmpty(columnName) || definition == null) return;
            _columnRecodings[columnName] = definition;
        }

        /// <summary>Mirrors DataTableStore.RemoveColumnRecoding.</summary>
        public bool RemoveColumnRecoding(string columnName)
            => _columnRecodings.Remove(columnName);

        /// <summary>
        /// Mirrors DataTableStore.MaterializeColumnRecoding: applies the recoding pipeline to its source column and
        /// appends (or replaces) the result column as ordinary physical data.
        /// </summary>
        public bool MaterializeColumnRecoding(string outputColumnName)
        {
            // Each failed precondition returns false without changing anything: no definition for
            // the output name, a definition with no source column, or a source column that no
            // longer exists.
            if (!_columnRecodings.TryGetValue(outputColumnName, out var def)) return false;
            if (string.IsNullOrEmpty(def.SourceColumnName)) return false;
            if (!_columnIndex.ContainsKey(def.SourceColumnName)) return false;

            Recoding.RecodingKind kind;
            string[] labels;
            double[] code;
            // The source column's declared data type picks the input form for
            // RecodingEngine.Apply: a double vector for Numerical, a string vector otherwise. Both
            // calls return the result kind, per-row labels and per-row numeric codes.
            if (GetColumnMetadata(def.SourceColumnName).DataType == Enums.ColumnDataTypes.Numerical)
            {
                // Reads through GetValue, so a computed source is refreshed first. Exclusions are
                // not masked here, so every row feeds the recoding.
                var src = GetRawNumericVector(def.SourceColumnName);
                if (src == null) return false;
                (kind, labels, code) = Recoding.RecodingEngine.Apply(src, def.Pipeline);
            }
            else
            {
                var src = GetRawCategoricalVector(def.SourceColumnName);
                if (src == null) return false;
                (kind, labels, code) = Recoding.RecodingEngine.Apply(src, def.Pipeline);
            }

            // -1 stands for "no output column yet". The checks below may also reset it to -1.
            var existing = _columnIndex.TryGetValue(outputColumnName, out var existingIdx) ? existingIdx : -1;
            if (existing >= 0)
            {
                // An existing output column is overwritten in place when its physical kind matches
                // the result; otherwise it is removed and appended again.
                var existingMeta = GetColumnMetadata(outputColumnName);
                // Example: the output column exists as Categorical and the recoding now yields
                // Numeric. wantNumerical is true and isNumericPhysical is false, so the column is
                // removed and then created again as a double column.
                bool wantNumerical = kind == Recoding.RecodingKind.Numeric;
                bool isNumericPhysical = existingMeta?.DataType == Enums.ColumnDataTypes.Numerical;
                if (wantNumerical != isNumericPhysical)
                {
                    RemoveColumn(outputColumnName);
                    existing = -1;
                }
            }

            // A new output column is appended at the end of the table with default metadata of the
            // matching type. AddColumn may add a suffix if the name is taken; here the name was
            // checked to be absent just before.
            if (existing < 0)
            {
                existing = kind == Recoding.RecodingKind.Numeric
                    ? AddColumn(outputColumnName, typeof(double),
                        new ColumnMetadata { DataType = Enums.ColumnDataTypes.Numerical })
                    : AddColumn(outputColumnName, typeof(string),
                        new ColumnMetadata { DataType = Enums.ColumnDataTypes.Categorical });
            }

            // Writes go through the public SetValue. For a column that is not hidden, each write
            // is recorded as a cell change and raises DataChanged, so a table of N rows produces N
            // recorded edits.
            for (int r = 0; r < _rowCount; r++)
            {
                if (kind == Recoding.RecodingKind.Numeric)
                {
                    // If the engine returns fewer codes than there are rows, the missing rows get
                    // NaN. For example, with 5 rows and 3 codes, rows 3 and 4 become NaN.
                    double d = r < code.Length ? code[r] : double.NaN;
                    SetValue(r, existing, d);
                }
                else
                {
                    string s = r < labels.Length ? labels[r] : null;
                    // Rows with no label, either past the end of the array or null, are written as
                    // empty strings, never null.
                    SetValue(r, existing, s ?? string.Empty);
                }
            }

            // The definition is marked materialized only after every row has been written. The
            // final OnDataChanged notifies listeners once more after the per-cell notifications.
            def.Materialized = true;
            OnDataChanged();
            return true;
        }

        /// <summary>
        /// Builds a full-length vector with no exclusion masking, unlike GetNumericVector. It
        /// converts by type: null and DBNull become NaN, int and long are widened, and anything
        /// else is parsed from its string form, which gives NaN if parsing fails.
        /// </summary>
        private double[] GetRawNumericVector(string columnName)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return null;
            var result = new double[_rowCount];
            for (int r = 0; r < _rowCount; r++)
            {
                var v = GetValue(r, idx);
                if (v == null || v == DBNull.Value) result[r] = double.NaN;
                else if (v is double d) result[r] = d;
                else if (v is int iv) result[r] = iv;
                else if (v is long lv) result[r] = lv;
                else result[r] = RobustDoubleParser.ParseOrNaN(v.ToString());
            }
            return result;
        }

        /// <summary>
        /// Raw string form of each row: null stays null and other values use ToString. Excluded
        /// rows and cells are included.
        /// </summary>
        private string[] GetRawCategoricalVector(string columnName)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return null;
            var result = new string[_rowCount];
            for (int r = 0; r < _rowCount; r++)
                result[r] = GetValue(r, idx)?.ToString();
            return result;
        }

        /// <summary>Number of columns.</summary>
        public int ColumnCount => _columns.Count;
        /// <summary>Number of rows.</summary>
        public int RowCount => _rowCount;


        /// <summary>Raised after mutating operations, except while bulk loading.
        /// Mirrors DataTableStore.DataChanged.</summary>
        public event EventHandler DataChanged;

        /// <summary>Raised after row or cell colors change (per-store tinting refresh).</summary>
        public event EventHandler CellColorsChanged;

        /// <summary>Static counterpart of <see cref="CellColorsChanged"/>, raised for every store.</summary>
        public static event EventHandler AnyCellColorsChanged;

        /// <summary>
        /// Raises both the per-store event and the static event that covers all stores. Inside a
        /// color batch it only sets a pending flag, so many color edits produce one notification.
        /// </summary>
        private void RaiseColorsChanged()
        {
            if (_suppressColorEvents)
            {
                _colorEventPending = true;   // one coalesced refresh at EndColorBatch
                return;
            }
            // Subscribers to CellColorsChanged are notified before subscribers to the static
            // AnyCellColorsChanged.
            CellColorsChanged?.Invoke(this, EventArgs.Empty);
            AnyCellColorsChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// While this flag is true, OnDataChanged does nothing: computed columns are not
        /// invalidated and DataChanged is not raised. EndBulkLoad clears it and then raises once.
        /// </summary>
        private bool _bulkLoading;
        /// <summary>
        /// Set by BeginColorBatch. RaiseColorsChanged checks it.
        /// </summary>
        private bool _suppressColorEvents;
        /// <summary>
        /// Records that at least one color change happened while events were suppressed. However
        /// many changes there were, EndColorBatch raises at most once.
        /// </summary>
        private bool _colorEventPending;

        /// <summary>Mirrors DataTableStore.BeginColorBatch.</summary>
        public void BeginColorBatch() => _suppressColorEvents = true;
        /// <summary>Mirrors DataTableStore.EndColorBatch.</summary>
        public void EndColorBatch()
        {
            // The suppression flag must be cleared before the pending check. Otherwise the
            // RaiseColorsChanged call below would see suppression still on and only set the
            // pending flag again.
            _suppressColorEvents = false;
            // Nothing is raised if no color change happened during the batch.
            if (_colorEventPending) { _colorEventPending = false; RaiseColorsChanged(); }
        }

        // ---- undo/redo ----

        /// <summary>Opens an undo batch — see ArrowUndoRedoManager.</summary>
        public void BeginUndoBatch() => _undoRedo.BeginBatch();
        /// <summary>Closes the current undo batch (becomes undoable as one entry).</summary>
        public void EndUndoBatch() => _undoRedo.EndBatch();
        /// <summary>Runs <paramref name="action"/> inside one undo batch.</summary>
        public void RunInUndoBatch(Action action) => _undoRedo.RunInBatch(action);

        /// <summary>Whether an undo step is available.</summary>
        public bool CanUndo => _undoRedo.CanUndo;
        public bool CanRedo => _undoRedo.CanRedo;

        /// <summary>Undoes the last operation (snapshot-based) and raises DataChanged.</summary>
        public void Undo()
        {
            // The manager's restore paths use the unrecorded Direct helpers, and most of them do
            // not notify. Raising here once after the step gives listeners and computed columns a
            // single refresh.
            _undoRedo.Undo();
            OnDataChanged();
        }

        /// <summary>Redoes the last undone operation and raises DataChanged.</summary>
        public void Redo()
        {
            // Same as Undo: one notification after the manager has reapplied the step.
            _undoRedo.Redo();
            OnDataChanged();
        }

        /// <summary>Records a row deletion so it can be undone.</summary>
        public void RecordDeleteRow(int rowIndex) => _undoRedo.RecordDeleteRow(rowIndex);

        /// <summary>Records a row insertion so it can be undone.</summary>
        public void RecordInsertRow(int rowIndex) => _undoRedo.RecordInsertRow(rowIndex);

        /// <summary>Records a column deletion so it can be undone.</summary>
        public void RecordDeleteColumn(string columnName) => _undoRedo.RecordDeleteColumn(columnName);

        /// <summary>Records a column insertion so it can be undone.</summary>
        public void RecordInsertColumn(string columnName) => _undoRedo.RecordInsertColumn(columnName);

        /// <summary>Records a column rename so it can be undone.</summary>
        public void RecordRenameColumn(string oldName, string newName) => _undoRedo.RecordRenameColumn(oldName, newName);

        /// <summary>Records a computed-column creation so it can be undone.</summary>
        public void RecordAddComputedColumn(string columnName, string formula) => _undoRedo.RecordAddComputedColumn(columnName, formula);

        /// <summary>Records a column data-type change so it can be undone.</summary>
        public void RecordColumnTypeChange(string columnName, string oldType, string newType) => _undoRedo.RecordColumnTypeChange(columnName, oldType, newType);

        /// <summary>Records a header-unit change so it can be undone.</summary>
        public void RecordColumnUnitChange(string columnName, string oldUnit, string newUnit) => _undoRedo.RecordColumnUnitChange(columnName, oldUnit, newUnit);

        /// <summary>Records a (row or cell) exclusion change so it can be undone.</summary>
        public void RecordExclusionChange(int rowIndex, string columnName, bool oldExcluded, bool newExcluded) => _undoRedo.RecordExclusionChange(rowIndex, columnName, oldExcluded, newExcluded);

        /// <summary>Records a column-metadata replacement so it can be undone.</summary>
        public void RecordColumnMetadataChange(string columnName, ColumnMetadata oldMetadata, ColumnMetadata newMetadata) => _undoRedo.RecordColumnMetadataChange(columnName, oldMetadata, newMetadata);

        /// <summary>Records a CLEAR-operation checkpoint so it can be undone.</summary>
        public void RecordClearTable() => _undoRedo.RecordClearTable();

        /// <summary>Creates an empty typed column: numerical for numeric CLR types, or for a non-object
        /// type whose metadata says numerical; categorical otherwise.</summary>
        private static TypedColumn CreateColumn(string name, Type clrType, ColumnMetadata metadata = null)
        {
            // Callers may pass no metadata. A fresh default instance is then used, and its
            // DataType decides only the numeric-flag branch below.
            metadata ??= new ColumnMetadata();
            // Numeric CLR types always give a numerical column. Any other type gives one only when
            // the metadata says Numerical, and typeof(object) never does. For example,
            // typeof(string) with Numerical metadata gives a NumericColumn, while typeof(object)
            // with the same metadata gives a CategoricalColumn.
            bool numeric = clrType == typeof(double) || clrType == typeof(int) || clrType == typeof(long) ||
                           clrType == typeof(float) || clrType == typeof(decimal) ||
                           (clrType != typeof(object) && metadata.DataType == Enums.ColumnDataTypes.Numerical);
            if (numeric)
                return new NumericColumn(name, 0, metadata) { DefaultValue = null };
            return new CategoricalColumn(name, 0, metadata) { DefaultValue = null };
        }

        /// <summary>Appends a typed column to the end; returns its new column index.</summary>
        public int AddColumn(string name, Type clrType, bool allowDBNull = true)
        {
            // The name is made unique first. Sidecar purging, the index entry and the undo record
            // all use the final name, possibly with a suffix, and the method returns the position
            // of that column.
            name = EnsureUniqueColumnName(name);
            // Cell colors, markers and exclusions left under this name by a removed column are
            // dropped, so the new column starts clean. Recodings and preprocessing pipelines under
            // the name are kept.
            PurgeCellLevelState(name);
            var col = CreateColumn(name, clrType);
            // Padding to the current row count keeps every column the same length. Otherwise
            // values added by a later AddRow would land at the wrong row index in this column.
            col.PadTo(_rowCount);
            _columns.Add(col);
            _columnIndex[name] = _columns.Count - 1;
            // This overload records the insertion whether or not the column is hidden. The
            // metadata overload below skips recording for hidden columns.
            RecordInsertColumn(name);
            OnDataChanged();
            return _columns.Count - 1;
        }

        /// <summary>Appends a typed column with pre-set metadata; returns its new column index.</summary>
        public int AddColumn(string name, Type clrType, ColumnMetadata metadata, bool allowDBNull = true)
        {
            name = EnsureUniqueColumnName(name);
            PurgeCellLevelState(name);
            var col = CreateColumn(name, clrType, metadata);
            // IsHidden is set from the metadata's Hidden flag so the two agree from the start.
            // SetColumnHidden later keeps them in step.
            if (metadata.Hidden)
                col.IsHidden = true;
            // Arrive padded to the current row count: the column holds its default/null for every
            // existing row (an unpadded early return would leave it short and shift every later
            // column's appended values up into the wrong rows).
            col.PadTo(_rowCount);
            _columns.Add(col);
            _columnIndex[name] = _columns.Count - 1;
            // Hidden columns are added without an undo entry, matching how RemoveColumn,
            // RenameColumn and SetValue skip recording for them.
            if (!metadata.Hidden)
                RecordInsertColumn(name);
            OnDataChanged();
            return _columns.Count - 1;
        }

        /// <summary>Physically reorders the named column to <paramref name="ordinal"/>
        /// (clamped; insertion semantics — remaining columns shift to keep contiguity), as one
        /// undoable operation (a column move).</summary>
        public void SetColumnOrdinal(string columnName, int ordinal)
        {
            if (!_columnIndex.TryGetValue(columnName, out int from)) return;
            // Only the upper end is clamped. For example, with 5 columns, moving the column at 1
            // to ordinal 10 gives to = 4, so it moves to the end. A negative ordinal, or a target
            // equal to the current position, returns without recording anything.
            int to = Math.Min(ordinal, _columns.Count - 1);
            if (to < 0 || to == from) return;
            // The move is recorded before it is applied, with the resolved positions. The Direct
            // call then repeats the same clamp on the raw ordinal and gets the same target.
            _undoRedo.RecordColumnOrdinalChange(columnName, from, to);
            SetColumnOrdinalDirect(columnName, ordinal);
        }

        /// <summary>Undo/redo-internal reorder by name: unrecorded, identity by NAME. Every sidecar
        /// dictionary in this store is column-name-keyed, so none are remapped.</summary>
        internal void SetColumnOrdinalDirect(string columnName, int ordinal)
        {
            if (!_columnIndex.TryGetValue(columnName, out int from)) return;
            int to = Math.Min(ordinal, _columns.Count - 1);
            if (to < 0 || to == from) return;
            // The column is removed and then inserted. Columns between the two positions shift by
            // one toward the old slot, so after moving from 1 to 4 the columns formerly at 2, 3
            // and 4 sit at 1, 2 and 3.
            var col = _columns[from];
            _columns.RemoveAt(from);
            _columns.Insert(to, col);
            // Every position between the source and the target changed, so the whole index is
            // rebuilt.
            RebuildColumnIndex();
            OnDataChanged();
        }

        /// <summary>Removes the named column. Recorded in undo history.</summary>
        public void RemoveColumn(string columnName)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            // The deletion is recorded only for a visible column, judged by Metadata.Hidden, and
            // before the column leaves the list, while its data can still be captured.
            if (!_columns[idx].Metadata.Hidden)
                _undoRedo.RecordDeleteColumn(columnName);
            // Sidecar state under this name is not dropped here. AddColumn, AddComputedColumn and
            // RenameColumn purge it when the name is reused.
            _columns.RemoveAt(idx);
            _columnIndex.Remove(columnName);
            // Columns after the removed one move down by one position, so their index entries must
            // be rewritten.
            RebuildColumnIndex();
            OnDataChanged();
        }

        /// <summary>Renames the named column. Recorded in undo history.</summary>
        public void RenameColumn(string oldName, string newName)
        {
            if (!_columnIndex.TryGetValue(oldName, out int idx)) return;
            // An empty new name, or the same name, is a no-op. Neither is recorded.
            if (string.IsNullOrEmpty(newName) || oldName == newName) return;
            if (_columnIndex.ContainsKey(newName)) return; // name taken — rename refused; callers pre-resolve

            // The rename is recorded before it is applied, and only for visible columns.
            if (!_columns[idx].Metadata.Hidden)
                _undoRedo.RecordRenameColumn(oldName, newName);
            // The column object, the index entry and every name-keyed sidecar must change
            // together. If one is missed, later lookups by the new name miss the column's colors,
            // exclusions, recodings or pipeline.
            _columns[idx].Name = newName;
            _columnIndex.Remove(oldName);
            _columnIndex[newName] = idx;
            RemapColumnKeyedState(oldName, newName);
            OnDataChanged();
        }

        /// <summary>Carries cell-level + column-kind recoding sidecar state from the old column name to the new one.</summary>
        private void RemapColumnKeyedState(string oldName, string newName)
        {
            // State left under the new name by a column removed earlier is dropped first. Without
            // this, MoveKey would overwrite only the dictionaries that the old name has entries
            // in, and the other stale entries would attach to this column.
            PurgeColumnKeyedState(newName);
            MoveKey(_cellColors, oldName, newName);
            MoveKey(_cellMarkers, oldName, newName);
            MoveKey(_excludedCells, oldName, newName);
            MoveKey(_columnRecodings, oldName, newName);
            MoveKey(_preprocessingPipelines, oldName, newName);
        }

        /// <summary>Drops ALL column-keyed sidecar state for <paramref name="name"/> (cell-level + recodings + preprocessing), so a fresh column born with that name inherits none of a removed one's state.</summary>
        private void PurgeColumnKeyedState(string name)
        {
            // Unlike PurgeCellLevelState on its own, this also drops the recoding and the
            // preprocessing pipeline stored under the name.
            PurgeCellLevelState(name);
            _columnRecodings.Remove(name);
            _preprocessingPipelines.Remove(name);
        }

        private void PurgeCellLevelState(string name)
        {
            _cellColors.Remove(name);
            _cellMarkers.Remove(name);
            _excludedCells.Remove(name);
        }

        /// <summary>
        /// Moves the value only if the old key exists. If the new key already holds something and
        /// the old key has a value, the old value replaces it.
        /// </summary>
        private static void MoveKey<T>(Dictionary<string, T> map, string oldName, string newName)
        {
            if (map.TryGetValue(oldName, out var d))
            {
                map.Remove(oldName);
                map[newName] = d;
            }
        }

        /// <summary>Sets the column's default value (per-column).</summary>
        public void SetColumnDefaultValue(string columnName, object defaultValue)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            var old = _columns[idx].DefaultValue;
            // Equality uses object.Equals, so boxed values that are equal, such as two boxed 0.0
            // values, count as unchanged and are not recorded.
            if (!Equals(old, defaultValue))
                _undoRedo.RecordColumnDefaultValueChange(columnName, old, defaultValue);
            // The value is applied even when unchanged. Existing cells keep their values; only
            // rows added or inserted later use the new default. DataChanged is not raised.
            _columns[idx].DefaultValue = defaultValue;
        }

        /// <summary>Undo/redo-internal default-value restore: unrecorded, identity by NAME.</summary>
        internal void SetColumnDefaultValueDirect(string columnName, object defaultValue)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            _columns[idx].DefaultValue = defaultValue;
        }

        /// <summary>Adds a row of column default values; returns the new index.</summary>
        public int AddRow()
        {
            // Each column gets its own default, including hidden and computed columns, so every
            // column grows by one together with _rowCount.
            foreach (var col in _columns)
                col.AddBoxed(col.DefaultValue);
            _rowCount++;
            OnDataChanged();
            return _rowCount - 1;
        }

        /// <summary>Adds a row from boxed values (missing or null entries use column defaults); returns the new index.</summary>
        public int AddRow(object[] values)
        {
            // Values match columns by position, including hidden columns. Example: with 3 columns
            // and values {5, null}, column 0 gets 5, and columns 1 and 2 get their defaults
            // because one value is null and the other is missing. Extra values beyond the column
            // count are ignored.
            for (int i = 0; i < _columns.Count; i++)
            {
                if (i < values.Length && values[i] != null)
                    _columns[i].AddBoxed(values[i]);
                else
                    _columns[i].AddBoxed(_columns[i].DefaultValue);
            }
            _rowCount++;
            OnDataChanged();
            return _rowCount - 1;
        }

        /// <summary>Data type of the column at the index ("Numerical" or "Categorical").</summary>
        public string GetColumnType(int colIndex)
        {
            // An out-of-range index reports "Numerical" rather than failing. The by-name overload
            // does the same for an unknown name.
            if (colIndex < 0 || colIndex >= _columns.Count) return "Numerical";
            return _columns[colIndex].Metadata.DataType == Enums.ColumnDataTypes.Numerical
                ? "Numerical" : "Categorical";
        }

        /// <summary>Data type of the named column ("Numerical" or "Categorical").</summary>
        public string GetColumnType(string columnName)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return "Numerical";
            return _columns[idx].Metadata.DataType == Enums.ColumnDataTypes.Numerical
                ? "Numerical" : "Categorical";
        }

        /// <summary>Mirrors DataTableStore.SetColumnType.</summary>
        public void SetColumnType(int colIndex, string type)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return;
            var col = _columns[colIndex];
            string oldType = GetColumnType(colIndex);
            // Any text other than "Numerical", ignoring case, means Categorical. For example,
            // "numerical" gives Numerical, while "Date" or an empty string gives Categorical. A
            // null type throws at Equals.
            bool wantNumerical = type.Equals("Numerical", StringComparison.OrdinalIgnoreCase);
            var wanted = wantNumerical ? Enums.ColumnDataTypes.Numerical : Enums.ColumnDataTypes.Categorical;
            // Returns when the declared type already matches, so repeated calls record nothing.
            if (col.Metadata.DataType == wanted) return;

            // A physical rebuild is needed only when the backing class disagrees with the wanted
            // type. Otherwise only the metadata label changes and nothing is lost.
            bool physicalNeeded = wantNumerical && col is CategoricalColumn ||
                                  !wantNumerical && col is NumericColumn;
            // Raw values and metadata are captured before the conversion because it is lossy. The
            // undo entry can then rebuild the column through RestoreColumnTypePhysicalDirect
            // instead of converting back.
            object[] origValues = physicalNeeded ? col.GetSnapshot() : null;
            ColumnMetadata origMetadata = physicalNeeded ? col.Metadata.Clone() : null;

            // May replace the TypedColumn object at colIndex. Code holding the old col reference
            // must not use it after this point.
            ConvertColumnBacking(colIndex, wantNumerical, wanted);

            string newType = GetColumnType(colIndex);
            // The type is read again after conversion, and the change is recorded under the
            // column's current name only when the reported type actually differs.
            if (oldType != newType)
                _undoRedo.RecordColumnTypeChange(_columns[colIndex].Name, oldType, newType, origValues, origMetadata);
            OnDataChanged();
        }

        /// <summary>
        /// Converts the column's physical backing <em>and metadata</em> to the requested kind.
        /// NaN maps to an empty string and back; unparseable categorical→numerical entries become NaN,
        /// the lossy direction SetColumnType is warned against.
        /// </summary>
        private void ConvertColumnBacking(int colIndex, bool wantNumerical, Enums.ColumnDataTypes newDataType)
        {
            var col = _columns[colIndex];
            // Categorical to numerical. Each row is parsed with RobustDoubleParser; null or
            // unparseable strings become NaN. For example, "3" becomes 3.0, while "abc" and null
            // become NaN.
            if (wantNumerical && col is CategoricalColumn cat)
            {
                var converted = col.Metadata.Clone();
                converted.DataType = Enums.ColumnDataTypes.Numerical;
                var num = new NumericColumn(col.Name, _rowCount, converted)
                {
                    IsHidden = col.IsHidden,
                    DefaultValue = col.DefaultValue
                };
                // The loop is bounded by both the row count and the source length. A short source
                // leaves the rest for PadTo to fill.
                for (int r = 0; r < _rowCount && r < cat.Count; r++)
                {
                    var s = cat.Values[r];
                    if (s != null && RobustDoubleParser.TryParse(s, out double v))
                        num.Add(v);
                    else
                        num.Add(double.NaN);
                }
                // PadTo fills any rows the loop did not reach, so the new column is exactly
                // _rowCount long.
                num.PadTo(_rowCount);
                _columns[colIndex] = num;
                return;
            }
            // Numerical to categorical. NaN becomes an empty string and other numbers are
            // formatted with the invariant culture, so 2.5 becomes "2.5" whatever the user's
            // locale.
            if (!wantNumerical && col is NumericColumn n)
            {
                var converted = col.Metadata.Clone();
                converted.DataType = Enums.ColumnDataTypes.Categorical;
                var cc = new CategoricalColumn(col.Name, _rowCount, converted)
                {
                    IsHidden = col.IsHidden,
                    DefaultValue = col.DefaultValue
                };
                for (int r = 0; r < _rowCount && r < n.Count; r++)
                {
                    var d = n.Values[r];
                    cc.Add(double.IsNaN(d) ? "" : d.ToString(CultureInfo.InvariantCulture));
                }
                cc.PadTo(_rowCount);
                _columns[colIndex] = cc;
                return;
            }
            // Same physical class: just relabel the metadata.
            col.Metadata.DataType = newDataType;
        }

        /// <summary>Mirrors DataTableStore.GetColumnUnit.</summary>
        public string GetColumnUnit(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return string.Empty;
            return _columns[colIndex].Metadata.Unit ?? string.Empty;
        }

        /// <summary>Mirrors DataTableStore.SetColumnUnit.</summary>
        public void SetColumnUnit(int colIndex, string unit)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return;
            var col = _columns[colIndex];
            string old = GetColumnUnit(colIndex);
            // The unit is applied before the comparison, so an unchanged unit still raises
            // DataChanged but is not recorded.
            col.Metadata.Unit = unit;
            if (old != unit)
                RecordColumnUnitChange(col.Name, old, unit);
            OnDataChanged();
        }

        /// <summary>Display format for this numeric column.</summary>
        public NumericFormat GetColumnFormat(int colIndex)
        {
            // Out-of-range indices report NumericFormat.None.
            if (colIndex < 0 || colIndex >= _columns.Count) return NumericFormat.None;
            return _columns[colIndex].Metadata.Format;
        }

        /// <summary>See <see cref="GetColumnFormat"/>. Recorded for undo.</summary>
        public void SetColumnFormat(int colIndex, NumericFormat format)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return;
            var col = _columns[colIndex];
            var oldFormat = col.Metadata.Format;
            // Recorded by column name before the new format is applied, and only when it differs.
            if (oldFormat != format)
                _undoRedo.RecordColumnFormatChange(col.Name, oldFormat, format);
            col.Metadata.Format = format;
            OnDataChanged();
        }

        /// <summary>Undo/redo-internal format restore: unrecorded, identity by NAME (column may have moved).</summary>
        internal void SetColumnFormatDirect(string columnName, NumericFormat format)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            _columns[idx].Metadata.Format = format;
            OnDataChanged();
        }

        /// <summary>True when every cell of the column is empty/whitespace.</summary>
        public bool IsColumnEmpty(int colIndex)
        {
            // An out-of-range index counts as empty.
            if (colIndex < 0 || colIndex >= _columns.Count) return true;
            var col = _columns[colIndex];
            for (int r = 0; r < _rowCount; r++)
            {
                var v = col.GetBoxed(r);
                // Whitespace-only strings count as empty, just like null. Whatever a column
                // returns from GetBoxed is judged by its ToString text.
                if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                    return false;
            }
            return true;
        }

        /// <summary>True when every visible cell of the row is empty/whitespace.</summary>
        public bool IsRowEmpty(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return true;
            for (int c = 0; c < _columns.Count; c++)
            {
                var col = _columns[c];
                // Hidden columns are ignored, so a row whose only data sits in hidden columns
                // reports empty.
                if (col.IsHidden) continue;
                var v = col.GetBoxed(rowIndex);
                if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                    return false;
            }
            return true;
        }

        /// <summary>CLR element type of the column.</summary>
        public Type GetColumnClrType(int colIndex)
        {
            return _columns[colIndex].ElementType;
        }

        /// <summary>
        /// Re-detects every visible column's type from its data (mirrors DataTableStore.AutoDetectColumnTypes +
        /// DetectColumnType: 90% threshold, 1000-row sample over large tables). Columns may change physical
        /// class here (a string column of numbers becomes numerical). All changes form one undo batch.
        /// </summary>
        public void AutoDetectColumnTypes() => AutoDetectColumnTypes(null);

        /// <summary>Overload that leaves the named columns' types as they are.</summary>
        public void AutoDetectColumnTypes(IReadOnlyCollection<string> skipColumns)
        {
            // A null or empty skip list becomes null, so the check in the loop costs nothing.
            // Names are compared ordinally.
            var skip = skipColumns is { Count: > 0 }
                ? new HashSet<string>(skipColumns, StringComparer.Ordinal) : null;
            // Every SetColumnType call in the loop records into this one batch, so a single undo
            // restores all detected type changes.
            BeginUndoBatch();
            // Sampling applies only when there are more rows than TypeDetectionSampleSize. Smaller
            // tables are scanned in full.
            bool sample = _rowCount > TypeDetectionSampleSize;
            // SetColumnType can replace the column object at a position. The loop therefore walks
            // (index, column) pairs taken before any change and passes the index on.
            var snapshot = new List<(int Index, TypedColumn Column)>();
            for (int i = 0; i < _columns.Count; i++)
                snapshot.Add((i, _columns[i]));
            foreach (var (idx, col) in snapshot)
            {
                // Hidden columns and skipped names keep their current type.
                if (col.IsHidden) continue;
                if (skip?.Contains(col.Name) == true) continue;
                var values = new List<object>();
                if (sample)
                {
                    // Evenly spaced sample. Example with 2500 rows: step is 2.5, sample i reads
                    // row (int)(i*2.5), giving rows 0, 2, 5, 7, and so on, up to 2497 for i = 999.
                    // Math.Min keeps the last row in range.
                    double step = _rowCount / (double)TypeDetectionSampleSize;
                    for (int i = 0; i < TypeDetectionSampleSize; i++)
                    {
                        int r = Math.Min((int)(i * step), _rowCount - 1);
                        var v = col.GetBoxed(r);
                        if (v != null) values.Add(v);
                    }
                }
                else
                {
                    for (int r = 0; r < _rowCount; r++)
                    {
                        var v = col.GetBoxed(r);
                        if (v != null) values.Add(v);
                    }
                }
                // A column with no non-null values gives no evidence, so its type is left
                // unchanged.
                if (values.Count == 0) continue;
                var detected = DetectColumnType(values);
                string current = col.Metadata.DataType == Enums.ColumnDataTypes.Numerical
                    ? "Numerical" : "Categorical";
                // Detection returns the same strings GetColumnType produces, so equal strings mean
                // no change and nothing is recorded.
                if (current != detected)
                    SetColumnType(idx, detected);
            }
            EndUndoBatch();
        }

        private static string DetectColumnType(List<object> values)
        {
            int total = values.Count;
            int numericCount = 0;
            int dateCount = 0;
            string[] dateFormats = new[]
            {
                "yyyy-MM-dd", "dd.MM.yyyy", "MM/dd/yyyy", "dd/MM/yyyy", "yyyy-MM-dd HH:mm:ss",
                "dd.MM.yyyy HH:mm:ss", "MM/dd/yyyy HH:mm:ss", "dd-MMM-yyyy", "MMM dd, yyyy"
            };

            // At least 90% of the non-null values must be numeric. Example: 10 values give a
            // threshold of ceil(9.0) = 9, and 7 values give ceil(6.3) = 7, so every value must be
            // numeric.
            int threshold = (int)Math.Ceiling(total * 0.9);
            for (int i = 0; i < total; i++)
            {
                // Once the threshold is reached, the rest cannot change the outcome, so scanning
                // stops.
                if (numericCount >= threshold)
                    break;

                var v = values[i];
                string str = v.ToString().Trim();

                // Values that are already numeric count without parsing. This check runs before
                // the string test below.
                if (v is double || v is float || v is int || v is long || v is decimal)
                {
                    numericCount++;
                    continue;
                }

                if (v is DateTime)
                {
                    dateCount++;
                    continue;
                }

                // Strings count as numeric when RobustDoubleParser accepts their trimmed text.
                if (RobustDoubleParser.TryParse(str, out _))
                {
                    numericCount++;
                    continue;
                }

                // Stops early when even all the remaining values could not reach the threshold.
                // Example: 10 values, threshold 9, and the first two are non-numeric. At i = 1, 0
                // + 8 < 9, so the loop stops and the column is categorical.
                int remaining = total - i - 1;
                if (numericCount + remaining < threshold)
                    break;

                if (DateTime.TryParseExact(str, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ||
                    DateTime.TryParse(str, CultureInfo.CurrentCulture, DateTimeStyles.None, out _))
                {
                    dateCount++;
                }
            }

            double numericRatio = (double)numericCount / total;

            // If the scan stopped early at the threshold, numericCount equals it. For 10 values
            // that is 9/10 = 0.9, which meets the cutoff.
            return numericRatio >= 0.9
                ? Enums.ColumnDataTypes.Numerical.ToString()
                : Enums.ColumnDataTypes.Categorical.ToString();
        }

        /// <summary>
        /// Excel-style column letters for a zero-based column index: "A", ..., "Z", "AA", "AB", ...
        /// </summary>
        public static string GetExcelColumnReference(int colIndex)
        {
            // Bijective base 26. Example: index 27 gives 27 % 26 = 1, so "B", then n = 27/26 − 1 =
            // 0. Next, 0 % 26 = 0 prepends "A", and n becomes −1, giving "AB". A negative index
            // returns an empty string.
            string letter = "";
            int n = colIndex;
            while (n >= 0)
            {
                letter = (char)('A' + n % 26) + letter;
                n = n / 26 - 1;
            }
            return letter;
        }

        /// <summary>Formatted header strings of the visible, non-empty columns for export (mirrors DataTableStore).</summary>
        public List<string> GetFormattedHeaders()
        {
            var headers = new List<string>();
            for (int c = 0; c < _columns.Count; c++)
            {
                var col = _columns[c];
                // Hidden and empty columns are left out of the headers.
                if (col.IsHidden || IsColumnEmpty(c))
                    continue;
                // The letter comes from the physical position, counting the hidden and empty
                // columns that were left out. For example, if column 1 is hidden, the visible
                // columns at 0 and 2 get A and C.
                string reference = GetExcelColumnReference(c);
                string type = GetColumnType(c);
                headers.Add(new ColumnReference(reference, col.Name, type).ToFormattedHeader());
            }
            return headers;
        }

        /// <summary>True when any column name is empty (export validation).</summary>
        public bool HasEmptyColumnNames()
        {
            foreach (var col in _columns)
            {
                if (string.IsNullOrEmpty(col.Name))
                    return true;
            }
            return false;
        }


        /// <summary>Returns whether the row at <paramref name="rowIndex"/> is excluded.</summary>
        public bool IsRowExcluded(int rowIndex)
        {
            return _excludedRows.Contains(rowIndex);
        }

        /// <summary>Sets or clears the row exclusion flag. Registers undo/redo.</summary>
        public void SetRowExcluded(int rowIndex, bool excluded)
        {
            // No change means no undo entry and no DataChanged.
            bool wasExcluded = _excludedRows.Contains(rowIndex);
            if (wasExcluded == excluded) return;

            // The set changes before the record, and the record stores both the old and new flag
            // under a null column name, which means row level.
            if (excluded) _excludedRows.Add(rowIndex); else _excludedRows.Remove(rowIndex);
            RecordExclusionChange(rowIndex, null, wasExcluded, excluded);
            OnDataChanged();
        }

        /// <summary>Full row properties (exclusion, color, marker) at the given row index.</summary>
        public RowProperties GetRowProperties(int rowIndex)
        {
            // Reads the sidecar dictionaries directly. An unset color stays null and an unset
            // marker is None.
            var props = new RowProperties
            {
                IsExcluded = _excludedRows.Contains(rowIndex),
                Marker = _rowMarkers.TryGetValue(rowIndex, out var marker) ? marker : MarkerShape.None
            };
            if (_rowColors.TryGetValue(rowIndex, out string c))
                props.Color = c;
            return props;
        }

        /// <summary>Sets row properties (exclusion, color, marker) for the given row index.</summary>
        public void SetRowProperties(int rowIndex, RowProperties props)
        {
            // Each of the three setters below checks for change, records its own undo entry and
            // raises DataChanged separately. Only fields that differ produce entries.
            if (props == null || rowIndex < 0 || rowIndex >= _rowCount) return;
            SetRowExcluded(rowIndex, props.IsExcluded);
            SetRowColor(rowIndex, props.Color);
            SetRowMarker(rowIndex, props.Marker);
        }

        /// <summary>Returns the row color as an ARGB hex string, or null when unset.</summary>
        public string GetRowColor(int rowIndex)
        {
            return _rowColors.TryGetValue(rowIndex, out string color) ? color : null;
        }

        /// <summary>Sets or clears the row ARGB hex color. Registers undo/redo.</summary>
        public void SetRowColor(int rowIndex, string colorHex)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            string oldColor = GetRowColor(rowIndex);
            // Null, empty or whitespace input means "clear the color", so "  " and null both
            // remove it.
            string normalized = string.IsNullOrWhiteSpace(colorHex) ? null : colorHex;
            if (oldColor == normalized) return;

            // The change is applied, then recorded with the normalized old and new colors, then
            // announced through both DataChanged and the colors events.
            ApplyRowColor(rowIndex, normalized);
            _undoRedo.RecordColorChange(rowIndex, null, oldColor, normalized);
            OnDataChanged();
            RaiseColorsChanged();
        }

        /// <summary>
        /// Null removes the entry, so _rowColors never stores null.
        /// </summary>
        private void ApplyRowColor(int rowIndex, string colorHex)
        {
            if (colorHex == null)
                _rowColors.Remove(rowIndex);
            else
                _rowColors[rowIndex] = colorHex;
        }

        /// <summary>Returns the row marker shape, or <see cref="MarkerShape.None"/> when unset.</summary>
        public MarkerShape GetRowMarker(int rowIndex)
        {
            return _rowMarkers.TryGetValue(rowIndex, out var marker) ? marker : MarkerShape.None;
        }

        /// <summary>Sets or clears the row marker shape. Registers undo/redo.</summary>
        public void SetRowMarker(int rowIndex, MarkerShape marker)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            MarkerShape oldMarker = GetRowMarker(rowIndex);
            if (oldMarker == marker) return;

            ApplyRowMarker(rowIndex, marker);
            _undoRedo.RecordMarkerChange(rowIndex, null, oldMarker, marker);
            OnDataChanged();
        }

        private void ApplyRowMarker(int rowIndex, MarkerShape marker)
        {
            // None removes the entry, so only actual shapes are stored.
            if (marker == MarkerShape.None)
                _rowMarkers.Remove(rowIndex);
            else
                _rowMarkers[rowIndex] = marker;
        }

        /// <summary>Returns the cell color (ARGB hex), or null when the cell has no override.</summary>
        public string GetCellColor(int rowIndex, string columnName)
        {
            // Returns null both when the column has no color dictionary and when the row has no
            // entry.
            return _cellColors.TryGetValue(columnName, out var dict) && dict.TryGetValue(rowIndex, out string c) ? c : null;
        }

        /// <summary>Sets or clears the cell color (ARGB hex). Registers undo/redo.</summary>
        public void SetCellColor(int rowIndex, string columnName, string colorHex)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            string oldColor = GetCellColor(rowIndex, columnName);
            string normalized = string.IsNullOrWhiteSpace(colorHex) ? null : colorHex;
            if (oldColor == normalized) return;

            ApplyCellColor(rowIndex, columnName, normalized);
            _undoRedo.RecordColorChange(rowIndex, columnName, oldColor, normalized);
            OnDataChanged();
            RaiseColorsChanged();
        }

        private void ApplyCellColor(int rowIndex, string columnName, string colorHex)
        {
            if (colorHex == null)
            {
                if (_cellColors.TryGetValue(columnName, out var dict))
                    dict.Remove(rowIndex);
            }
            else
            {
                // The per-column dictionary is created on the first color set for that column.
                if (!_cellColors.TryGetValue(columnName, out var dict))
                    _cellColors[columnName] = dict = new Dictionary<int, string>();
                dict[rowIndex] = colorHex;
            }
        }

        /// <summary>Returns the cell marker shape, or <see cref="MarkerShape.None"/> when unset.</summary>
        public MarkerShape GetCellMarker(int rowIndex, string columnName)
        {
            return _cellMarkers.TryGetValue(columnName, out var dict) && dict.TryGetValue(rowIndex, out var marker) ? marker : MarkerShape.None;
        }

        /// <summary>Sets or clears the cell marker shape. Registers undo/redo.</summary>
        public void SetCellMarker(int rowIndex, string columnName, MarkerShape marker)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            MarkerShape oldMarker = GetCellMarker(rowIndex, columnName);
            if (oldMarker == marker) return;

            ApplyCellMarker(rowIndex, columnName, marker);
            _undoRedo.RecordMarkerChange(rowIndex, columnName, oldMarker, marker);
            OnDataChanged();
        }

        private void ApplyCellMarker(int rowIndex, string columnName, MarkerShape marker)
        {
            if (marker == MarkerShape.None)
            {
                if (_cellMarkers.TryGetValue(columnName, out var dict))
                    dict.Remove(rowIndex);
            }
            else
            {
                if (!_cellMarkers.TryGetValue(columnName, out var dict))
                    _cellMarkers[columnName] = dict = new Dictionary<int, MarkerShape>();
                dict[rowIndex] = marker;
            }
        }

        /// <summary>
        /// Applies a row color (null column) or cell color without undo recording; the colors-changed
        /// event it raises is coalesced while a color batch is open.
        /// </summary>
        internal void SetColorDirect(int rowIndex, string columnName, string colorHex)
        {
            // A null column name means the change applies to the whole row.
            if (columnName == null) ApplyRowColor(rowIndex, colorHex);
            else ApplyCellColor(rowIndex, columnName, colorHex);
            OnDataChanged();
            RaiseColorsChanged();
        }

        /// <summary>See <see cref="SetColorDirect"/> (marker variant).</summary>
        internal void SetMarkerDirect(int rowIndex, string columnName, MarkerShape marker)
        {
            if (columnName == null) ApplyRowMarker(rowIndex, marker);
            else ApplyCellMarker(rowIndex, columnName, marker);
            OnDataChanged();
        }

        /// <summary>Returns the effective cell color — cell override, else row color, else null.</summary>
        public string GetEffectiveCellColor(int rowIndex, string columnName)
        {
            // A cell's own color takes precedence. The row color applies only when the cell has
            // none.
            return GetCellColor(rowIndex, columnName) ?? GetRowColor(rowIndex);
        }

        /// <summary>Returns the effective cell marker — cell override, else row marker.</summary>
        public MarkerShape GetEffectiveCellMarker(int rowIndex, string columnName)
        {
            var marker = GetCellMarker(rowIndex, columnName);
            // A cell marker other than None takes precedence. Because None stands for "not set", a
            // cell cannot override a row marker with None.
            return marker != MarkerShape.None ? marker : GetRowMarker(rowIndex);
        }

        /// <summary>Returns whether the row or the cell carries an exclusion. Mirrors DataTableStore.IsEffectivelyExcluded.</summary>
        public bool IsEffectivelyExcluded(int rowIndex, string columnName)
        {
            // Used by analysis checks. A whole-row exclusion wins regardless of the column.
            return IsRowExcluded(rowIndex) || IsCellExcluded(rowIndex, columnName);
        }

        /// <summary>Returns whether the named (row, column) cell is individually marked LOGICALLY EXCLUDED. Mirrors DataTableStore.IsCellExcluded.</summary>
        public bool IsCellExcluded(int rowIndex, string columnName)
        {
            return _excludedCells.TryGetValue(columnName, out var set) && set.Contains(rowIndex);
        }

        /// <summary>Marks or unmarks the named cell as LOGICALLY EXCLUDED. Lazily creates the column's exclusion set; recorded for undo via ArrowUndoRedoManager. Mirrors DataTableStore.SetCellExcluded.</summary>
        public void SetCellExcluded(int rowIndex, string columnName, bool excluded)
        {
            // The column's set is looked up once to get the prior state. An unknown column counts
            // as not excluded.
            bool wasExcluded = _excludedCells.TryGetValue(columnName, out var set) && set.Contains(rowIndex);
            if (wasExcluded == excluded) return;

            // The set is created only when a change is actually needed.
            if (!_excludedCells.ContainsKey(columnName))
                _excludedCells[columnName] = new HashSet<int>();
            if (excluded) _excludedCells[columnName].Add(rowIndex);
            else _excludedCells[columnName].Remove(rowIndex);
            RecordExclusionChange(rowIndex, columnName, wasExcluded, excluded);
            OnDataChanged();
        }

        /// <summary>Registers the hidden excluded-rows column; its values are derived from <see cref="ExcludedRows"/> on demand.</summary>
        public void EnsureExcludedColumn()
        {
            // These register names only. No column data is created, and the values are derived
            // elsewhere on demand.
            _registeredHiddenColumns.Add("__Excluded__");
        }

        /// <summary>Registers the hidden cell-exclusion column of the named column.</summary>
        public void EnsureCellExclusionColumn(string columnName)
        {
            _registeredHiddenColumns.Add("__CellExcl_" + columnName + "__");
        }

        /// <summary>Registers the hidden row-number column.</summary>
        public void EnsureRowNumberColumn()
        {
            _registeredHiddenColumns.Add("__RowNumber__");
        }

        internal IReadOnlySet<string> RegisteredHiddenColumns => _registeredHiddenColumns;

        /// <summary>Mirrors DataTableStore.DeleteRow.</summary>
        public void DeleteRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            // Recorded before the values are removed, so the row's data and sidecar state are
            // still in place when the entry is made.
            RecordDeleteRow(rowIndex);

            // Every column, hidden and computed included, drops the row so all lengths stay equal
            // to _rowCount.
            foreach (var col in _columns)
                col.RemoveAt(rowIndex);
            _rowCount--;

            // Sidecar indices after the deleted row move down by one, and the deleted row's own
            // entries are dropped.
            ShiftRowIndicesAfterDelete(rowIndex);
            OnDataChanged();
        }

        /// <summary>Mirrors DataTableStore.InsertRowBefore.</summary>
        public void InsertRowBefore(int rowIndex)
        {
            // rowIndex may equal _rowCount, which appends a row at the end.
            if (rowIndex < 0 || rowIndex > _rowCount) return;
            RecordInsertRow(rowIndex);

            // Each column receives its own default value in the new row.
            foreach (var col in _columns)
                col.InsertAt(rowIndex, col.DefaultValue);
            _rowCount++;

            // Sidecar entries at or after rowIndex move up, so the new row starts with no
            // exclusion, color or marker.
            ShiftRowIndicesAfterInsert(rowIndex);
            OnDataChanged();
        }

        /// <summary>Inserts <paramref name="count"/> rows at <paramref name="start"/>, recording one undo checkpoint per row. Each new row gets default values in every column; <paramref name="rows"/>, when supplied, overrides columns by ordinal with its non-null values.</summary>
        public void InsertRows(int start, int count, IReadOnlyList<object[]> rows = null)
        {
            // A non-positive count or a start outside 0.._rowCount does nothing and records
            // nothing.
            if (count <= 0) return;
            if (start < 0 || start > _rowCount) return;
            for (int i = 0; i < count; i++)
            {
                // Row i goes to start + i, so the supplied rows keep their order. Example: start 4
                // with three rows places them at 4, 5 and 6.
                int rowIdx = start + i;
                RecordInsertRow(rowIdx);
                var rowData = rows != null && i < rows.Count ? rows[i] : null;
                for (int c = 0; c < _columns.Count; c++)
                {
                    // A null entry, a short array or a missing row array falls back to the
                    // column's default.
                    object value = rowData != null && c < rowData.Length && rowData[c] != null
                        ? rowData[c] : _columns[c].DefaultValue;
                    _columns[c].InsertAt(rowIdx, value);
                }
            }
            // The row count and the sidecar shift are updated once for the whole block. Example:
            // with an excluded row 5 and 3 rows inserted at 4, the exclusion moves to 8.
            _rowCount += count;
            ShiftRowIndicesAfterInsert(start, count);
            OnDataChanged();
        }

        private void ShiftRowIndicesAfterDelete(int deletedAt)
        {
            // Every row-indexed structure must shift together, or exclusions and colors end up on
            // the wrong rows.
            ShiftHashSetAfterDelete(_excludedRows, deletedAt);
            foreach (var kvp in _excludedCells) ShiftHashSetAfterDelete(kvp.Value, deletedAt);
            ShiftDictAfterDelete(_rowColors, deletedAt);
            ShiftDictAfterDelete(_rowMarkers, deletedAt);
            foreach (var kvp in _cellColors) ShiftDictAfterDelete(kvp.Value, deletedAt);
            foreach (var kvp in _cellMarkers) ShiftDictAfterDelete(kvp.Value, deletedAt);
        }

        /// <summary>
        /// Permutes the table-level sidecar state (exclusions, colors, markers) to match a row
        /// reorder. Recorded for undo. <paramref name="originalIndices"/> holds, per new position,
        /// the ORIGINAL index of the row now there; anything that is not a permutation of all rows
        /// is ignored so it cannot corrupt the sidecar state.
        /// </summary>
        public void PermuteRowSidecar(IReadOnlyList<int> originalIndices)
        {
            // Anything that is not a full permutation is rejected without changes: wrong length,
            // out-of-range values or duplicates. Example: for 3 rows, [2, 0, 1] is accepted, while
            // [0, 0, 1] fails when the second 0 is seen.
            if (originalIndices == null || originalIndices.Count != _rowCount) return;
            var seen = new bool[_rowCount];
            foreach (int o in originalIndices)
            {
                if (o < 0 || o >= _rowCount || seen[o]) return;
                seen[o] = true;
            }

            var indices = new int[_rowCount];
            // The permutation is copied into a fresh array, so the recorded entry and the applied
            // mapping cannot change if the caller later mutates its list.
            for (int i = 0; i < _rowCount; i++) indices[i] = originalIndices[i];
            // Recorded before it is applied, then applied through the same unrecorded body the
            // manager uses.
            _undoRedo.RecordRowSidecarPermutation(indices);
            PermuteRowSidecarDirect(indices);
            OnDataChanged();
        }

        /// <summary>Undo/redo-internal sidecar permutation (mirrors
        /// DataTableStore.PermuteRowSidecarDirect): apply one per-position original-index mapping to
        /// every store-level dictionary — exclusions, colors, markers (row-level and cell-keyed).</summary>
        internal void PermuteRowSidecarDirect(int[] originalIndices)
        {
            PermuteHashSet(_excludedRows, originalIndices);
            foreach (var kvp in _excludedCells) PermuteHashSet(kvp.Value, originalIndices);
            PermuteDict(_rowColors, originalIndices);
            PermuteDict(_rowMarkers, originalIndices);
            foreach (var kvp in _cellColors) PermuteDict(kvp.Value, originalIndices);
            foreach (var kvp in _cellMarkers) PermuteDict(kvp.Value, originalIndices);
        }

        /// <summary>
        /// New position n receives membership from old row originalIndices[n]. Example: with {2}
        /// and mapping [2, 0, 1], position 0 holds old row 2, so the set becomes {0}.
        /// </summary>
        private static void PermuteHashSet(HashSet<int> set, int[] originalIndices)
        {
            if (set.Count == 0) return;
            var newSet = new HashSet<int>();
            // The result is built in a separate set. Updating in place could read an index that
            // was already rewritten.
            for (int n = 0; n < originalIndices.Length; n++)
                if (set.Contains(originalIndices[n])) newSet.Add(n);
            set.Clear();
            foreach (int i in newSet) set.Add(i);
        }

        /// <summary>
        /// Same mapping as PermuteHashSet, carrying each value. Empty dictionaries return early
        /// without allocating.
        /// </summary>
        private static void PermuteDict<TValue>(Dictionary<int, TValue> dict, int[] originalIndices)
        {
            if (dict.Count == 0) return;
            var newDict = new Dictionary<int, TValue>();
            for (int n = 0; n < originalIndices.Length; n++)
                if (dict.TryGetValue(originalIndices[n], out var v)) newDict[n] = v;
            dict.Clear();
            foreach (var kvp in newDict) dict[kvp.Key] = kvp.Value;
        }

        private void ShiftRowIndicesAfterInsert(int insertedAt, int count = 1)
        {
            ShiftHashSetAfterInsert(_excludedRows, insertedAt, count);
            foreach (var kvp in _excludedCells) ShiftHashSetAfterInsert(kvp.Value, insertedAt, count);
            ShiftDictAfterInsert(_rowColors, insertedAt, count);
            ShiftDictAfterInsert(_rowMarkers, insertedAt, count);
            foreach (var kvp in _cellColors) ShiftDictAfterInsert(kvp.Value, insertedAt, count);
            foreach (var kvp in _cellMarkers) ShiftDictAfterInsert(kvp.Value, insertedAt, count);
        }

        /// <summary>
        /// Example: deleting row 3 from {1, 3, 5} gives {1, 4}. Row 3's entry is dropped and 5
        /// moves down.
        /// </summary>
        private static void ShiftHashSetAfterDelete(HashSet<int> set, int deletedAt)
        {
            var newSet = new HashSet<int>();
            foreach (int idx in set)
            {
                if (idx < deletedAt) newSet.Add(idx);
                else if (idx > deletedAt) newSet.Add(idx - 1);
            }
            set.Clear();
            foreach (int idx in newSet) set.Add(idx);
        }

        /// <summary>
        /// Example: inserting 3 rows at 2 into {1, 2, 5} gives {1, 5, 8}. Indices at or after the
        /// insert point move up by count.
        /// </summary>
        private static void ShiftHashSetAfterInsert(HashSet<int> set, int insertedAt, int count = 1)
        {
            var newSet = new HashSet<int>();
            foreach (int idx in set)
                newSet.Add(idx >= insertedAt ? idx + count : idx);
            set.Clear();
            foreach (int idx in newSet) set.Add(idx);
        }

        /// <summary>
        /// The same delete rule applied to dictionary keys. The deleted row's value is dropped.
        /// </summary>
        private static void ShiftDictAfterDelete<TValue>(Dictionary<int, TValue> dict, int deletedAt)
        {
            var newDict = new Dictionary<int, TValue>();
            foreach (var kvp in dict)
            {
                if (kvp.Key < deletedAt) newDict[kvp.Key] = kvp.Value;
                else if (kvp.Key > deletedAt) newDict[kvp.Key - 1] = kvp.Value;
            }
            dict.Clear();
            foreach (var kvp in newDict) dict[kvp.Key] = kvp.Value;
        }

        /// <summary>
        /// The same insert rule applied to dictionary keys. Indices at or after the insert point
        /// move up by count.
        /// </summary>
        private static void ShiftDictAfterInsert<TValue>(Dictionary<int, TValue> dict, int insertedAt, int count = 1)
        {
            var newDict = new Dictionary<int, TValue>();
            foreach (var kvp in dict)
            {
                int key = kvp.Key >= insertedAt ? kvp.Key + count : kvp.Key;
                newDict[key] = kvp.Value;
            }
            dict.Clear();
            foreach (var kvp in newDict) dict[kvp.Key] = kvp.Value;
        }

        /// <summary>Mirrors DataTableStore.InsertRowAfter.</summary>
        public void InsertRowAfter(int rowIndex)
        {
            // Inserting after the last row passes _rowCount, which InsertRowBefore accepts as an
            // append. Passing −1 inserts at row 0.
            InsertRowBefore(rowIndex + 1);
        }

        /// <summary>Copies the schema (visible columns, name/type/unit/date format) to another store. Mirrors DataTableStore.CopyStructureTo.</summary>
        public void CopyStructureTo(IDataStore target, string skipColumn = null)
        {
            // Schema columns are added to the target in this store's order, skipping hidden
            // columns and the optional skip column.
            for (int i = 0; i < _columns.Count; i++)
            {
                var col = _columns[i];
                // CopyRowTo applies this same filter, so the values of a copied row line up with
                // the columns created here.
                if (col.IsHidden || (skipColumn != null && col.Name == skipColumn)) continue;
                target.AddColumn(col.Name, col.ElementType, new ColumnMetadata
                {
                    DataType = col.Metadata.DataType,
                    Unit = col.Metadata.Unit,
                    DateTimeFormat = col.Metadata.DateTimeFormat,
                    Hidden = col.Metadata.Hidden
                });
            }
        }

        /// <summary>Mirrors DataTableStore.CopyRowTo.</summary>
        public void CopyRowTo(IDataStore target, int sourceRow, string skipColumn = null)
        {
            // Positions are collected with the CopyStructureTo filter, so value k belongs to the
            // k-th copied column in the target.
            var visIndices = new List<int>();
            for (int j = 0; j < _columns.Count; j++)
            {
                var col = _columns[j];
                if (col.IsHidden || (skipColumn != null && col.Name == skipColumn)) continue;
                visIndices.Add(j);
            }
            var vals = new object[visIndices.Count];
            // Values are read with GetBoxed directly, so a computed column is not refreshed first.
            for (int tc = 0; tc < visIndices.Count; tc++)
                vals[tc] = _columns[visIndices[tc]].GetBoxed(sourceRow);
            // The target fills any null values with its own defaults through AddRow.
            target.AddRow(vals);
        }

        /// <summary>Removes all columns, rows, exclusions, colors, and markers. Mirrors DataTableStore.Clear (note: does NOT clear undo history).</summary>
        public void Clear()
        {
            // Recorded before the dictionaries are emptied. Afterwards there would be no way to
            // tell whether listeners need a color refresh.
            bool hadColors = _rowColors.Count > 0 || _cellColors.Count > 0;
            _excludedRows.Clear();
            _excludedCells.Clear();
            _rowColors.Clear();
            _rowMarkers.Clear();
            _cellColors.Clear();
            _cellMarkers.Clear();
            // Pipelines, recodings and registered hidden names go too, so nothing keyed by an old
            // column name survives.
            _preprocessingPipelines.Clear();
            _columnRecodings.Clear();
            _columns.Clear();
            _columnIndex.Clear();
            _registeredHiddenColumns.Clear();
            _rowCount = 0;
            // Clear itself does not raise DataChanged. ClearWithUndo and the undo paths notify
            // after it.
            if (hadColors) RaiseColorsChanged();
        }

        /// <summary>Clears all data while registering one undoable "remove everything" entry. Mirrors DataTableStore.ClearWithUndo.</summary>
        public void ClearWithUndo()
        {
            // Recorded before clearing so the manager can capture the full table, then cleared,
            // then announced once.
            RecordClearTable();
            Clear();
            OnDataChanged();
        }

        /// <summary>Suspends DataChanged-driven work until EndBulkLoad.</summary>
        public void BeginBulkLoad()
        {
            // Colors events are not affected. They follow BeginColorBatch instead.
            _bulkLoading = true;
        }

        /// <summary>Resumes normal behavior and raises DataChanged once.</summary>
        public void EndBulkLoad()
        {
            // DataChanged is raised once even if nothing changed during the load, and the
            // OnDataChanged call also invalidates all computed columns.
            _bulkLoading = false;
            OnDataChanged();
        }

        // ========================================
        // Column metadata operations
        // ========================================

        /// <summary>Name of the column at the index, or null when out of range.</summary>
        public string GetColumnName(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return null;
            return _columns[colIndex].Name;
        }

        /// <summary>Names of all non-hidden columns.</summary>
        public IReadOnlyList<string> GetVisibleColumnNames()
        {
            var names = new List<string>();
            foreach (var col in _columns)
            {
                if (!col.IsHidden) names.Add(col.Name);
            }
            return names;
        }

        /// <summary>Returns the column metadata, constructed default for an unknown/out-of-range index.</summary>
        public ColumnMetadata GetColumnMetadata(int colIndex)
        {
            // An unknown position returns a new, unattached ColumnMetadata. Changes to it affect
            // no column.
            if (colIndex < 0 || colIndex >= _columns.Count) return new ColumnMetadata();
            return _columns[colIndex].Metadata;
        }

        /// <summary>Returns the column metadata by name.</summary>
        public ColumnMetadata GetColumnMetadata(string columnName)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return new ColumnMetadata();
            return _columns[idx].Metadata;
        }

        /// <summary>Sets the column metadata. Registers undo/redo for non-hidden columns.</summary>
        public void SetColumnMetadata(int colIndex, ColumnMetadata metadata)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return;
            var col = _columns[colIndex];
            // The record receives the live old metadata object and the new one. Hidden columns, or
            // a null replacement, are not recorded.
            if (!col.Metadata.Hidden && metadata != null)
                _undoRedo.RecordColumnMetadataChange(col.Name, col.Metadata, metadata);
            // The object is stored by reference, so later changes through the caller's instance
            // reach this column.
            col.Metadata = metadata;
            OnDataChanged();
        }

        /// <summary>Returns whether the column is hidden from view.</summary>
        public bool IsColumnHidden(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return false;
            return _columns[colIndex].IsHidden;
        }

        /// <summary>Sets or clears the column's hidden flag. Registers undo/redo.</summary>
        public void SetColumnHidden(int colIndex, bool hidden)
        {
            if (colIndex < 0 || colIndex >= _columns.Count) return;
            var col = _columns[colIndex];
            // Recorded only when the flag actually changes, and before it changes.
            if (col.IsHidden != hidden)
                _undoRedo.RecordColumnHiddenChange(col.Name, col.IsHidden, hidden);
            col.IsHidden = hidden;
            // IsHidden and Metadata.Hidden are kept equal. Recording decisions elsewhere read
            // Metadata.Hidden, while iteration reads IsHidden.
            if (col.Metadata != null)
                col.Metadata.Hidden = hidden;
            OnDataChanged();
        }

        /// <summary>
        /// The column is found by name because its position may have moved since the change was
        /// recorded.
        /// </summary>
        internal void SetColumnHiddenDirect(string columnName, bool hidden) // undo internal — no recording
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            var col = _columns[idx];
            col.IsHidden = hidden;
            if (col.Metadata != null) col.Metadata.Hidden = hidden;
            OnDataChanged();
        }

        // ========================================
        // Value access
        // ========================================

        /// <summary>Mirrors DataTableStore.GetValue.</summary>
        public object GetValue(int rowIndex, int colIndex)
        {
            // Out-of-range rows or columns read as null rather than throwing.
            if (rowIndex < 0 || rowIndex >= _rowCount || colIndex < 0 || colIndex >= _columns.Count)
                return null;
            // A computed column is recomputed first if it is stale, so the value read is current.
            EnsureComputedFresh(_columns[colIndex]);
            return _columns[colIndex].GetBoxed(rowIndex);
        }

        /// <summary>Gets the value by column name.</summary>
        public object GetValue(int rowIndex, string columnName)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return null;
            if (!_columnIndex.TryGetValue(columnName, out int colIndex)) return null;
            EnsureComputedFresh(_columns[colIndex]);
            return _columns[colIndex].GetBoxed(rowIndex);
        }

        private void EnsureComputedFresh(TypedColumn col)
        {
            // Recomputed when marked dirty or when its cached length no longer matches the row
            // count, so a read never uses a stale or short result.
            if (col is ComputedColumn cc && (cc.IsDirty || cc.Count != _rowCount))
                cc.GetComputedValues(GetColumnContext());
        }

        /// <summary>Mirrors DataTableStore.SetValue — registers undo/redo.</summary>
        public void SetValue(int rowIndex, int colIndex, object value)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount || colIndex < 0 || colIndex >= _columns.Count)
                return;

            var col = _columns[colIndex];
            // Record undo/redo first so it captures the PRE-edit value.
            if (!col.IsHidden)
            {
                // The old value is read before SetBoxed so the entry holds the value before the
                // edit. Hidden columns are written without any record.
                var oldValue = col.GetBoxed(rowIndex);
                _undoRedo.RecordCellChange(rowIndex, col.Name, oldValue, value);
            }

            // How the value is converted to the column's element type is left to the column's
            // SetBoxed.
            col.SetBoxed(rowIndex, value);
            OnDataChanged();
        }

        /// <summary>Sets by column name.</summary>
        public void SetValue(int rowIndex, string columnName, object value)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            if (!_columnIndex.TryGetValue(columnName, out int colIndex)) return;

            var col = _columns[colIndex];
            // Same rules as the positional overload. The record uses the given name, which matches
            // the column's own name because the lookup is ordinal.
            if (!col.IsHidden)
            {
                var oldValue = col.GetBoxed(rowIndex);
                _undoRedo.RecordCellChange(rowIndex, columnName, oldValue, value);
            }

            col.SetBoxed(rowIndex, value);
            OnDataChanged();
        }

        // ========================================
        // Typed vector access (for statistics)
        // ========================================

        /// <summary>
        /// All-rows double vector for the named column. Excluded rows and cells emit NaN.
        /// </summary>
        public double[] GetNumericVector(string columnName)
        {
            // An unknown name gives an empty array, not a NaN array of row length.
            // GetNumericVectors does the opposite.
            if (!_columnIndex.TryGetValue(columnName, out int idx))
                return Array.Empty<double>();

            var col = _columns[idx];
            bool hasExcl = _excludedCells.TryGetValue(columnName, out var excl);
            // Exclusions apply only when there are excluded rows or this column has excluded
            // cells. Other columns' cell exclusions do not matter.
            bool hasAnyExclusion = _excludedRows.Count > 0 || (hasExcl && excl.Count > 0);

            // Computed columns are masked for exclusions as well; their results are copied
            // before masking.
            if (col is ComputedColumn compCol)
            {
                var results = compCol.GetComputedValues(GetColumnContext());
                // With no exclusions, the computed results are returned as the context produced
                // them.
                if (!hasAnyExclusion) return results;
                var masked = new double[results.Length];
                Array.Copy(results, masked, results.Length);
                for (int i = 0; i < masked.Length; i++)
                    if (_excludedRows.Contains(i) || (hasExcl && excl.Contains(i))) masked[i] = double.NaN;
                return masked;
            }

            // A numeric column with no exclusions is returned through GetValues without any
            // per-row work.
            if (col is NumericColumn ncFast && !hasAnyExclusion)
                return ncFast.GetValues();

            var result = new double[_rowCount];
            // Numeric backing with exclusions: the stored doubles are copied and excluded
            // positions are replaced with NaN. Example: values {1, 2, 3} with row 1 excluded give
            // {1, NaN, 3}.
            if (col is NumericColumn nc)
            {
                var src = nc.Values;
                for (int r = 0; r < _rowCount; r++)
                    result[r] = (_excludedRows.Contains(r) || (hasExcl && excl.Contains(r))) ? double.NaN : src[r];
                return result;
            }

            // The fallback for other column classes converts each value: null and DBNull give NaN,
            // double and int are used directly, and anything else is parsed from its text, giving
            // NaN on failure.
            for (int r = 0; r < _rowCount; r++)
            {
                if (_excludedRows.Contains(r) || (hasExcl && excl.Contains(r))) { result[r] = double.NaN; continue; }
                var v = col.GetBoxed(r);
                if (v == null || v == DBNull.Value) result[r] = double.NaN;
                else if (v is double d) result[r] = d;
                else if (v is int iVal) result[r] = iVal;
                else result[r] = RobustDoubleParser.ParseOrNaN(v.ToString());
            }
            return result;
        }

        /// <summary>All-rows string vector for the named column; excluded rows and cells emit null.</summary>
        public string[] GetCategoricalVector(string columnName)
        {
            // An unknown name gives an empty array.
            if (!_columnIndex.TryGetValue(columnName, out int idx))
                return Array.Empty<string>();

            var col = _columns[idx];
            bool hasExcl = _excludedCells.TryGetValue(columnName, out var excl);
            bool hasAnyExclusion = _excludedRows.Count > 0 || (hasExcl && excl.Count > 0);

            // A categorical column with no exclusions is returned through GetValues.
            if (col is CategoricalColumn ccFast && !hasAnyExclusion)
                return ccFast.GetValues();

            var result = new string[_rowCount];
            if (col is CategoricalColumn cc)
            {
                var src = cc.Values;
                for (int r = 0; r < _rowCount; r++)
                    result[r] = (_excludedRows.Contains(r) || (hasExcl && excl.Contains(r))) ? null : src[r];
                return result;
            }

            // The fallback for other column classes, numeric ones included, uses each value's
            // ToString. Null values and excluded positions give null.
            for (int r = 0; r < _rowCount; r++)
            {
                if (_excludedRows.Contains(r) || (hasExcl && excl.Contains(r))) { result[r] = null; continue; }
                var v = col.GetBoxed(r);
                result[r] = v?.ToString();
            }
            return result;
        }

        /// <summary>Multiple all-rows numeric vectors in a single row-major pass; excluded rows and cells and unknown columns emit NaN.</summary>
        public double[][] GetNumericVectors(string[] columnNames)
        {
            // One result per requested name, each _rowCount long. Duplicate names produce separate
            // but identical vectors.
            var result = new double[columnNames.Length][];
            var colIndices = new int[columnNames.Length];
            // hidden[k] holds the excluded-cell set of column k, or null when it has none.
            var hidden = new HashSet<int>[columnNames.Length];
            for (int k = 0; k < columnNames.Length; k++)
            {
                result[k] = new double[_rowCount];
                colIndices[k] = _columnIndex.TryGetValue(columnNames[k], out int idx) ? idx : -1;
                // Computed columns are refreshed once up front, before the row loop reads them
                // with GetBoxed.
                if (colIndices[k] >= 0) EnsureComputedFresh(_columns[colIndices[k]]);
                _excludedCells.TryGetValue(columnNames[k], out hidden[k]);
            }

            // The outer loop is over rows, so the row exclusion is checked once per row for all
            // columns.
            for (int r = 0; r < _rowCount; r++)
            {
                bool rowExcl = _excludedRows.Contains(r);
                for (int k = 0; k < columnNames.Length; k++)
                {
                    // Unknown columns, excluded rows and excluded cells all give NaN, so every
                    // vector has full length.
                    if (colIndices[k] < 0 || rowExcl || (hidden[k]?.Contains(r) ?? false))
                    {
                        result[k][r] = double.NaN;
                        continue;
                    }
                    // Non-null values are converted by type: double, int and long directly,
                    // anything else parsed from its text, giving NaN on failure.
                    var v = _columns[colIndices[k]].GetBoxed(r);
                    if (v == null) result[k][r] = double.NaN;
                    else if (v is double d) result[k][r] = d;
                    else if (v is int iv) result[k][r] = iv;
                    else if (v is long lv) result[k][r] = lv;
                    else result[k][r] = RobustDoubleParser.ParseOrNaN(v.ToString());
                }
            }
            return result;
        }

        /// <summary>Returns the column index (-1 when not found).</summary>
        public int GetColumnIndex(string columnName)
        {
            return _columnIndex.TryGetValue(columnName, out int idx) ? idx : -1;
        }

        /// <summary>Whether the named column exists.</summary>
        public bool ContainsColumn(string columnName)
        {
            return _columnIndex.ContainsKey(columnName);
        }

        /// <summary>Get the underlying typed column by name (for advanced operations).</summary>
        public TypedColumn GetColumn(string columnName)
        {
            // Returns the live column object. Changing it directly does not record undo entries or
            // raise DataChanged.
            return _columnIndex.TryGetValue(columnName, out int idx) ? _columns[idx] : null;
        }

        /// <summary>Returns the named numerical column (null when absent or not numerical).</summary>
        public NumericColumn GetNumericColumn(string columnName)
        {
            return GetColumn(columnName) as NumericColumn;
        }

        /// <summary>Returns the named categorical column (null when absent or not categorical).</summary>
        public CategoricalColumn GetCategoricalColumn(string columnName)
        {
            return GetColumn(columnName) as CategoricalColumn;
        }

        private DataStoreColumnContext GetColumnContext()
        {
            // One context per store, created lazily and passed to every computed-column
            // evaluation.
            return _columnContext ??= new DataStoreColumnContext(this);
        }


        /// <summary>Adds a computed column; returns its new column index. Mirrors DataTableStore.AddComputedColumn.</summary>
        public int AddComputedColumn(string name, string formula)
        {
            // The name may receive a suffix. The undo record and the returned index refer to the
            // final name.
            string uniqueName = EnsureUniqueColumnName(name);
            // Only cell-level state is purged here. A recoding or pipeline left under the name
            // stays attached.
            PurgeCellLevelState(uniqueName); // a fresh computed column inherits no cell state under its name
            var col = new ComputedColumn(uniqueName, formula);
            _columns.Add(col);
            _columnIndex[uniqueName] = _columns.Count - 1;
            // Evaluated right away, after the column is in the index, so the column context can
            // resolve it.
            col.GetComputedValues(GetColumnContext());
            // Recorded after the column exists, together with its formula.
            _undoRedo.RecordAddComputedColumn(uniqueName, formula); // undo checkpoint
            OnDataChanged();
            return _columns.Count - 1;
        }

        /// <summary>
        /// True when a formula assigned to <paramref name="columnName"/> would make the column read
        /// itself (directly, or transitively through another computed column). Mirrors
        /// DataTableStore.WouldCreateCycle — forward dependency closure.
        /// </summary>
        public bool WouldCreateCycle(string columnName, string formula)
        {
            // An empty name or blank formula cannot form a cycle.
            if (string.IsNullOrEmpty(columnName) || string.IsNullOrWhiteSpace(formula))
                return false;
            var visited = new HashSet<string>(StringComparer.Ordinal);
            // The search starts from the columns the formula references, as returned by
            // VectorFormulaEngine.GetReferencedColumns.
            var stack = new Stack<string>(VectorFormulaEngine.GetReferencedColumns(formula));
            while (stack.Count > 0)
            {
                string name = stack.Pop();
                // Example: B's formula uses C, and A's formula uses B. Giving C the formula "A+1"
                // pushes A, then A's dependency B, then B's dependency C, which equals the target,
                // so the result is true.
                if (string.Equals(name, columnName, StringComparison.Ordinal))
                    return true;                   // the target is (transitively) in its own deps
                // Each name is expanded once, so shared dependencies, or cycles already present,
                // do not make the search loop forever.
                if (!visited.Add(name)) continue;
                // Only computed columns have dependencies to follow. Plain and unknown names end
                // the path.
                if (_columnIndex.TryGetValue(name, out int idx) && _columns[idx] is ComputedColumn cc)
                    foreach (var dep in cc.Dependencies)
                        stack.Push(dep);
            }
            return false;
        }

        /// <summary>Marks all computed columns as dirty.</summary>
        public void InvalidateComputedColumns()
        {
            // Values are only marked stale here. They are recomputed on the next read or in
            // EvaluateComputedColumns.
            foreach (var col in _columns)
            {
                if (col is ComputedColumn cc)
                    cc.Invalidate();
            }
        }

        /// <summary>
        /// Invalidates only the computed columns whose formula actually references the named column
        /// (the computed-edit cascade; recursive propagation happens lazily at the next GetComputedValues).
        /// Use this for single-source edits instead of blowing away every computed column in the table.
        /// </summary>
        public void InvalidateComputedColumnsDependingOn(string columnName)
        {
            foreach (var col in _columns)
            {
                // Only direct readers of the column are invalidated. Their own readers are handled
                // when those values are recomputed.
                if (col is ComputedColumn cc && cc.Dependencies.Contains(columnName))
                    cc.Invalidate();
            }
        }

        /// <summary>Evaluates all dirty computed columns.</summary>
        public void EvaluateComputedColumns()
        {
            // One shared context for the whole pass. Columns that are not dirty are skipped.
            var context = GetColumnContext();
            foreach (var col in _columns)
            {
                // Index order == creation order, so nested computed columns evaluate in dependency order.
                if (col is ComputedColumn cc && cc.IsDirty)
                    cc.GetComputedValues(context);
            }
        }

        /// <summary>Returns the preprocessing pipeline for the named column (empty when none).</summary>
        public IReadOnlyList<PreprocessingStep> GetPreprocessingPipeline(string columnName)
        {
            // The stored list is returned, so it should be treated as read-only.
            return _preprocessingPipelines.TryGetValue(columnName, out var pipeline)
                ? pipeline
                : Array.Empty<PreprocessingStep>();
        }

        /// <summary>Sets the preprocessing pipeline for the named column. Recorded for undo.</summary>
        public void SetPreprocessingPipeline(string columnName, IReadOnlyList<PreprocessingStep> steps)
        {
            // The old list is copied before recording, so the undo entry keeps the previous steps
            // even after the stored list is replaced.
            List<PreprocessingStep> oldSteps = _preprocessingPipelines.TryGetValue(columnName, out var old)
                ? new List<PreprocessingStep>(old) : null;
            // Every call is recorded, even when the steps equal the current ones. No DataChanged
            // is raised.
            _undoRedo.RecordPreprocessingPipelineChange(columnName, oldSteps, steps);
            SetPreprocessingPipelineDirect(columnName, steps);
        }

        /// <summary>Undo/redo-internal pipeline restore: unrecorded, identity by NAME.</summary>
        internal void SetPreprocessingPipelineDirect(string columnName, IReadOnlyList<PreprocessingStep> steps)
        {
            // Null or empty steps remove the entry rather than storing an empty list.
            if (steps == null || steps.Count == 0)
            {
                _preprocessingPipelines.Remove(columnName);
                return;
            }

            // The steps are copied into a new list, so later changes to the caller's collection do
            // not reach the store.
            _preprocessingPipelines[columnName] = new List<PreprocessingStep>(steps);
        }

        /// <summary>Names of columns with preprocessing pipelines.</summary>
        public IEnumerable<string> GetColumnsWithPreprocessingPipelines()
        {
            // Returns the live key collection. Changing pipelines while enumerating it can
            // invalidate the enumeration.
            return _preprocessingPipelines.Keys;
        }

        /// <summary>
        /// Appends the first free suffix starting at 2. Example: with "Age" and "Age_2" taken, the
        /// result is "Age_3". An unused name is returned unchanged.
        /// </summary>
        private string EnsureUniqueColumnName(string name)
        {
            if (!_columnIndex.ContainsKey(name))
                return name;

            int suffix = 2;
            while (_columnIndex.ContainsKey($"{name}_{suffix}"))
                suffix++;
            return $"{name}_{suffix}";
        }

        private void OnDataChanged()
        {
            // During a bulk load neither invalidation nor the event runs. EndBulkLoad makes up for
            // both once.
            if (!_bulkLoading)
            {
                // Any data change marks every computed column stale, since the change could affect
                // any formula.
                InvalidateComputedColumns();
                DataChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The index is rebuilt entirely from the list. Column names must be distinct, or a later
        /// entry overwrites an earlier one.
        /// </summary>
        private void RebuildColumnIndex()
        {
            _columnIndex.Clear();
            for (int i = 0; i < _columns.Count; i++)
                _columnIndex[_columns[i].Name] = i;
        }

        // ---- undo/redo internal helpers ----

        internal void SetValueDirect(int rowIndex, string columnName, object value)
        {
            // No undo record and no DataChanged. The manager's caller raises the notification once
            // after the step.
            if (!_columnIndex.TryGetValue(columnName, out int colIdx)) return;
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            _columns[colIdx].SetBoxed(rowIndex, value);
        }

        internal void InsertRowDirect(int rowIndex, object[] rowData)
        {
            if (rowIndex < 0 || rowIndex > _rowCount) return;
            for (int i = 0; i < _columns.Count; i++)
            {
                // Unlike AddRow, a null entry in rowData is stored as null rather than replaced by
                // the default. Only missing trailing entries, or a missing array, use defaults.
                object val = rowData != null && i < rowData.Length ? rowData[i] : _columns[i].DefaultValue;
                _columns[i].InsertAt(rowIndex, val);
            }
            _rowCount++;
            // Only the sidecar indices shift here. The manager restores the row's own sidecar
            // afterwards through RestoreRowSidecar.
            ShiftRowIndicesAfterInsert(rowIndex);
        }

        /// <summary>
        /// The same removal and sidecar shift as DeleteRow, without recording or notifying.
        /// </summary>
        internal void RemoveRowDirect(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _rowCount) return;
            foreach (var col in _columns)
                col.RemoveAt(rowIndex);
            _rowCount--;
            ShiftRowIndicesAfterDelete(rowIndex);
        }

        /// <summary>
        /// Sidecar state under the name is left in place for the paired restore to use.
        /// </summary>
        internal void RemoveColumnDirect(string columnName)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            _columns.RemoveAt(idx);
            _columnIndex.Remove(columnName);
            RebuildColumnIndex();
        }

        internal void RenameColumnDirect(string oldName, string newName)
        {
            if (!_columnIndex.TryGetValue(oldName, out int idx)) return;
            if (string.IsNullOrEmpty(newName) || oldName == newName) return;
            _columns[idx].Name = newName;
            _columnIndex.Remove(oldName);
            _columnIndex[newName] = idx;
            // Sidecar state follows the rename exactly as in RenameColumn, but hidden columns and
            // name clashes are not checked.
            RemapColumnKeyedState(oldName, newName);
        }

        /// <summary>
        /// The column is appended without a uniqueness check. The manager supplies the name that
        /// was recorded.
        /// </summary>
        internal void AddComputedColumnDirect(string name, string formula)
        {
            var col = new ComputedColumn(name, formula);
            _columns.Add(col);
            _columnIndex[name] = _columns.Count - 1;
            col.GetComputedValues(GetColumnContext());
        }

        internal void InsertComputedColumnDirect(int ordinal, string name, string formula, ColumnMetadata metadata)
        {
            var col = new ComputedColumn(name, formula, metadata?.Clone() ?? new ColumnMetadata());
            // An ordinal beyond the end appends. Example: with 3 columns, ordinal 7 inserts at 3.
            int i = Math.Min(ordinal, _columns.Count);
            _columns.Insert(i, col);
            RebuildColumnIndex();
            col.GetComputedValues(GetColumnContext());
        }

        internal void InsertColumnDirect(int ordinal, string name, Type clrType, ColumnMetadata metadata,
            object defaultValue, object[] cellValues)
        {
            // The column is created from the recorded type and metadata, so it gets the same
            // physical class it had when captured.
            var col = CreateColumn(name, clrType, metadata ?? new ColumnMetadata());
            col.DefaultValue = defaultValue;
            if (cellValues != null)
            {
                // Values beyond _rowCount are ignored, and PadTo fills any rows the snapshot
                // lacks.
                for (int i = 0; i < Math.Min(cellValues.Length, _rowCount); i++)
                    col.AddBoxed(cellValues[i]);
                col.PadTo(_rowCount);
            }
            else
            {
                col.PadTo(_rowCount);
            }
            // Ordinals beyond the end append, and the index is rebuilt because later columns
            // shift.
            int idx = Math.Min(ordinal, _columns.Count);
            _columns.Insert(idx, col);
            RebuildColumnIndex();
        }

        /// <summary>
        /// Only the metadata label changes. The backing column class is left as is.
        /// </summary>
        internal void SetColumnTypeDirect(string columnName, string type)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            _columns[idx].Metadata.DataType = type.Equals("Numerical", StringComparison.OrdinalIgnoreCase)
                ? Enums.ColumnDataTypes.Numerical
                : Enums.ColumnDataTypes.Categorical;
        }

        /// <summary>
        /// Undo/redo-internal conversion that also swaps the physical backing column AND its
        /// metadata — mirrors DataTableStore's SetColumnTypePhysicalDirect (the body shared by
        /// SetColumnType and its undo/redo).
        /// </summary>
        internal void SetColumnTypePhysicalDirect(string columnName, string type)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            bool wantNumerical = type.Equals("Numerical", StringComparison.OrdinalIgnoreCase);
            var newDataType = wantNumerical ? Enums.ColumnDataTypes.Numerical : Enums.ColumnDataTypes.Categorical;
            // The same conversion body as SetColumnType, found by name, with no snapshot or
            // record.
            ConvertColumnBacking(idx, wantNumerical, newDataType);
        }

        /// <summary>
        /// Rebuilds a column of the requested type from a RAW cell snapshot + the original column
        /// metadata (mirrors DataTableStore.RestoreColumnTypePhysicalDirect). The forward conversion
        /// is lossy (e.g. "1e2"→100→"100"), so the undo path must restore the original values
        /// verbatim rather than convert back.
        /// </summary>
        internal void RestoreColumnTypePhysicalDirect(string columnName, string type, object[] originalValues, ColumnMetadata originalMetadata = null)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            if (originalValues == null) return;
            var col = _columns[idx];
            bool wantNumerical = type.Equals("Numerical", StringComparison.OrdinalIgnoreCase);
            // The captured metadata is preferred over the current one and is cloned, so the stored
            // snapshot stays unchanged after restores.
            var meta = (originalMetadata ?? col.Metadata).Clone();
            meta.DataType = wantNumerical ? Enums.ColumnDataTypes.Numerical : Enums.ColumnDataTypes.Categorical;
            TypedColumn rebuilt = wantNumerical
                ? new NumericColumn(col.Name, _rowCount, meta)
                : new CategoricalColumn(col.Name, _rowCount, meta);
            rebuilt.IsHidden = col.IsHidden;
            rebuilt.DefaultValue = col.DefaultValue;
            // The raw captured values are restored unchanged, and the column is then padded if the
            // snapshot is shorter than the current row count.
            rebuilt.RestoreSnapshot(originalValues);
            rebuilt.PadTo(_rowCount);
            _columns[idx] = rebuilt;
        }

        internal void SetColumnUnitDirect(string columnName, string unit)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            _columns[idx].Metadata.Unit = unit;
        }

        /// <summary>
        /// A null metadata is ignored here, unlike SetColumnMetadata.
        /// </summary>
        internal void SetColumnMetadataDirect(string columnName, ColumnMetadata metadata)
        {
            if (!_columnIndex.TryGetValue(columnName, out int idx)) return;
            if (metadata == null) return;
            _columns[idx].Metadata = metadata;
            OnDataChanged();
        }

        /// <summary>
        /// No range check, record or notification. The manager supplies indices that were valid
        /// when recorded.
        /// </summary>
        internal void SetExclusionDirect(int rowIndex, string columnName, bool excluded)
        {
            if (columnName == null)
            {
                if (excluded) _excludedRows.Add(rowIndex); else _excludedRows.Remove(rowIndex);
            }
            else
            {
                if (!_excludedCells.ContainsKey(columnName))
                    _excludedCells[columnName] = new HashSet<int>();
                if (excluded) _excludedCells[columnName].Add(rowIndex);
                else _excludedCells[columnName].Remove(rowIndex);
            }
        }

        // ---- snapshot helpers for undo/redo ----

        internal object[][] GetAllRowSnapshots()
        {
            // Rows become arrays of boxed values by position, covering every column, hidden and
            // computed included.
            var snapshots = new object[_rowCount][];
            for (int r = 0; r < _rowCount; r++)
            {
                snapshots[r] = new object[_columns.Count];
                for (int c = 0; c < _columns.Count; c++)
                    snapshots[r][c] = _columns[c].GetBoxed(r);
            }
            return snapshots;
        }

        /// <summary>
        /// No range check. Callers pass a row that currently exists.
        /// </summary>
        internal object[] GetRowSnapshot(int rowIndex)
        {
            var snapshot = new object[_columns.Count];
            for (int c = 0; c < _columns.Count; c++)
                snapshot[c] = _columns[c].GetBoxed(rowIndex);
            return snapshot;
        }

        /// <summary>
        /// Collects everything keyed to this row across all sidecar dictionaries so a deleted row
        /// can be restored with its marks.
        /// </summary>
        internal ArrowUndoRedoManager.RowSidecarSnapshot GetRowSidecarSnapshot(int rowIndex)
        {
            List<string> excludedCellColumns = null;
            foreach (var kvp in _excludedCells)
                if (kvp.Value.Contains(rowIndex))
                {
                    excludedCellColumns ??= new List<string>();
                    excludedCellColumns.Add(kvp.Key);
                }
            Dictionary<string, string> cellColors = null;
            foreach (var kvp in _cellColors)
                if (kvp.Value.TryGetValue(rowIndex, out string c))
                {
                    cellColors ??= new Dictionary<string, string>(StringComparer.Ordinal);
                    cellColors[kvp.Key] = c;
                }
            Dictionary<string, MarkerShape> cellMarkers = null;
            foreach (var kvp in _cellMarkers)
                if (kvp.Value.TryGetValue(rowIndex, out var m))
                {
                    cellMarkers ??= new Dictionary<string, MarkerShape>(StringComparer.Ordinal);
                    cellMarkers[kvp.Key] = m;
                }
            bool excluded = _excludedRows.Contains(rowIndex);
            string rowColor = _rowColors.TryGetValue(rowIndex, out var rc) ? rc : null;
            var rowMarker = _rowMarkers.TryGetValue(rowIndex, out var rm) ? rm : MarkerShape.None;
            // Returns null when the row carries nothing, so plain rows cost no snapshot object.
            if (!excluded && rowColor == null && rowMarker == MarkerShape.None &&
                excludedCellColumns == null && cellColors == null && cellMarkers == null)
                return null;
            return new ArrowUndoRedoManager.RowSidecarSnapshot
            {
                IsExcluded = excluded,
                RowColor = rowColor,
                RowMarker = rowMarker,
                ExcludedCellColumns = excludedCellColumns,
                CellColors = cellColors,
                CellMarkers = cellMarkers
            };
        }

        /// <summary>
        /// Only adds entries and never clears any. After InsertRowDirect shifts indices, no sidecar
        /// entry sits at rowIndex.
        /// </summary>
        internal void RestoreRowSidecar(int rowIndex, ArrowUndoRedoManager.RowSidecarSnapshot sidecar)
        {
            if (sidecar == null) return;
            // Each part is applied only when present in the snapshot, and the cell parts go
            // through the normal Apply helpers.
            if (sidecar.IsExcluded) _excludedRows.Add(rowIndex);
            if (sidecar.RowColor != null) _rowColors[rowIndex] = sidecar.RowColor;
            if (sidecar.RowMarker != MarkerShape.None) _rowMarkers[rowIndex] = sidecar.RowMarker;
            if (sidecar.ExcludedCellColumns != null)
                foreach (var col in sidecar.ExcludedCellColumns)
                {
                    if (!_excludedCells.TryGetValue(col, out var set))
                        _excludedCells[col] = set = new HashSet<int>();
                    set.Add(rowIndex);
                }
            if (sidecar.CellColors != null)
                foreach (var kvp in sidecar.CellColors) ApplyCellColor(rowIndex, kvp.Key, kvp.Value);
            if (sidecar.CellMarkers != null)
                foreach (var kvp in sidecar.CellMarkers) ApplyCellMarker(rowIndex, kvp.Key, kvp.Value);
            // The colors events are raised only when colors were restored. Exclusions and markers
            // alone do not trigger them.
            if (sidecar.RowColor != null || sidecar.CellColors != null) RaiseColorsChanged(); // colors as part of restore
        }

        /// <summary>
        /// Column structure only; values are captured separately. A non-null Formula marks a
        /// computed column for RestoreFromSnapshot.
        /// </summary>
        internal ArrowUndoRedoManager.ColumnSnapshotInfo[] GetColumnSnapshots()
        {
            var snapshots = new ArrowUndoRedoManager.ColumnSnapshotInfo[_columns.Count];
            for (int i = 0; i < _columns.Count; i++)
            {
                var col = _columns[i];
                snapshots[i] = new ArrowUndoRedoManager.ColumnSnapshotInfo
                {
                    Name = col.Name,
                    ClrType = col.ElementType,
                    Metadata = col.Metadata.Clone(),
                    IsHidden = col.IsHidden,
                    DefaultValue = col.DefaultValue,
                    Formula = (col as ComputedColumn)?.Formula
                };
            }
            return snapshots;
        }

        /// <summary>
        /// Collections are copied so later edits to the store do not change the snapshot.
        /// </summary>
        internal ArrowUndoRedoManager.TableSidecarSnapshot GetSidecarSnapshot()
        {
            var excludedCells = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            foreach (var kvp in _excludedCells)
                excludedCells[kvp.Key] = new HashSet<int>(kvp.Value);
            var cellColors = new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);
            foreach (var kvp in _cellColors)
                cellColors[kvp.Key] = new Dictionary<int, string>(kvp.Value);
            var cellMarkers = new Dictionary<string, Dictionary<int, MarkerShape>>(StringComparer.Ordinal);
            foreach (var kvp in _cellMarkers)
                cellMarkers[kvp.Key] = new Dictionary<int, MarkerShape>(kvp.Value);
            var pipelines = new Dictionary<string, List<PreprocessingStep>>(StringComparer.Ordinal);
            foreach (var kvp in _preprocessingPipelines)
                pipelines[kvp.Key] = new List<PreprocessingStep>(kvp.Value);
                // Each recoding definition is rebuilt as a new object, but its Pipeline value is
                // assigned as it is.
                var columnRecodings = new Dictionary<string, RecodingDefinition>(StringComparer.Ordinal);
                foreach (var kvp in _columnRecodings)
                    columnRecodings[kvp.Key] = new RecodingDefinition
                    {
                        SourceColumnName = kvp.Value.SourceColumnName,
                        Pipeline = kvp.Value.Pipeline,
                        Materialized = kvp.Value.Materialized
                    };
            // The row-level sets and dictionaries are copied as well, so the snapshot is fully
            // separate from the live collections.
            return new ArrowUndoRedoManager.TableSidecarSnapshot
            {
                ExcludedRows = new HashSet<int>(_excludedRows),
                ExcludedCells = excludedCells,
                RowColors = new Dictionary<int, string>(_rowColors),
                RowMarkers = new Dictionary<int, MarkerShape>(_rowMarkers),
                CellColors = cellColors,
                CellMarkers = cellMarkers,
                PreprocessingPipelines = pipelines,
                ColumnRecodings = columnRecodings
            };
        }

        internal void RestoreFromSnapshot(ArrowUndoRedoManager.ColumnSnapshotInfo[] columns, object[][] rowData,
            ArrowUndoRedoManager.TableSidecarSnapshot sidecar = null)
        {
            // Clear empties everything first. It may raise the colors events when the old table
            // had colors.
            Clear();
            foreach (var si in columns)
            {
                TypedColumn col;
                if (si.Formula != null)
                {
                    col = new ComputedColumn(si.Name, si.Formula, si.Metadata ?? new ColumnMetadata());
                }
                else
                {
                    col = CreateColumn(si.Name, si.ClrType, si.Metadata ?? new ColumnMetadata());
                }
                col.IsHidden = si.IsHidden;
                col.DefaultValue = si.DefaultValue;
                _columns.Add(col);
                _columnIndex[si.Name] = _columns.Count - 1;
            }

            // Rows are appended value by value in column order. _rowCount rises once per row.
            foreach (var row in rowData)
            {
                for (int c = 0; c < Math.Min(row.Length, _columns.Count); c++)
                    _columns[c].AddBoxed(row[c]);
                _rowCount++;
            }

            // Computed columns are evaluated only after all rows are loaded, because their
            // formulas read other columns' values.
            foreach (var col in _columns)
            {
                if (col is ComputedColumn cc)
                    cc.GetComputedValues(GetColumnContext());
            }

            // The sidecar is restored last so its row indices refer to the rows just loaded.
            RestoreSidecarSnapshot(sidecar);
        }

        /// <summary>
        /// Every collection is copied into the live store rather than referenced, so the snapshot
        /// can be applied again for redo.
        /// </summary>
        private void RestoreSidecarSnapshot(ArrowUndoRedoManager.TableSidecarSnapshot sidecar)
        {
            if (sidecar == null) return;

            foreach (int row in sidecar.ExcludedRows)
                _excludedRows.Add(row);
            foreach (var kvp in sidecar.ExcludedCells)
                _excludedCells[kvp.Key] = new HashSet<int>(kvp.Value);
            foreach (var kvp in sidecar.RowColors)
                _rowColors[kvp.Key] = kvp.Value;
            foreach (var kvp in sidecar.RowMarkers)
                _rowMarkers[kvp.Key] = kvp.Value;
            foreach (var kvp in sidecar.CellColors)
                _cellColors[kvp.Key] = new Dictionary<int, string>(kvp.Value);
            foreach (var kvp in sidecar.CellMarkers)
                _cellMarkers[kvp.Key] = new Dictionary<int, MarkerShape>(kvp.Value);
            foreach (var kvp in sidecar.PreprocessingPipelines)
                _preprocessingPipelines[kvp.Key] = new List<PreprocessingStep>(kvp.Value);
            foreach (var kvp in sidecar.ColumnRecodings)
                _columnRecodings[kvp.Key] = new RecodingDefinition
                {
                    SourceColumnName = kvp.Value.SourceColumnName,
                    Pipeline = kvp.Value.Pipeline,
                    Materialized = kvp.Value.Materialized
                };
            // The colors events are raised when the restored snapshot has any row or cell colors.
            if (sidecar.RowColors.Count > 0 || sidecar.CellColors.Count > 0) RaiseColorsChanged();
        }

        /// <summary>
        /// The unrecorded clear used by the manager. Clear does not record anything itself.
        /// </summary>
        internal void ClearDirect()
        {
            Clear();
        }

        /// <summary>
        /// Removes all undo/redo operations recorded so far.
        /// </summary>
        public void ClearUndoHistory() => _undoRedo.ClearHistory();

        /// <summary>Raw <see cref="TypedColumn"/> for a name; null if absent. Used by the
        /// undo/redo manager to construct restore columns with matching types.</summary>
        internal TypedColumn GetColumnStoreInternal(string columnName)
        {
            // Returns the live column object, unlike GetColumnSnapshots, which returns copies of
            // descriptors.
            return _columnIndex.TryGetValue(columnName, out var idx) ? _columns[idx] : null;
        }
    }
}
