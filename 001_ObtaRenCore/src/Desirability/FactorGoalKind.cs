namespace ObtaRen.Core.Desirability;

/// <summary>A goal placed on a factor in the optimisation.</summary>
public enum FactorGoalKind
{
    None,
    Minimize,
    Maximize,
    Target,
    InRange,
}
