namespace ObtaRen.Core.Plots;

/// <summary>How effects are scaled: Factorial is twice the coded coefficient (low-to-high change); Coefficient is the coefficient itself.</summary>
public enum EffectScale
{
    Factorial,
    Coefficient,
}
