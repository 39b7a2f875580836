namespace ObtaRen.Core.Constraints;

/// <summary>The form a constraint was written in.</summary>
public enum ConstraintForm
{
    /// <summary>A linear (or polynomial) inequality.</summary>
    Linear,

    /// <summary>A two-sided range: lower ≤ expression ≤ upper.</summary>
    Range,

    /// <summary>A ratio of factors compared with a bound.</summary>
    Ratio,

    /// <summary>An if-then constraint.</summary>
    Conditional,

    /// <summary>A combination of levels that must not occur.</summary>
    Disallowed,
}
