/*
 * Manages journals of entries: it lists and finds journals, adds, removes and reorders entries,
 * overrides an entry's presentation options, and detects and refreshes stale entries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dortetro.Output.Options;

namespace Dortetro.Output.Journal;

public interface IJournalService
{
    IReadOnlyList<JournalDocument> ListJournals();
    JournalDocument FindJournal(Guid journalId);

    JournalEntry AddEntry(Guid journalId, JournalEntry entry);
    int RemoveEntries(Guid journalId, IEnumerable<Guid> entryIds);
    bool ReorderEntry(Guid journalId, Guid entryId, int newPosition);
    bool UpdateOverride(Guid journalId, Guid entryId, IPresentationOptions overrideOptions);

    bool IsStale(JournalEntry entry);
    Task RefreshAsync(JournalEntry entry, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Refreshing a whole journal can report float progress and be cancelled; both arguments are
    /// optional.
    /// </summary>
    Task RefreshAllAsync(Guid journalId, IProgress<float> progress = null, System.Threading.CancellationToken ct = default);
}
