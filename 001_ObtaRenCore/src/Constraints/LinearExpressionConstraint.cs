/*
 * Evaluates a weighted sum over the factors named in the coefficient map, using each point value
 * as coded or converted to natural units. IsSatisfied compares the sum with the bound within a
 * tolerance. Margin returns signed slack, positive inside the boundary, with no tolerance applied.
 * A coefficient naming a factor absent from the list is ignored.
 */
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// A linear constraint on factors: the weighted sum of factor values, read in coded or
/// natural units, compared with a bound within a small tolerance.
/// </summary>
public sealed class LinearExpressionConstraint : IMarginConstraint, IConstraint
{
    /// <summary>
    /// This tolerance widens every boundary by 1e-9, so a sum of Bound + 1e-10 still passes a ≤
    /// test.
    /// </summary>
    private const double Tol = 1e-9;

    private readonly IReadOnlyDictionary<string, double> _coefficients;

    public LinearExpressionConstraint(
        IReadOnlyDictionary<string, double> coefficients,
        ComparisonOperator op,
        double bound,
        string display,
        UnitSpace space = UnitSpace.Coded)
    {
        ArgumentNullException.ThrowIfNull(coefficients);
        ArgumentNullException.ThrowIfNull(display);
        _coefficients = coefficients;
        Operator = op;
        Bound = bound;
        Display = display;
        Space = space;
    }

    public ComparisonOperator Operator { get; }

    public double Bound { get; }

    public string Display { get; }

    public UnitSpace Space { get; }

    public IReadOnlyDictionary<string, double> Coefficients => _coefficients;

    public bool IsSatisfied(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(codedPoint);
        ArgumentNullException.ThrowIfNull(factors);

        var sum = Evaluate(codedPoint, factors);
        return Operator switch
        {
            ComparisonOperator.LessOrEqual => sum <= Bound + Tol,
            ComparisonOperator.GreaterOrEqual => sum >= Bound - Tol,
            _ => Math.Abs(sum - Bound) <= Tol,
        };
    }

    /// <summary>
    /// For an equality the margin is never positive: 0 on the bound and negative elsewhere. A point
    /// accepted within the tolerance can still have a margin slightly below zero.
    /// </summary>
    public double Margin(IReadOnlyList<double> point, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(point);
        ArgumentNullException.ThrowIfNull(factors);

        var sum = Evaluate(point, factors);
        return Operator switch
        {
            ComparisonOperator.LessOrEqual => Bound - sum,
            ComparisonOperator.GreaterOrEqual => sum - Bound,
            _ => -Math.Abs(sum - Bound),
        };
    }

    private double Evaluate(IReadOnlyList<double> point, IReadOnlyList<Factor> factors)
    {
        var sum = 0.0;
        for (var i = 0; i < factors.Count; i++)
        {
            // Zero coefficients are skipped, so their factors are never converted to natural
            // units.
            if (_coefficients.TryGetValue(factors[i].Name, out var coefficient) && coefficient != 0.0)
            {
                var value = Space == UnitSpace.Coded ? point[i] : ToNaturalNumeric(factors[i], point[i]);
                sum += coefficient * value;
            }
        }

        return sum;
    }

    /// <summary>
    /// When a factor's natural value is not a double, the coded value is used in its place.
    /// </summary>
    private static double ToNaturalNumeric(Factor factor, double coded)
        => factor.ToNatural(coded) is double value ? value : coded;
}
