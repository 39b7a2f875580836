/*
 * Init-only settings where Runs must be given at creation, Seed defaults to zero and MaximinTrials
 * to twenty.
 */
namespace ObtaRen.Core.Generators;

public sealed record LatinHypercubeOptions
{
    public required int Runs { get; init; }
    public int Seed { get; init; }
    public int MaximinTrials { get; init; } = 20;
}
