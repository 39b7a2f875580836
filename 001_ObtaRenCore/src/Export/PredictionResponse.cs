using ObtaRen.Core.Transforms;

namespace ObtaRen.Core.Export;

/// <summary>Response coefficient data for emitting a prediction profiler.</summary>
public sealed record PredictionResponse(
    string Name,
    IReadOnlyList<double> Coefficients,
    ResponseTransform Transform);
