using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Standardizes to (x - mean) / standard deviation.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformZScore(
    string Source) : PreprocessingStep(Source);
