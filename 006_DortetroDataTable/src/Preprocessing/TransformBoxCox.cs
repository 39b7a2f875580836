using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Box-Cox transform (x^Lambda - 1) / Lambda, or log(x) at Lambda 0.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformBoxCox(
    string Source,
    double Lambda) : PreprocessingStep(Source);
