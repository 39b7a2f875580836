using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Takes the logarithm of each value; values below ZeroFloor are raised to it first.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformLog(
    string Source,
    LogBase Base = LogBase.Log10,
    double? ZeroFloor = null) : PreprocessingStep(Source);
