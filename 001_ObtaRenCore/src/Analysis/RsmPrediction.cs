namespace ObtaRen.Core.Analysis;

/// <summary>
/// Point prediction result with confidence and prediction intervals.
/// </summary>
public sealed record RsmPrediction(
    double Fit,
    double CiLower,
    double CiUpper,
    double PiLower,
    double PiUpper,
    double SeFit = double.NaN,
    double SePrediction = double.NaN);
