/*
 * Tests whether the sum of coefficient times factor value stays at or below a bound, taking each
 * value either in coded units or converted to natural units.
 */
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// A hard linear restriction: sum(coefficient * factor) &lt;= bound,
/// evaluated in coded or natural units.
/// </summary>
public sealed class LinearConstraint : IConstraint
{
    /// <summary>
    /// Keys are looked up by factor name using the dictionary's own comparer. A factor that has no
    /// entry contributes nothing.
    /// </summary>
    private readonly IReadOnlyDictionary<string, double> _coefficients;

    public LinearConstraint(IReadOnlyDictionary<string, double> coefficients, double bound, UnitSpace space = UnitSpace.Coded)
    {
        ArgumentNullException.ThrowIfNull(coefficients);
        _coefficients = coefficients;
        Bound = bound;
        Space = space;
    }

    public double Bound { get; }
    public UnitSpace Space { get; }

    public bool IsSatisfied(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(codedPoint);
        ArgumentNullException.ThrowIfNull(factors);

        var value = 0.0;
        for (var i = 0; i < factors.Count; i++)
        {
            // Zero coefficients are skipped, so those factors are never converted.
            if (!_coefficients.TryGetValue(factors[i].Name, out var coefficient) || coefficient == 0.0)
                continue;

            // codedPoint[i] belongs to factors[i]. A factor whose ToNatural does not return a
            // double falls back to its coded value.
            var point = Space == UnitSpace.Coded
                ? codedPoint[i]
                : ToNaturalNumeric(factors[i], codedPoint[i]);
            value += coefficient * point;
        }

        // A tolerance of 1e-9 absorbs rounding. For example, a sum of 10.0000000005 still
        // satisfies a bound of 10.
        return value <= Bound + 1e-9;
    }

    private static double ToNaturalNumeric(Factor factor, double coded)
        => factor.ToNatural(coded) is double natural ? natural : coded;

}
