namespace Dortetro.Output.References;

/// <summary>
/// Address of one cell inside an embedded markdown table within a Text
/// block. A cell isn't independently addressable — its identity is the
/// tuple <c>(documentId, blockId, columnTag, rowTag)</c> paired with the
/// snapshot it was read from. Diff compares the resolved cell values,
/// not positional offsets, so an insert-at-top row doesn't cause every
/// cited cell to look stale.
/// </summary>
/// <param name="DocumentId">Source document the block lives in.</param>
/// <param name="BlockId">Block id within the document's tree as of the snapshot.</param>
/// <param name="ColumnTag">Stable column address — leftmost-numbered hierarchical tag of the column (<c>"1.1"</c>, <c>"2.1.1"</c>…) — survives column reorder.</param>
/// <param name="RowTag">Stable row key — leftmost-numbered tag of the 2nd-level row.</param>
public readonly record struct CellReference(Guid DocumentId, string BlockId, string ColumnTag, string RowTag)
{
    /// <summary>True when <see cref="DocumentId"/> or <see cref="BlockId"/> is empty.</summary>
    public bool IsEmpty => DocumentId == Guid.Empty || string.IsNullOrEmpty(BlockId);

    /// <summary>Compact textual form used for stable keys: <c>"{DocumentId}:{BlockId}[{ColumnTag}/{RowTag}]"</c>.</summary>
    public override string ToString()
        => IsEmpty ? "<empty>" : $"{DocumentId}:{BlockId}[{ColumnTag}/{RowTag}]";
}
