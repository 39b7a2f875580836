namespace ObtaRen.Core.Desirability;

/// <summary>Predicts a response, in natural units, at a coded design point.</summary>
public interface IResponsePredictor
{
    double PredictNatural(IReadOnlyList<double> codedPoint);
}
