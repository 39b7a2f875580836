/*
 * Defines the settings and result records of a robust-parameter analysis: an SN objective with
 * options, per-row SN summaries, per-level averages, and per-factor spans with ranks.
 */
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Analysis;

public sealed record RobustParameterAnalysisOptions
{
    public SnrObjective Objective { get; init; } = SnrObjective.NominalIsBest;

    /// <summary>
    /// Nullable, so null means no mean target is set.
    /// </summary>
    public double? MeanTarget { get; init; }

    public double AdjustmentSnFraction { get; init; } = 0.5;
}

public sealed record InnerRowSummary(int Row, double SnRatio, double Mean, double StdDev, int Count);

public sealed record LevelEffect(
    double CodedLevel,
    object NaturalLevel,
    double MeanSn,
    double MeanResponse,
    int RowCount);

public sealed record FactorResponse(
    Factor Factor,
    IReadOnlyList<LevelEffect> Levels,
    double SnSpan,
    int SnRank,
    double MeanSpan,
    int MeanRank);
