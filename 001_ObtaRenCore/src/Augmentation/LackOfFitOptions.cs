/*
 * Holds lack-of-fit augmentation settings with defaults: two added runs, five grid levels, 20,000
 * candidates, seed zero.
 */
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
namespace ObtaRen.Core.Augmentation;
public sealed record LackOfFitOptions
{
    public int AdditionalRuns { get; init; } = 2;
    public int GridLevels { get; init; } = 5;
    public int MaxCandidates { get; init; } = 20_000;
    public int Seed { get; init; }
}
