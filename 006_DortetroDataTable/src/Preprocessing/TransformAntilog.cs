using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// Raises the log base to the power of each value.
/// </summary>
/// <param name="Source">Source column name.</param>
[method: JsonConstructor]
public sealed record TransformAntilog(
    string Source,
    LogBase Base = LogBase.Log10) : PreprocessingStep(Source);
