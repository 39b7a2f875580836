using System.Collections.Generic;

namespace ObtaRen.Core.Simulation;

/// <summary>
/// Simulated response data: the response names and the matrix of values.
/// </summary>
public sealed record SimulatedData(IReadOnlyList<string> ResponseNames, double[,] Values);
