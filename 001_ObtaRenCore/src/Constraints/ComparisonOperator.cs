namespace ObtaRen.Core.Constraints;

/// <summary>The comparison of a constraint's left-hand side with its bound.</summary>
public enum ComparisonOperator
{
    LessOrEqual,
    GreaterOrEqual,
    Equal,
}
