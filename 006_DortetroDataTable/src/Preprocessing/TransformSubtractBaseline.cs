using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Subtracts a single baseline value from all rows in a column.
/// The Anchor determines which value is used as the baseline.
/// </summary>
/// <param name="Source">Source column name.</param>
/// <param name="Anchor">Which anchor to use as the baseline. Default: <see cref="BaselineAnchor.First"/>.</param>
/// <param name="N">
/// Number of rows to average when <paramref name="Anchor"/> is
/// <see cref="BaselineAnchor.MeanOfFirstN"/>. Default: 1.
/// </param>
/// <param name="CustomValue">
/// User-defined baseline value used when <paramref name="Anchor"/> is
/// <see cref="BaselineAnchor.Custom"/>. Default: 0.
/// </param>
[method: JsonConstructor]
public sealed record TransformSubtractBaseline(
    string Source,
    BaselineAnchor Anchor = BaselineAnchor.First,
    int N = 1,
    double CustomValue = 0) : PreprocessingStep(Source);
