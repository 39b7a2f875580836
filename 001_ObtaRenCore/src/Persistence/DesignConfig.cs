namespace ObtaRen.Core.Persistence;

/// <summary>A snapshot of the design-build configuration: the design kind, strategy and model, the
/// run and level counts, the LHS and Optimal options, randomization and seed, and the nested, mixture,
/// process-model, Extreme Vertices and Taguchi options. The optional fields default to zero, false or
/// null, and <see cref="MixtureTotal"/> defaults to 1.0.</summary>
public sealed record DesignConfig(string DesignKind, string Strategy, string ModelKind, string CustomTerms,
    string MixtureModel, int SimplexDegree, string CcdType, int CenterPoints, int ContinuousLevels,
    string FractionalGenerators, int LhsRuns, int LhsSeed, int OptimalRuns, string Criterion, double NoiseSd,
    int OptimalLackOfFitPoints = 0, int OptimalReplicatePoints = 0, int OptimalCenterPoints = 0,
    string? Randomization = null, int? RandomSeed = null, string? NestedSpec = null,
    bool? NestedTopLevelFixed = null,
    bool MixtureAugment = false, int MixtureReplicates = 0,
    string? ProcessModelKind = null, string? AmountFactorName = null, string? AmountBlendingDegrees = null,
    int? ExtremeVerticesFaceCentroids = null, bool? ExtremeVerticesOverallCentroid = null,
    string? TaguchiArrayName = null, int? TaguchiLevels = null,
    double MixtureTotal = 1.0);
