using ObtaRen.Core.Analysis;

namespace ObtaRen.Core.Desirability;

/// <summary>A response predictor that also gives confidence and prediction intervals.</summary>
public interface IIntervalResponsePredictor : IResponsePredictor
{
    RsmPrediction PredictNaturalWithIntervals(IReadOnlyList<double> codedPoint);
}
