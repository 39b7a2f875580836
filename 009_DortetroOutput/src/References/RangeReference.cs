namespace Dortetro.Output.References;

/// <summary>
/// Resolves to N consecutive cells in a Text-block table column. Authored
/// by the <c>text-min-range</c> tool when an LLM wants to inspect a stretch
/// of the table at once instead of firing one <c>text-min</c> per cell.
/// The pattern itself is what's recorded — not the resolved per-row IDs —
/// so the reference stays meaningful even if rows are inserted/deleted
/// between read time and diff time. Out-of-bounds row tags inside the
/// pattern resolve as <c>null</c> cells rather than failing the whole
/// reference, so a stale range read still yields a clean delta.
/// </summary>
/// <param name="DocumentId">Source document the block lives in.</param>
/// <param name="BlockId">Block id within the document's tree as of the snapshot.</param>
/// <param name="ColumnTag">Stable column address.</param>
/// <param name="RowTagPattern">Hyphen-separated range pattern (<c>"1-5"</c> for first five rows, <c>"-5"</c> for all rows up to 5, <c>"5-"</c> for everything from 5 onward, <c>"5"</c> for the single row).</param>
public readonly record struct RangeReference(
    Guid DocumentId,
    string BlockId,
    string ColumnTag,
    string RowTagPattern)
{
    /// <summary>True when <see cref="DocumentId"/> or <see cref="BlockId"/> is empty.</summary>
    public bool IsEmpty => DocumentId == Guid.Empty || string.IsNullOrEmpty(BlockId);
}
