namespace ObtaRen.Core.Plots;

/// <summary>The reference scale of a Pareto chart of effects.</summary>
public enum ParetoScale
{
    Lenth,
    LenthT,
    Residual,
}
