namespace Dortetro.Output.References;

/// <summary>
/// Addresses an entire Text block in the workspace — either the parent's
/// (used by <c>text-min</c> to fetch the block's whole content) or one of
/// its embedded tables (via <see cref="TableRef"/>).
///
/// <para>Lighter than <see cref="CellReference"/>, which adds a column-tag
/// and row-tag for single-cell drills.</para>
/// </summary>
/// <param name="DocumentId">Source document the block lives in.</param>
/// <param name="BlockId">Block id within the document's tree as of the snapshot.</param>
public readonly record struct BlockRef(Guid DocumentId, string BlockId)
{
    /// <summary>True when <see cref="DocumentId"/> or <see cref="BlockId"/> is empty.</summary>
    public bool IsEmpty => DocumentId == Guid.Empty || string.IsNullOrEmpty(BlockId);
}
