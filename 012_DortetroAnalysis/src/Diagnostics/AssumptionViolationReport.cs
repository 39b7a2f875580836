namespace Dortetro.Analysis.Diagnostics;

/// <summary>
/// Container of multiple assumption violations with convenience accessors.
/// </summary>
public sealed record AssumptionViolationReport(IReadOnlyList<AssumptionViolation> Violations)
{
    /// <summary>
    /// Represents an empty set of assumption violations, indicating that no violations were found.
    /// </summary>
    /// <remarks>
    /// This instance can be used as a default value or placeholder when no assumption violations exist.
    /// It is immutable and shared across all consumers.
    /// </remarks>
    public static AssumptionViolationReport Empty { get; } = new(Array.Empty<AssumptionViolation>());

    /// <summary>
    /// Gets a value indicating whether there is at least one violation of assumptions.
    /// </summary>
    public bool HasAnyViolation => Violations.Count > 0;
}
