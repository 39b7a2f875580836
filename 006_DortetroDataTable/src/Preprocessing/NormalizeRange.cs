using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Normalizes a column's values to a custom range.
/// Lower and Upper anchors can be the column minimum, maximum,
/// or a user-defined constant.
/// The Output chooses how the normalized result is expressed.
/// </summary>
/// <param name="Source">Source column name.</param>
/// <param name="Lower">Reference point for the lower end of the range. Default: <see cref="NormalizeReference.Min"/>.</param>
/// <param name="Upper">Reference point for the upper end of the range. Default: <see cref="NormalizeReference.Max"/>.</param>
/// <param name="LowerCustom">
/// User-defined value used when <paramref name="Lower"/> is
/// <see cref="NormalizeReference.Custom"/>. Default: 0.
/// </param>
/// <param name="UpperCustom">
/// User-defined value used when <paramref name="Upper"/> is
/// <see cref="NormalizeReference.Custom"/>. Default: 100.
/// </param>
/// <param name="Output">How to express the normalized result. Default: <see cref="NormalizeOutput.Percent"/>.</param>
[method: JsonConstructor]
public sealed record NormalizeRange(
    string Source,
    NormalizeReference Lower = NormalizeReference.Min,
    NormalizeReference Upper = NormalizeReference.Max,
    double LowerCustom = 0,
    double UpperCustom = 100,
    NormalizeOutput Output = NormalizeOutput.Percent) : PreprocessingStep(Source);
