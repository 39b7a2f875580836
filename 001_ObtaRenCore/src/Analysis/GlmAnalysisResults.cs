/*
 * Immutable result records for a generalized linear model analysis: a deviance summary table, one
 * prediction with interval bounds, and per-observation diagnostic arrays.
 */
namespace ObtaRen.Core.Analysis;

public sealed record GlmDevianceTable(
    double NullDeviance,
    int NullDf,
    double ResidualDeviance,
    int ResidualDf,
    double ModelDeviance,
    int ModelDf,
    double ChiSquare,
    double PValue);

public sealed record GlmPrediction(
    double Fit,
    double CiLower,
    double CiUpper,
    double PiLower,
    double PiUpper,
    double LinkFit,
    double SeLink);

/// <summary>
/// Record equality compares these array references, not their contents, and callers can still
/// modify the array elements.
/// </summary>
public sealed record GlmDiagnostics(
    double[] Fitted,
    double[] LinearPredictor,
    double[] PearsonResiduals,
    double[] DevianceResiduals,
    double[] Leverage,
    double[] StandardizedDevianceResiduals);
