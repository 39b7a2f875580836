using System;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Options controlling simplex sampling and optional robustness checks.
/// </summary>
public sealed record MixtureDesirabilityOptions
{
    /// <summary>Simplex lattice degree (h of a {q,h} lattice).</summary>
    public int LatticeDegree { get; init; } = 20;

    public int RefineSteps { get; init; } = 4000;

    /// <summary>
    /// The fixed default of 0 makes repeated runs with equal options sample the same candidates.
    /// </summary>
    public int Seed { get; init; } = 0;

    /// <summary>Absolute proportion uncertainty used for Monte Carlo scoring.</summary>
    public double RobustSpread { get; init; } = 0.0;

    /// <summary>
    /// Works together with RobustSpread, whose default of 0.0 adds no proportion uncertainty.
    /// </summary>
    public int RobustDraws { get; init; } = 200;

    /// <summary>Optional feasibility predicate on proportions.</summary>
    public Func<double[], bool>? Feasible { get; init; }
}
