namespace ObtaRen.Core.Analysis;

/// <summary>
/// Complete output of a response analysis on an orthogonal array.
/// </summary>
/// <param name="RowSummaries">One summary per inner-table row.</param>
/// <param name="ResponseTables">One response table per factor.</param>
/// <param name="Recommendation">Optimal factor settings and predicted response.</param>
/// <param name="Objective">SNR objective that was used.</param>
public sealed record RobustParameterAnalysis(
    IReadOnlyList<InnerRowSummary> RowSummaries,
    IReadOnlyList<FactorResponse> ResponseTables,
    RobustRecommendation Recommendation,
    SnrObjective Objective);
