namespace ObtaRen.Core.Desirability;

/// <summary>The kind of one ramp row in the ramps view.</summary>
public enum RampKind
{
    Factor,
    Response,
    Quantitative,
    Categorical,
}
