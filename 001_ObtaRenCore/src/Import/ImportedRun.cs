namespace ObtaRen.Core.Import;

/// <summary>One run of an imported Design-Expert study, in natural units.</summary>
/// <param name="StdOrder">The standard order (1-based).</param>
/// <param name="RunOrder">The run order (1-based).</param>
/// <param name="Block">The block number (1-based).</param>
/// <param name="BlockName">The block's name, or empty.</param>
/// <param name="PointType">The point type as the file names it (Factorial, Axial, Center, Vertex, …).</param>
/// <param name="RowStatus">The row status (Normal, Ignored, …).</param>
/// <param name="FactorValues">Per factor: a number, a categorical level label, or null when missing.</param>
/// <param name="ResponseValues">Per response: the measured value, or null when missing.</param>
public sealed record ImportedRun(
    int StdOrder,
    int RunOrder,
    int Block,
    string BlockName,
    string PointType,
    string RowStatus,
    IReadOnlyList<object?> FactorValues,
    IReadOnlyList<double?> ResponseValues);
