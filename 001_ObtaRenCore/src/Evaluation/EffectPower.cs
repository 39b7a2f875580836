namespace ObtaRen.Core.Evaluation;

/// <summary>
/// Power of one model coefficient to be distinguished from zero, given its (relative) variance of estimate.
/// </summary>
public sealed record EffectPower(string Label, double Power, double RelativeVariance);

/// <summary>
/// Scaled prediction variance along one factor in coded units.
/// </summary>
public sealed record PredictionVarianceProfile(string Factor, IReadOnlyList<double> Coded, IReadOnlyList<double> ScaledPredictionVariance);

/// <summary>
/// Points of a fraction-of-design-space curve; Fraction and ScaledPredictionVariance are read as
/// paired lists.
/// </summary>
public sealed record FdsCurve(IReadOnlyList<double> Fraction, IReadOnlyList<double> ScaledPredictionVariance);

/// <summary>
/// Design diagnostics: design efficiencies, correlations, VIFs, condition number, FDS.
/// </summary>
public sealed record DesignDiagnostics(
    int Runs,
    int Parameters,
    double DEfficiency,
    double AEfficiency,
    double GEfficiency,
    double ConditionNumber,
    IReadOnlyDictionary<string, double> Vif,
    double[,] CorrelationMatrix,
    IReadOnlyList<string> CorrelationLabels,
    FdsCurve FractionOfDesignSpace,
    IReadOnlyList<string> Warnings
);

/// <summary>
/// Sampling settings for the design-space check.
/// </summary>
public sealed record DesignEvaluationOptions
{
    /// <summary>
    /// More sampled points give a smoother curve but cost more time.
    /// </summary>
    public int RegionSamples { get; init; } = 4000;
    /// <summary>
    /// A fixed default seed lets the same design give the same sampled curve each time.
    /// </summary>
    public int Seed { get; init; } = 20250806;
}
