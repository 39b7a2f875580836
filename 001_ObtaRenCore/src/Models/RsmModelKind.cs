namespace ObtaRen.Core.Models;

/// <summary>
/// The standard polynomial models.
/// </summary>
public enum RsmModelKind
{
    /// <summary>Intercept and main effects.</summary>
    MainEffects,

    /// <summary>Main effects and all two-factor interactions.</summary>
    TwoFactorInteraction,

    /// <summary>The full quadratic: main effects, two-factor interactions and squares.</summary>
    Quadratic,

    /// <summary>Main effects and squares, no interactions (the model of a DSD).</summary>
    MainEffectsPlusQuadratic,
}
