/*
 * Init-only settings: ContinuousLevels defaults to two, and CenterPoints to zero unless set.
 */
namespace ObtaRen.Core.Generators;

public sealed record FullFactorialOptions
{
    public int ContinuousLevels { get; init; } = 2;
    public int CenterPoints { get; init; }
}
