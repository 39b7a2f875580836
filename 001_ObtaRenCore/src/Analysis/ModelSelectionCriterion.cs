namespace ObtaRen.Core.Analysis;

/// <summary>The criterion a stepwise model selection minimises (or, for R², maximises).</summary>
public enum ModelSelectionCriterion
{
    Aic,
    Bic,
    RSquared,
}
