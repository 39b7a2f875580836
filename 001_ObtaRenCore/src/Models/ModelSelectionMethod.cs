namespace ObtaRen.Core.Models;

/// <summary>How the model terms are chosen: by hand, by backward elimination on p-values, or by an information criterion.</summary>
public enum ModelSelectionMethod
{
    Manual,
    PValue,
    Criterion,
}
