namespace ObtaRen.Core.Simulation;

/// <summary>
/// A categorical input grid. Each factor declares a fixed set of levels in coded
/// units.
/// </summary>
public sealed record GridFactor(
    string Name,
    double[] Levels,
    double Spread,
    InputDistribution Kind);

/// <summary>
/// Simulation output for one grid combination: the coded level vector plus
/// per-response simulated statistics.
/// </summary>
public sealed record GridCell(
    double[] LevelsCoded,
    IReadOnlyList<ResponseSimStats> Responses,
    double OverallDefectRate);

/// <summary>
/// Ordered, display-ready grid simulation output.
/// </summary>
public sealed record GridSimulationResult(
    IReadOnlyList<string> FactorNames,
    IReadOnlyList<string> ResponseNames,
    IReadOnlyList<GridCell> Cells);

/// <summary>
/// Raw simulated data for one grid combination. Mirrors
/// <c>SimulationTable</c>: each row is a run / Monte Carlo draw.
/// </summary>
public sealed record GridCellDraws(
    double[] LevelsCoded,
    double[][] ResponseDraws);

/// <summary>
/// Ordered raw grid simulation data suitable for CSV/Excel export.
/// </summary>
public sealed record GridSimulationTable(
    IReadOnlyList<string> FactorNames,
    IReadOnlyList<string> ResponseNames,
    IReadOnlyList<GridCellDraws> Cells);
