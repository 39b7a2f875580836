using System.Collections.Generic;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// Result of parsing a constraint string. Bundles the parsed
/// <see cref="IConstraint"/>s, the display label that lands in the
/// Constraints page, and the form classification relative to the design.
/// </summary>
/// <param name="Constraints">All <see cref="IConstraint"/> instances derived from the input.</param>
/// <param name="Display">Display label as it should appear on the
/// Constraints worksheet.</param>
/// <param name="Form">Constraint-to-space relationship.</param>
public sealed record ParsedConstraint(
    IReadOnlyList<IConstraint> Constraints,
    string Display,
    ConstraintForm Form);
