using System;
using System.Collections.Generic;
using ObtaRen.Core.Analysis;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Wraps a fitted <see cref="GlmFit"/> as a response predictor, multiplying each
/// prediction by a constant scale. The intervals scale by the same constant.
/// </summary>
public sealed class GlmResponsePredictor : IIntervalResponsePredictor
{
    private readonly GlmFit _fit;
    private readonly double _scale;

    public GlmResponsePredictor(GlmFit fit, double scale = 1)
    {
        ArgumentNullException.ThrowIfNull(fit);
        // The scale must be positive so that multiplying keeps each lower bound below its upper
        // bound.
        if (!double.IsFinite(scale) || scale <= 0)
            throw new ArgumentOutOfRangeException(nameof(scale), scale, "The scale must be finite and positive.");
        _fit = fit;
        _scale = scale;
    }

    public double PredictNatural(IReadOnlyList<double> codedPoint) => _fit.Predict(codedPoint) * _scale;

    public RsmPrediction PredictNaturalWithIntervals(IReadOnlyList<double> codedPoint)
    {
        GlmPrediction p = _fit.PredictWithIntervals(codedPoint);
        // The last two fields are NaN because a GLM prediction gives no values for them.
        return new RsmPrediction(p.Fit * _scale, p.CiLower * _scale, p.CiUpper * _scale,
            p.PiLower * _scale, p.PiUpper * _scale, double.NaN, double.NaN);
    }
}
