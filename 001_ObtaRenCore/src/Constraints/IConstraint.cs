using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>A restriction on the design region: a point is allowed only when it satisfies it.</summary>
public interface IConstraint
{
    /// <summary>True when the coded point lies inside the allowed region.</summary>
    bool IsSatisfied(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors);
}
