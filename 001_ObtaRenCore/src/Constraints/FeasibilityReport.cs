using System.Collections.Generic;
using System.Linq;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// Design-level diagnosis of a constraint set against a design’s characteristic space:
/// whether the set is feasible at all, roughly how much of the design space it leaves
/// runnable, and — per constraint — which corners each one kills. Produced by
/// <see cref="ConstraintDiagnostics.Diagnose"/>. Pure C#: no I/O, no logging.
/// </summary>
/// <param name="CornersTotal">Size of the design’s characteristic space (usually 2^k).</param>
/// <param name="CornersBlocked">How many corners the set excludes; equal to <paramref name="CornersTotal"/> together with a zero volume fraction means infeasible.</param>
/// <param name="CornersEnumerated">False when the design has more factors than the enumerable limit, so the corner counts are non-authoritative and only <see cref="FeasibleVolumeFraction"/> is meaningful.</param>
/// <param name="FeasibleVolumeFraction">Estimated fraction of the design range that satisfies every constraint, in [0, 1]; 0 when infeasible, 1 when no constraint can ever bind over the swept range.</param>
/// <param name="PerConstraint">One entry per constraint, in declaration order.</param>
public sealed record FeasibilityReport(
    int CornersTotal,
    int CornersBlocked,
    bool CornersEnumerated,
    double FeasibleVolumeFraction,
    IReadOnlyList<ConstraintDiagnosis> PerConstraint)
{
    /// <summary>True when the set leaves no runnable corner (every corner blocked and volume fraction 0).</summary>
    public bool IsInfeasible => CornersBlocked >= CornersTotal && FeasibleVolumeFraction <= 0.0;

    /// <summary>
    /// True when there is at least one constraint and no single constraint individually
    /// excludes any corner — a warning that the set carries dead weight.
    /// </summary>
    public bool ExcludesNothing => PerConstraint.Count > 0 && PerConstraint.All(static d => d.BlocksNothing);
}
