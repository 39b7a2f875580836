namespace ObtaRen.Core.Generators;

/// <summary>
/// Configuration options for Box-Behnken design generation
/// </summary>
public sealed record BoxBehnkenOptions
{
  /// <summary>
  /// Number of center points to include in the design
  /// </summary>
  /// <remarks>
  /// Default is 3. Box-Behnken designs typically include center points
  /// to estimate pure error and test for curvature.
  /// </remarks>
  public int CenterPoints { get; init; } = 3;
}
