/*
 * Immutable record holding a term name with read-only X and power sequences.
 */
namespace ObtaRen.Core.Evaluation;

public sealed record PowerCurve(
    string Term,
    IReadOnlyList<double> X,
    IReadOnlyList<double> Power);
