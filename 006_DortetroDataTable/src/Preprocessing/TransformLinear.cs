using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Computes Multiplier * x + Offset.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformLinear(
    string Source,
    double Multiplier = 1,
    double Offset = 0) : PreprocessingStep(Source);
