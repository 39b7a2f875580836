/*
 * Immutable records for comparing two experimental strategies: options with init-only defaults go
 * in, and a result holding a direct and a sequential path, each split into named phases with run
 * counts, comes out.
 */
using ObtaRen.Core.Design;

namespace ObtaRen.Core.Evaluation;

/// <summary>
/// Pairs a replication count with the power it reached and the total runs it needed.
/// </summary>
public sealed record PowerReplicationResult(int Replications, double AchievedPower, int TotalRuns);

public sealed record StrategyComparisonOptions
{
    public int ActiveFactors { get; init; } = -1;
    public ScreeningStrategyDesign Screening { get; init; } = ScreeningStrategyDesign.FractionalFactorial;
    public RsmStrategyDesign Rsm { get; init; } = RsmStrategyDesign.CentralComposite;
    public int ValidationRuns { get; init; } = 4;
    public int CenterPoints { get; init; } = 3;
    public int ContinuousAxes { get; init; } = -1;
    public int CategoricalLevelProduct { get; init; } = 1;
    public int FullModelParameters { get; init; }
}

public sealed record StrategyPhase(string Key, int Runs);

/// <summary>
/// TotalRuns is stored alongside Phases, not summed from them, so nothing here keeps the two
/// consistent.
/// </summary>
public sealed record StrategyPath(
    string Key,
    IReadOnlyList<StrategyPhase> Phases,
    int TotalRuns,
    int ModelParameters);

public sealed record StrategyComparisonResult(
    int FactorCount,
    int ActiveFactors,
    int ResponseCount,
    StrategyPath Direct,
    StrategyPath Sequential,
    int Savings,
    bool SequentialWins);
