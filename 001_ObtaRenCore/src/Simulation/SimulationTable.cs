namespace ObtaRen.Core.Simulation;

/// <summary>
/// Raw simulated data in a table form: rows of factor draws (coded) and
/// response draws. No formatting, no statistics, just the numbers.
/// </summary>
public sealed record SimulationTable(
    IReadOnlyList<string> FactorNames,
    IReadOnlyList<string> ResponseNames,
    double[][] FactorDrawsCoded,
    double[][] ResponseDraws);
