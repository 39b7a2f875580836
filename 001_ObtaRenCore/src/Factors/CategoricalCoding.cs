namespace ObtaRen.Core.Factors;

/// <summary>How a categorical factor's levels enter the model matrix.</summary>
public enum CategoricalCoding
{
    /// <summary>Effect (sum-to-zero) coding: the last level is -1 in every column.</summary>
    Effect,

    /// <summary>Dummy (treatment) coding: the first level is the reference, 0 in every column.</summary>
    Dummy,

    /// <summary>One 0/1 column per level.</summary>
    Indicator,
}
