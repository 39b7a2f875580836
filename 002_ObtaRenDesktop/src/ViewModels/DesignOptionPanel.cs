namespace ObtaRen.Desktop.ViewModels;

/// <summary>The derived option panels a design class surfaces; several can be combined.</summary>
[Flags]
public enum DesignOptionPanel
{
    None = 0,
    CcdType = 1 << 0,
    CenterPoints = 1 << 1,
    FractionTable = 1 << 2,
    Optimal = 1 << 3,
    Mixture = 1 << 4,
    ContinuousLevels = 1 << 5,
    ClassicalRobustness = 1 << 6,
    DsdHint = 1 << 7,
    Lhs = 1 << 8,
    TaguchiArray = 1 << 9,
    Nested = 1 << 10,
    SimplexDegree = 1 << 11,
    ExtremeVertices = 1 << 12,
    MixtureAugmentation = 1 << 13,
    CombinedMixture = 1 << 14,
}
