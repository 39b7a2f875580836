namespace Dortetro.DataTable.Arrow;

/// <summary>
/// Per-column store for ArrowDataTableStore. Each concrete subclass holds its values directly,
/// with boxed accessors for generic access. Metadata lives as a property.
/// </summary>
public abstract class TypedColumn
{
    public string Name { get; set; }
    public ColumnMetadata Metadata { get; set; }

    /// <summary>
    /// "Hide this from the UI" flag. Defaults to <c>false</c> (visible). When true, UI layers
    /// should skip this column when building their per-column visual structures. The column data is
    /// otherwise fully intact.
    /// </summary>
    public bool IsHidden { get; set; }

    /// <summary>
    /// Metadata default value for the column.
    /// Null = no metadata default.
    /// </summary>
    public object? DefaultValue { get; set; }

    protected TypedColumn(string name, ColumnMetadata? metadata = null)
    {
        // A column must have a name. When no metadata is given, a fresh empty metadata object is
        // used, so Metadata is never null after construction.
        Name     = name ?? throw new ArgumentNullException(nameof(name));
        Metadata = metadata ?? new ColumnMetadata();
    }

    public abstract int          Count       { get; }
    public abstract Type         ElementType { get; }
    public abstract object?      GetBoxed(int index);
    public abstract void         SetBoxed(int index, object? value);
    public abstract void         AddBoxed(object? value);
    public abstract void         InsertAt(int index, object? value);
    public abstract void         RemoveAt(int index);
    public abstract void         Clear();
    public abstract void         PadTo(int rowCount);
    /// <summary>
    /// Snapshots hold boxed values indexed by row, and undo ops keep them to restore whole columns.
    /// </summary>
    public abstract object?[] GetSnapshot();
    public abstract void         RestoreSnapshot(object?[] snapshot);

    public abstract TypedColumn CloneStructure();
}
