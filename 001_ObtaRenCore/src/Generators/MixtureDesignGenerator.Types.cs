
namespace ObtaRen.Core.Generators;

/// <summary>
/// Configuration options shared by every classical mixture design (simplex lattice, centroid,
/// axial). Defaults reflect the most common practical choices: include the overall centroid for
/// ML-model reduction checks, include axial check-blends for ternaries.
/// </summary>
public sealed record MixtureAugmentationOptions
{
    /// <summary>Include one overall centroid run (1 ⋯ 1 / K). Default <c>true</c>.</summary>
    public bool OverallCentroid { get; init; } = true;

    /// <summary>Include 1:1 binary blends at every edge midpoint (axial check-blends). Default
    /// <c>true</c>.</summary>
    public bool AxialCheckBlends { get; init; } = true;

    /// <summary>Number of extra replicate centroid runs (for lack-of-fit / pure-error testing).
    /// Default 0 (no replication).</summary>
    public int ReplicatedRuns { get; init; } = 0;
}
/// <summary>
/// Configuration for the classical simplex-lattice design. <see cref="Degree"/> must be ≥ 1; the
/// number of points is C(K + Degree − 1, Degree), which explodes for K &gt; 4 (e.g. K = 5,
/// Degree = 3 → 35 runs). Consider <see cref="Optimal.MixtureOptimalDesignGenerator"/> for
/// resource-constrained ternary/quaternary problems where a G-optimal subset suffices.
/// </summary>
public sealed record SimplexLatticeOptions
{
    /// <summary>The lattice degree m (must be ≥ 1). m = 1 is the simplex extreme vertices only;
    /// m = 2 is vertices plus binary midpoints; m = 3 adds ternary interior points (1/3-3); ...;
    /// m = K is the centroid-only design.</summary>
    public int Degree { get; init; } = 2;

    /// <summary>Augmentation options (overall centroid, axial check-blends, replicates); null adds none.</summary>
    public MixtureAugmentationOptions? Augmentation { get; init; }
}
/// <summary>Configuration for the simplex-centroid design.</summary>
public sealed record SimplexCentroidOptions
{
    /// <summary>Augmentation options (overall centroid, axial check-blends, replicates).</summary>
    public MixtureAugmentationOptions Augmentation { get; init; }
}
