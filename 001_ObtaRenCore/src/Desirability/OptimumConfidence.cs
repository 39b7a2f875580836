using System;
using System.Collections.Generic;
using ObtaRen.Core.Analysis;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Prediction intervals at an optimum point, per response.
/// </summary>
public static class OptimumConfidence
{
    /// <summary>
    /// Predicts every response at <paramref name="coded"/> (coded units, one entry per factor) and
    /// returns its <c>μ̂ ± t·se</c> mean-CI and, where the fit has a positive error df, its
    /// prediction interval. Responses whose model reports no interval yield fit-only rows.
    /// </summary>
    public static IReadOnlyList<OptimumInterval> AtPoint(
        IReadOnlyList<DesirabilityResponse> responses,
        IReadOnlyList<double> coded)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(coded);

        // One row per response, in the same order as the input list, including responses without
        // intervals.
        var result = new List<OptimumInterval>(responses.Count);
        foreach (var spec in responses)
        {
            // Only predictors that expose intervals get the full row; the type test picks the path
            // per response, so a mixed list is allowed.
            if (spec.Predictor is IIntervalResponsePredictor interval)
            {
                RsmPrediction prediction = interval.PredictNaturalWithIntervals(coded);
                result.Add(new OptimumInterval(
                    spec.Response.Name,
                    prediction.Fit,
                    prediction.CiLower,
                    prediction.CiUpper,
                    prediction.PiLower,
                    prediction.PiUpper));
            }
            else
            {
                // Interval bounds are NaN here rather than collapsed to the fit, so callers can
                // tell "no interval" from a zero-width one.
                double fit = spec.Predictor.PredictNatural(coded);
                result.Add(new OptimumInterval(
                    spec.Response.Name,
                    fit,
                    double.NaN,
                    double.NaN,
                    double.NaN,
                    double.NaN));
            }
        }

        return result;
    }
}
