using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Subtracts the column mean.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformCenter(
    string Source) : PreprocessingStep(Source);
