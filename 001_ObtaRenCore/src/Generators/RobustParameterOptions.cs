namespace ObtaRen.Core.Generators;

/// <summary>
/// Robust parameter design inputs.
/// </summary>
public sealed record RobustParameterOptions
{
    /// <summary>Inner-array factor name.</summary>
    public string InnerArrayName { get; init; } = string.Empty;

    /// <summary>Outer-array factor name.</summary>
    public string OuterArrayName { get; init; } = string.Empty;

    /// <summary>Inner-array level count (default 2).</summary>
    public int InnerContinuousLevels { get; init; } = 2;

    /// <summary>Outer-array level count (default 2).</summary>
    public int OuterContinuousLevels { get; init; } = 2;
}
