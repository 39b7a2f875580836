using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Takes the logit log(x / (1 - x)) of each proportion.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformLogit(
    string Source) : PreprocessingStep(Source);
