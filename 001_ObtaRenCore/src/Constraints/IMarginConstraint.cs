using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>A constraint that also tells how far inside its boundary a point lies.</summary>
public interface IMarginConstraint : IConstraint
{
    /// <summary>Positive inside the region, zero on the boundary, negative outside.</summary>
    double Margin(IReadOnlyList<double> point, IReadOnlyList<Factor> factors);
}
