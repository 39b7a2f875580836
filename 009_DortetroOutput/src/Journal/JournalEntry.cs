using Dortetro.Output.Options;

namespace Dortetro.Output.Journal;

/// <summary>
/// A result block copied into a journal, holding its link to the source, its order and its cached
/// render.
/// </summary>
public sealed class JournalEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid SourceAnalysisId { get; set; }

    /// <summary>
    /// Identifier of the source block this entry was taken from.
    /// </summary>
    public string SourceBlockId { get; set; } = string.Empty;
    public string SourceDocumentTitle { get; set; } = string.Empty;

    /// <summary>
    /// This entry's own presentation options, or <c>null</c> when none are set.
    /// </summary>
    public IPresentationOptions? OutputOptionsOverride { get; set; }
    public string? UserNote { get; set; }
    /// <summary>
    /// Kept equal to the entry's index in Entries by JournalService, so for example after removing
    /// index 1 of [0,1,2] the remaining entries are renumbered to 0 and 1.
    /// </summary>
    public int Position { get; set; }

    /// <summary><c>null</c> = never refreshed yet.</summary>
    public CachedRenderState? CachedRenderState { get; set; }

    /// <summary>
    /// Opaque fingerprint of the source data captured when this entry was last refreshed —
    /// powers <see cref="JournalService.IsStale"/>.
    /// Empty = unknown, can't be considered stale.
    /// </summary>
    public string SourceDataFingerprint { get; set; } = string.Empty;
}
