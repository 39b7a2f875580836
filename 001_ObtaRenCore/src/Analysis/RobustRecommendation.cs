using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// A single factor in the recommended final configuration.
/// </summary>
/// <param name="Factor">Factor being set.</param>
/// <param name="CodedSetting">Coded level at which the factor is set.</param>
/// <param name="NaturalSetting">Actual level (natural unit).</param>
/// <param name="IsAdjustmentFactor">True if this factor was selected as the
/// adjustment factor.</param>
public sealed record FactorRecommendation(
    Factor Factor,
    double CodedSetting,
    object? NaturalSetting,
    bool IsAdjustmentFactor);

/// <summary>
/// Recommended final configuration for the response.
/// </summary>
/// <param name="Settings">Recommended level per factor.</param>
/// <param name="AdjustmentFactor">The factor used for fine adjustment of the mean.
/// Null if there is none.</param>
/// <param name="PredictedSn">Signal-to-noise ratio predicted at this configuration.</param>
/// <param name="PredictedMean">Predicted mean response.</param>
/// <param name="Notes">Notes about the recommendation.</param>
public sealed record RobustRecommendation(
    IReadOnlyList<FactorRecommendation> Settings,
    Factor? AdjustmentFactor,
    double PredictedSn,
    double PredictedMean,
    IReadOnlyList<string> Notes);
