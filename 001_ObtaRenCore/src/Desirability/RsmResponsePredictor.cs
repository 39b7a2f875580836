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
        // Each band is taken back within the transform's range and ordered again. The
        // standard errors stay on the fitted scale and are left out.
        (double ciLower, double ciUpper) = _transform.InverseInterval(p.CiLower, p.CiUpper);
        (double piLower, double piUpper) = _transform.InverseInterval(p.PiLower, p.PiUpper);
        return new RsmPrediction(_transform.Inverse(p.Fit), ciLower, ciUpper, piLower, piUpper, double.NaN, double.NaN);
    }
}
