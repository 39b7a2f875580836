namespace ObtaRen.Core.Audit;

using System;
using System.Collections.Generic;

/// <summary>
/// Offline verification of an audit trail's hash chain (C4.3.4, rule 30).
/// </summary>
/// <remarks>
/// The verifier answers one question: is this log a single, unbroken,
/// internally consistent history? Each entry's <c>BeforeHash</c> must
/// equal the previous entry's <c>AfterHash</c>; the project must be in
/// the state the log claims it is in; and no entry may carry evidence of
/// having been edited while it stayed in place (which would break either
/// of the two checks above at once).
///
/// <para>This is deliberately tamper <em>evidence</em>, not tamper
/// <em>prevention</em>: nothing here prevents a person with filesystem
/// access from rewriting the whole tail of the log and recomputing every
/// hash to match. Doing so leaves no trace here. That limitation is
/// inherent to a hash chain with no signing key or external witness, and
/// it is not something this class can fix on its own. What it does
/// detect is the far more common event: an entry edited in place. A file
/// that fails verification here was not produced by the normal append
/// path, and should not be trusted until the difference is explained.</para>
/// </remarks>
/// <seealso cref="AuditIssue"/>
/// <seealso cref="AuditVerificationResult"/>
public static class AuditVerifier
{
    /// <summary>
    /// Verifies an entry sequence, optionally against the live project state.
    /// </summary>
    /// <param name="entries">The entries, in log order.</param>
    /// <param name="currentProjectHash">
    /// The project's current content-relevant state hash, or
    /// <see langword="null"/> to skip the state-consistency check (useful
    /// when verifying an off-site copy whose live project is unavailable).
    /// </param>
    /// <param name="malformedLines">
    /// Lines that could not be parsed as a JSON object, so are not in
    /// <paramref name="entries"/> at all. Supplied by the reader.
    /// </param>
    public static AuditVerificationResult Verify(
        IReadOnlyList<AuditEntry> entries,
        string? currentProjectHash = null,
        int malformedLines = 0)
    {
        var issues = new List<AuditIssue>();

        // A malformed-lines issue is pinned to index 0 because the damaged lines have no place in
        // the entry sequence; it is reported even when every parsed entry chains correctly.
        if (malformedLines > 0)
        {
            issues.Add(new AuditIssue(
                AuditIssueKind.MalformedLines,
                Index: 0,
                malformedLines + " audit line(s) are damaged or unreadable"));
        }

        for (int i = 0; i < entries.Count; i++)
        {
            AuditEntry entry = entries[i];

            // The chain itself: entry i must start where entry i-1 ended.
            // "-" is only legitimate when the log was adopted mid-life
            // and this is its first entry; a later entry never has one,
            // so it is compared like any other hash.
            if (i > 0 && !HashEquals(entry.BeforeHash, entries[i - 1].AfterHash))
            {
                // Index is one-based: the break between zero-based entries i-1 and i is
                // reported against entry i+1, matching the message text.
                issues.Add(new AuditIssue(
                    AuditIssueKind.BrokenChain,
                    Index: i + 1,
                    "chain broken between entry " + i + " and " + (i + 1)));
            }

            // A non-mutating entry changed nothing in the project by
            // definition, so its before/after hashes must be identical.
            // Any difference means the recorded intent and the recorded
            // result disagree, and no application edit path produces that.
            if (AuditActions.IsNonMutating(entry.Action)
                && entry.BeforeHash != "-"
                && !HashEquals(entry.BeforeHash, entry.AfterHash))
            {
                // A "-" BeforeHash is exempt here too, so an adopted log's first entry is not
                // flagged for lacking a prior state to compare.
                issues.Add(new AuditIssue(
                    AuditIssueKind.ExternalModification,
                    Index: i + 1,
                    "entry " + (i + 1) + " (" + entry.Action
                    + "): state changed outside the application"));
            }
        }

        // The most recent entry must describe the project as it is right
        // now. Skipped when the caller has no live project (off-site copy,
        // detached verifier): passing null means "not checked", not "ok".
        if (currentProjectHash is not null && entries.Count > 0)
        {
            // Only the last AfterHash is compared; an empty log skips this check, so a live
            // project with no entries yields no mismatch issue.
            string last = entries[entries.Count - 1].AfterHash;
            if (!HashEquals(last, currentProjectHash))
            {
                issues.Add(new AuditIssue(
                    AuditIssueKind.CurrentStateMismatch,
                    Index: entries.Count,
                    "current project state does not match the last audit entry"));
            }
        }

        // Valid is true only when no issue of any kind was added, including malformed lines alone.
        return new AuditVerificationResult(issues.Count == 0, entries.Count, issues);
    }

    // Case-insensitive ordinal comparison: an uppercase-hex hash and a
    // lowercase-hex hash of the same value compare equal, so a casing
    // difference between two hash producers does not report a broken chain.
    private static bool HashEquals(string a, string b)
    {
        // Either argument being null compares equal only to another null, and no exception is
        // thrown.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
