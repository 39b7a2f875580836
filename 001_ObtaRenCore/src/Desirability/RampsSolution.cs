namespace ObtaRen.Core.Desirability;

/// <summary>The ramps view at the current settings: one row per factor and response.</summary>
/// <param name="Rows">Factor rows first, then response rows.</param>
/// <param name="OverallDesirability">The overall desirability at <paramref name="Current"/>.</param>
/// <param name="Current">The current coded settings.</param>
public sealed record RampsSolution(IReadOnlyList<RampRow> Rows, double OverallDesirability, IReadOnlyList<double> Current);
