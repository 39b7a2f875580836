namespace ObtaRen.Core.Factors;

/// <summary>
/// The kind of a factor.
/// </summary>
public enum FactorType
{
    /// <summary>No factor (an empty row).</summary>
    None,

    /// <summary>A numeric factor over a continuous range, coded to [-1, +1].</summary>
    Continuous,

    /// <summary>A numeric factor with a fixed list of levels.</summary>
    DiscreteNumeric,

    /// <summary>A numeric factor with exactly two settings.</summary>
    TwoLevelDiscrete,

    /// <summary>A factor with named levels.</summary>
    Categorical,

    /// <summary>A component of a mixture, coded as its share of the total.</summary>
    Mixture,

    /// <summary>A measured, not set, numeric variable.</summary>
    Covariate,

    /// <summary>A blocking variable.</summary>
    Block,

    /// <summary>A categorical factor whose levels are ordered.</summary>
    Ordinal,

    /// <summary>A categorical factor whose levels are counts.</summary>
    Cardinal,

    /// <summary>A noise factor of a robust-parameter design.</summary>
    EnvironmentalVariable,

    /// <summary>A random factor of a nested design.</summary>
    RandomFactor,
}
