/*
 * Edits the caller's journal documents in place: journal-level calls find a document by Id, change
 * its Entries, renumber Position where entries move or go, and stamp LastModifiedUtc through
 * Touch. Refreshing relies on two optional delegates: a RefreshCallback producing cached render
 * state and a FingerprintProvider whose value is stored on refresh and compared by IsStale.
 * Without them, refreshes do nothing and nothing is stale.
 */
using System.Text.Json;
using Dortetro.Output.Options;

namespace Dortetro.Output.Journal;

public sealed class JournalService : IJournalService
{
    private readonly IList<JournalDocument> _journals;
    private readonly RefreshCallback? _refresh;
    private readonly FingerprintProvider? _fingerprint;
    private readonly TimeProvider _clock;

    public JournalService(
        IList<JournalDocument> journals,
        RefreshCallback? refreshCallback = null,
        FingerprintProvider? fingerprintProvider = null,
        TimeProvider? timeProvider = null)
    {
        _journals = journals ?? throw new ArgumentNullException(nameof(journals));
        _refresh = refreshCallback;
        _fingerprint = fingerprintProvider;
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns a copy, so callers cannot add or remove documents through it; the documents
    /// themselves are shared.
    /// </summary>
    public IReadOnlyList<JournalDocument> ListJournals() => _journals.ToList().AsReadOnly();

    public JournalDocument? FindJournal(Guid journalId) => _journals.FirstOrDefault(j => j.Id == journalId);

    public JournalEntry? AddEntry(Guid journalId, JournalEntry entry)
    {
        if (entry == null)
            return null;
        JournalDocument? journal = FindJournal(journalId);
        if (journal == null)
            return null;
        // Appends at the end: three existing entries give the new one Position 3.
        entry.Position = journal.Entries.Count;
        journal.Entries.Add(entry);
        Touch(journal);
        return entry;
    }

    public int RemoveEntries(Guid journalId, IEnumerable<Guid> entryIds)
    {
        JournalDocument? journal = FindJournal(journalId);
        if (journal == null || entryIds == null)
            return 0;
        // Duplicate ids collapse; matches are copied first because removing from the collection
        // while enumerating it would throw.
        HashSet<Guid> ids = new(entryIds);
        List<JournalEntry> toRemove = [.. journal.Entries.Where(e => ids.Contains(e.Id))];
        foreach (JournalEntry entry in toRemove)
            journal.Entries.Remove(entry);
        // Removing B from A0 B1 C2 leaves A0 C1.
        RenumberPositions(journal);
        if (toRemove.Count > 0) Touch(journal);
        return toRemove.Count;
    }

    public bool ReorderEntry(Guid journalId, Guid entryId, int newPosition)
    {
        JournalDocument? journal = FindJournal(journalId);
        if (journal == null)
            return false;
        JournalEntry? entry = journal.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry == null)
            return false;
        int oldPosition = journal.Entries.IndexOf(entry);
        // In a three-entry journal, 10 clamps to 2 and -1 to 0; landing on the current index
        // returns false.
        int clamped = Math.Clamp(newPosition, 0, journal.Entries.Count - 1);
        if (clamped == oldPosition) return false;
        journal.Entries.RemoveAt(oldPosition);
        // The index applies after removal: moving A to 2 in A B C gives B C, then B C A.
        journal.Entries.Insert(clamped, entry);
        RenumberPositions(journal);
        Touch(journal);
        return true;
    }

    public bool UpdateOverride(Guid journalId, Guid entryId, IPresentationOptions? overrideOptions)
    {
        JournalDocument? journal = FindJournal(journalId);
        JournalEntry? entry = journal?.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry == null || journal == null) return false;
        // Null clears the override.
        entry.OutputOptionsOverride = overrideOptions;
        Touch(journal);
        return true;
    }

    public bool IsStale(JournalEntry entry)
    {
        if (entry == null || _fingerprint == null) return false;
        // An empty stored fingerprint means unknown, so the entry counts as fresh.
        if (string.IsNullOrEmpty(entry.SourceDataFingerprint)) return false;
        return entry.SourceDataFingerprint != _fingerprint(entry);
    }

    public async Task RefreshAsync(JournalEntry entry, CancellationToken ct = default)
    {
        if (entry == null || _refresh == null) return;
        CachedRenderState? state = await _refresh(entry, ct).ConfigureAwait(false);
        // A null result keeps the old cache, but the fingerprint is still replaced; the journal
        // itself is not touched.
        if (state != null) entry.CachedRenderState = state;
        if (_fingerprint != null) entry.SourceDataFingerprint = _fingerprint(entry);
    }

    public async Task RefreshAllAsync(Guid journalId, IProgress<float>? progress = null, CancellationToken ct = default)
    {
        JournalDocument? journal = FindJournal(journalId);
        if (journal == null || _refresh == null)
            return;
        int total = journal.Entries.Count;
        // An empty journal reports completion and leaves LastRefreshedUtc unchanged.
        if (total == 0)
        {
            progress?.Report(1f);
            return;
        }
        int done = 0;
        // Iterates a snapshot so entries changing during awaits cannot break the loop; a cancelled
        // run keeps entries already refreshed but sets no timestamps.
        foreach (JournalEntry entry in journal.Entries.ToList())
        {
            ct.ThrowIfCancellationRequested();
            await RefreshAsync(entry, ct).ConfigureAwait(false);
            done++;
            // Four entries report 0.25, 0.5, 0.75 and 1.
            progress?.Report((float)done / total);
        }
        journal.LastRefreshedUtc = _clock.GetUtcNow();
        Touch(journal);
    }

    private void Touch(JournalDocument journal) => journal.LastModifiedUtc = _clock.GetUtcNow();

    private static void RenumberPositions(JournalDocument journal)
    {
        for (int i = 0; i < journal.Entries.Count; i++)
            journal.Entries[i].Position = i;
    }

    /// <summary>Composition-root helper — the fixed default set of documents (<see cref="JournalDocument.DefaultTitles"/>), one fresh instance per call.</summary>
    public static List<JournalDocument> CreateDefaultJournals() =>
        JournalDocument.DefaultTitles.Select(t => new JournalDocument { Title = t }).ToList();

    /// <summary>
    /// A null result keeps the existing cached state.
    /// </summary>
    public delegate Task<CachedRenderState?> RefreshCallback(JournalEntry entry, CancellationToken ct);
    public delegate string FingerprintProvider(JournalEntry entry);
}
