namespace ObtaRen.Core.Validation;

/// <summary>
/// One OQ self-test check: a named, categorized calculation verification that either
/// returns normally (check passed) or throws to signal a deviation (check failed).
/// </summary>
public sealed class OqCheck
{
    /// <summary>Stable ID for certificate references, e.g. "STAT-001".</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable German check name for the report.</summary>
    public required string Name { get; init; }

    /// <summary>Topic group for report sections (e.g. "Wahrscheinlichkeitsverteilungen").</summary>
    public required string Category { get; init; }

    /// <summary>Normative reference standard or independent source, e.g.
    /// "R 4.4.2 pf(7, 5, 14, lower.tail=FALSE)" — as documented in docs/statistical-references.md.</summary>
    public required string Reference { get; init; }

    /// <summary>Applied tolerance, e.g. "|Δ| ≤ 1e-10" or "exact match".</summary>
    public required string Tolerance { get; init; }

    /// <summary>Check body: executes a real package function and compares against the
    /// reference via <see cref="OqAssert"/>; returns normally iff the check passes.</summary>
    public required Action Verify { get; init; }

    /// <summary>Code references documenting this check; metadata only, does not affect
    /// the check's execution. Empty by default.</summary>
    public IReadOnlyList<string> CodeRefs { get; init; } = [];
}
