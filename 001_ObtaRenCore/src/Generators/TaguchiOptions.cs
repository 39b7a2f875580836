namespace ObtaRen.Core.Generators;

/// <summary>
/// Settings for building a Taguchi design; init-only, so fixed once the record is created.
/// </summary>
public sealed record TaguchiOptions
{
    /// <summary>
    /// Taguchi array name, e.g. "L4", "L9", "L18", "L27".
    /// </summary>
    public string ArrayName { get; init; } = "";

    /// <summary>
    /// Default continuous-factor level count.
    /// </summary>
    public int ContinuousLevels { get; init; } = 2;
}
