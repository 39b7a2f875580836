namespace ObtaRen.Core.Validation;

/// <summary>
/// One machine-checked operational requirement, captured at validation
/// time. Used by IQ (Installation Qualification) reviewers to confirm
/// that the environment in which the package was generated met the
/// required baseline.
/// </summary>
public sealed record IqRequirementCheck(
    /// <summary>Short identifier, e.g. "OS family".</summary>
    string Name,
    /// <summary>The requirement as authored.</summary>
    string Required,
    /// <summary>The actual value found.</summary>
    string Actual,
    /// <summary>Whether <paramref name="Actual"/> satisfies <paramref name="Required"/>.</summary>
    bool Passed);
