using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Raises each value to Exponent.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformPower(
    string Source,
    double Exponent) : PreprocessingStep(Source);
