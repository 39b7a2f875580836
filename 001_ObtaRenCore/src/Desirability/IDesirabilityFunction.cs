namespace ObtaRen.Core.Desirability;

/// <summary>Maps a response value to its desirability in [0, 1].</summary>
public interface IDesirabilityFunction
{
    double Evaluate(double y);
}
