using ObtaRen.Core.Design;

namespace ObtaRen.Core.Optimal;

/// <summary>
/// Outcome of an exact-design construction: the chosen design plus the achieved
/// criterion value and its efficiencies.
/// </summary>
/// <param name="Design">The constructed design matrix.</param>
/// <param name="Criterion">Which criterion was used.</param>
/// <param name="CriterionValue">The value of the criterion at the final design.</param>
/// <param name="DEfficiency">The D-efficiency of the design; NaN when undefined.</param>
/// <param name="AEfficiency">The A-efficiency of the design; NaN when undefined.</param>
/// <param name="RandomStartsUsed">How many random starts were used.</param>
/// <param name="Warnings">Non-fatal observations.</param>
/// <param name="CenterRuns">The number of center runs in the design.</param>
/// <param name="ReplicateRuns">The number of replicate runs in the design.</param>
/// <param name="PureErrorDf">The pure-error degrees of freedom in the design.</param>
/// <param name="LackOfFitDf">The lack-of-fit degrees of freedom in the design.</param>
/// <param name="GEfficiency">The G-efficiency of the design; NaN when undefined.</param>
public sealed record OptimalDesignResult(
    DesignMatrix Design,
    OptimalityCriterion Criterion,
    double CriterionValue,
    double DEfficiency,
    double AEfficiency,
    int RandomStartsUsed,
    IReadOnlyList<string> Warnings,
    int CenterRuns = 0,
    int ReplicateRuns = 0,
    int PureErrorDf = 0,
    int LackOfFitDf = 0,
    double GEfficiency = double.NaN);
