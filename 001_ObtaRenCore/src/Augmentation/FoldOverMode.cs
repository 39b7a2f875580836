namespace ObtaRen.Core.Augmentation;

/// <summary>Which factors a fold-over mirrors. Full is the desktop's name for all factors.</summary>
public enum FoldOverMode
{
    /// <summary>Reverse the signs of every factor.</summary>
    AllFactors,

    /// <summary>Reverse the sign of the one factor given by the options' factor index.</summary>
    SingleFactor,
}
