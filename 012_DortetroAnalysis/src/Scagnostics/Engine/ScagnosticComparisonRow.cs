namespace Dortetro.Analysis.Scagnostics.Engine;

/// <summary>
/// One row of the scagnostics-versus-classical comparison: the category, the scagnostic measure and
/// its score, the classical evidence, how far the two agree, and the verdict.
/// </summary>
public sealed record ScagnosticComparisonRow(
    string Category,
    string Measure,
    double Score,
    string ClassicalEvidence,
    ScagnosticConsensus Consensus,
    string Verdict);
