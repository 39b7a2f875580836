using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// The set of constraints on experimental factors: factors in an experiment are not
/// independent — a temperature and a catalyst type may exclude each other — and a point is
/// feasible only when every member constraint is satisfied.
/// </summary>
public sealed class ConstraintSet
{
    private readonly IReadOnlyList<IConstraint> _constraints;

    /// <summary>
    /// A null list is read as no constraints, so every point is feasible.
    /// </summary>
    public ConstraintSet(IReadOnlyList<IConstraint>? constraints = null)
    {
        _constraints = constraints ?? Array.Empty<IConstraint>();
    }

    public IReadOnlyList<IConstraint> Constraints => _constraints;

    /// <summary>
    /// Members are checked in list order and the first failure ends the check; an empty set accepts
    /// every point.
    /// </summary>
    public bool IsFeasible(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors)
    {
        foreach (var constraint in _constraints)
        {
            if (!constraint.IsSatisfied(codedPoint, factors))
            {
                return false;
            }
        }

        return true;
    }

    public static ConstraintSet Empty { get; } = new();
}
