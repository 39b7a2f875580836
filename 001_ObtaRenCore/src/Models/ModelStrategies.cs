using System.Collections.Generic;

namespace ObtaRen.Core.Models;

/// <summary>
/// Maps a <see cref="ModelingStrategy"/> to the <see cref="RsmModelKind"/> set it
/// constrains.
/// </summary>
public static class ModelStrategies
{
    /// <summary>
    /// The model kinds a strategy offers. Screening additionally offers main effects
    /// plus quadratics.
    /// </summary>
    public static IReadOnlyList<RsmModelKind> AllowedKinds(ModelingStrategy strategy)
    {
        // Every strategy offers main effects, two-factor interactions and the full quadratic; only
        // Screening adds main effects plus quadratics.
        return strategy switch
        {
            ModelingStrategy.Screening =>
                [RsmModelKind.MainEffects, RsmModelKind.TwoFactorInteraction, RsmModelKind.MainEffectsPlusQuadratic, RsmModelKind.Quadratic],
            ModelingStrategy.Design =>
                [RsmModelKind.MainEffects, RsmModelKind.TwoFactorInteraction, RsmModelKind.Quadratic],
            ModelingStrategy.Statistical =>
                [RsmModelKind.MainEffects, RsmModelKind.TwoFactorInteraction, RsmModelKind.Quadratic],
            _ =>
                [RsmModelKind.MainEffects, RsmModelKind.TwoFactorInteraction, RsmModelKind.Quadratic],
        };
    }

    /// <summary>The model kind a strategy starts from.</summary>
    public static RsmModelKind DefaultKind(ModelingStrategy strategy)
    {
        // Each default is one of the kinds AllowedKinds returns for the same strategy.
        return strategy switch
        {
            // Screening starts from main effects; the others from the full quadratic.
            ModelingStrategy.Screening => RsmModelKind.MainEffects,
            ModelingStrategy.Design => RsmModelKind.Quadratic,
            ModelingStrategy.Statistical => RsmModelKind.Quadratic,
            _ => RsmModelKind.Quadratic,
        };
    }

    /// <summary>
    /// Whether the strategy exposes per-term free/locked editing. Statistical only.
    /// </summary>
    public static bool UsesFreeTerms(ModelingStrategy strategy) => strategy == ModelingStrategy.Statistical;
}
