using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Normalizes values to a percentage of the column total.
/// The Output chooses how the normalized result is expressed.
/// </summary>
/// <param name="Source">Source column name.</param>
/// <param name="Output">How to express the normalized result. Default: <see cref="NormalizeOutput.Percent"/>.</param>
[method: JsonConstructor]
public sealed record NormalizePercentOfTotal(
    string Source,
    NormalizeOutput Output = NormalizeOutput.Percent) : PreprocessingStep(Source);
