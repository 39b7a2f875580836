using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Takes e to the power of each value.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformExp(
    string Source) : PreprocessingStep(Source);
