namespace ObtaRen.Core.Staleness;

/// <summary>
/// The per-session registry of staleness sections — one per result kind. A facade registers a
/// section for each result-kind-producing command at startup, marks it computed after a result lands,
/// and calls <see cref="InvalidateAll"/> when the design changes. Pure and testable, like
/// <see cref="OutputRegistry"/>.
/// </summary>
public sealed class StalenessTracker
{
    /// <summary>
    /// Keyed by kind, so a second Register for the same kind overwrites the entry in place and
    /// keeps its original enumeration position.
    /// </summary>
    private readonly Dictionary<ResultKind, StalenessSection> _sections = new();

    /// <summary>The registered sections, in registration order.</summary>
    public IReadOnlyCollection<IStaleness> Sections => _sections.Values;

    /// <summary>
    /// Add a section for one result kind: <paramref name="hasResult"/> says whether there is a result
    /// in the session, <paramref name="fingerprint"/> returns the current fingerprint to compare.
    /// Replaces any earlier section for the same kind.
    /// </summary>
    public StalenessSection Register(ResultKind kind, Func<bool> hasResult, Func<string> fingerprint)
    {
        var section = new StalenessSection(kind, hasResult, fingerprint);
        // Replacing drops the old section object; callers still holding it mark or invalidate a
        // section the tracker no longer reads.
        _sections[kind] = section;
        return section;
    }

    /// <summary>The section for one result kind, or <c>null</c> when none is registered.</summary>
    public StalenessSection? Section(ResultKind kind) =>
        _sections.TryGetValue(kind, out var s) ? s : null;

    /// <summary>Mark one section computed — call once a result of that kind lands. No-op for an unknown kind.</summary>
    public void MarkComputed(ResultKind kind) => Section(kind)?.MarkComputed();

    /// <summary>Invalidate one section explicitly. No-op for an unknown kind.</summary>
    public void Invalidate(ResultKind kind) => Section(kind)?.Invalidate();

    /// <summary>Invalidate every section — call when the design changes.</summary>
    public void InvalidateAll()
    {
        // Sections whose result was never computed are invalidated too; whether that makes them
        // stale is the section's own rule.
        foreach (var section in _sections.Values)
            section.Invalidate();
    }

    /// <summary>Whether the section for <paramref name="kind"/> is stale; <c>false</c> when none is registered.</summary>
    public bool IsStale(ResultKind kind) => Section(kind)?.IsStale ?? false;

    /// <summary>The currently stale kinds, in result-kind order.</summary>
    public IReadOnlyList<ResultKind> StaleKinds() =>
        _sections.Values.Where(s => s.IsStale).Select(s => s.Kind).OrderBy(k => (int)k).ToList();

    /// <summary>Whether any registered section is stale.</summary>
    public bool AnyStale => _sections.Values.Any(s => s.IsStale);
}
