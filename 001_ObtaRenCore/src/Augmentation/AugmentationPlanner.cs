/*
 * Declares immutable option and result records for augmenting a design, by fold-over or by axial
 * runs; the axial result wraps the general augmentation result.
 */
using ObtaRen.Core.Design;
using ObtaRen.Core.Generators;

namespace ObtaRen.Core.Augmentation;

public sealed record FoldOverOptions
{
    public FoldOverMode Mode { get; init; }
    public int FactorIndex { get; init; }
    /// <summary>
    /// Nullable, so an unset count stays distinct from zero center points.
    /// </summary>
    public int? CenterPoints { get; init; }
}

public sealed record AxialAugmentationOptions
{
    public AxialPlacement Placement { get; init; } = AxialPlacement.FaceCentered;
    public double Alpha { get; init; } = 1.0;
    public int CenterPoints { get; init; } = 2;
}

public sealed record AxialAugmentationResult(
    AugmentationResult Augmentation,
    double Alpha,
    int FactorialRuns,
    bool LeavesFactorRanges);

public sealed record AugmentationResult(
    AugmentationKind Kind,
    DesignMatrix Design,
    int OriginalRunCount,
    int AddedRunCount,
    IReadOnlyList<string> Warnings,
    AliasStructure? Aliases = null);
