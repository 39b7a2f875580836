using System;
using System.Collections.Generic;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Transforms;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Wraps a fitted <see cref="RsmModelFit"/> as a response predictor. The fit was made on the
/// transformed response, so each prediction and interval bound is taken back to the natural scale.
/// </summary>
public sealed class RsmResponsePredictor : IIntervalResponsePredictor
{
    private readonly RsmModelFit _fit;
    private readonly ResponseTransform _transform;

    public RsmResponsePredictor(RsmModelFit fit, ResponseTransform? transform = null)
    {
        ArgumentNullException.ThrowIfNull(fit);
        _fit = fit;
        _transform = transform ?? ResponseTransform.None;
    }

    public double PredictNatural(IReadOnlyList<double> codedPoint) => _transform.Inverse(_fit.Predict(codedPoint));

    public RsmPrediction PredictNaturalWithIntervals(IReadOnlyList<double> codedPoint)
    {
        RsmPrediction p = _fit.PredictWithIntervals(codedPoint);
        // A decreasing transform (1/y) swaps the bounds, so each band is ordered again. The
        // standard errors stay on the fitted scale and are left out.
        (double ciLower, double ciUpper) = Band(p.CiLower, p.CiUpper);
        (double piLower, double piUpper) = Band(p.PiLower, p.PiUpper);
        return new RsmPrediction(_transform.Inverse(p.Fit), ciLower, ciUpper, piLower, piUpper, double.NaN, double.NaN);
    }

    private (double Lower, double Upper) Band(double lower, double upper)
    {
        double a = _transform.Inverse(lower), b = _transform.Inverse(upper);
        return (Math.Min(a, b), Math.Max(a, b));
    }
}
