namespace ObtaRen.Core.Constraints;

/// <summary>The units in which a constraint reads the factor values.</summary>
public enum UnitSpace
{
    /// <summary>Coded units ([-1, +1] for numeric factors).</summary>
    Coded,

    /// <summary>Natural (engineering) units.</summary>
    Natural,
}
