using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Takes asin(sqrt(x)) of each proportion.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformArcsinSqrt(
    string Source) : PreprocessingStep(Source);
