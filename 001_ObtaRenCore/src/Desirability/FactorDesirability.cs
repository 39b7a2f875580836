/*
 * Scores how desirable a factor's value is, from 0 to 1, against a goal. The constructor fixes the
 * band. A finite goal limit is used as given; otherwise it falls back to the factor's coded min or
 * max converted to natural units. Evaluate converts a coded value to natural units and returns 0
 * outside the band. Inside the band it applies a power curve chosen by the goal kind.
 */
using System;
using System.Globalization;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// How good a factor's value is, on the Derringer scale: 0 beyond the limits,
/// rising to 1 at the target of a two-sided goal (the middle of the band unless a
/// target is given) or at the end a one-sided goal points to.
/// </summary>
public sealed class FactorDesirability
{
    private readonly Factor _factor;
    private readonly FactorGoal _goal;
    private readonly double _lower;
    private readonly double _upper;

    public FactorDesirability(Factor factor, FactorGoal goal)
    {
        ArgumentNullException.ThrowIfNull(factor);
        ArgumentNullException.ThrowIfNull(goal);
        _factor = factor;
        _goal = goal;
        var (naturalLow, naturalHigh) = NaturalRange(factor);
        _lower = double.IsFinite(goal.Lower) ? goal.Lower : naturalLow;
        _upper = double.IsFinite(goal.Upper) ? goal.Upper : naturalHigh;
    }

    public FactorGoal Goal => _goal;

    public double Evaluate(double coded)
    {
        double value = ToNatural(coded);
        if (!double.IsFinite(value))
            return 0;
        double span = _upper - _lower;
        // The tolerance is relative to the band, so rounding at an edge does not zero a value; a
        // band of 10 to 20 allows 1e-8.
        double tolerance = double.IsFinite(span) && span > 0 ? span * 1e-9 : 1e-12;
        if (value < _lower - tolerance || value > _upper + tolerance)
            return 0;
        // A band with no width scores anything inside it as 1, which also avoids dividing by a
        // zero span.
        if (!(span > 0))
            return 1;
        // Non-positive weights fall back to 1, giving a straight line.
        double s = _goal.WeightS <= 0 ? 1 : _goal.WeightS;
        double t = _goal.WeightT <= 0 ? 1 : _goal.WeightT;
        switch (_goal.Kind)
        {
            case FactorGoalKind.Minimize:
                // Example: band 0 to 10, value 2.5, s = 2 gives ((10 - 2.5) / 10)^2 = 0.5625.
                return Math.Pow(Math.Clamp((_upper - value) / span, 0, 1), s);
            case FactorGoalKind.Maximize:
                return Math.Pow(Math.Clamp((value - _lower) / span, 0, 1), s);
            case FactorGoalKind.Target:
                // Values up to the target rise with exponent s, and values above it fall with
                // exponent t.
                double target = _goal.Target ?? (_lower + _upper) / 2;
                if (value <= target)
                {
                    double lowerSpan = target - _lower;
                    return lowerSpan > 0 ? Math.Pow(Math.Clamp((value - _lower) / lowerSpan, 0, 1), s) : 1;
                }
                double upperSpan = _upper - target;
                return upperSpan > 0 ? Math.Pow(Math.Clamp((_upper - value) / upperSpan, 0, 1), t) : 1;
            default:
                return 1;
        }
    }

    private double ToNatural(double coded)
    {
        object? raw = _factor.ToNatural(coded);
        // A double or int is used directly, and null keeps the coded value. Any other result is
        // parsed with the invariant culture, falling back to the coded value.
        return raw switch
        {
            double d => d,
            int i => i,
            null => coded,
            _ => double.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : coded,
        };
    }

    private static (double Low, double High) NaturalRange(Factor factor)
    {
        object? low = factor.ToNatural(factor.CodedMin);
        object? high = factor.ToNatural(factor.CodedMax);
        double a = AsDouble(low, factor.CodedMin);
        double b = AsDouble(high, factor.CodedMax);
        // The ends are ordered, so a decreasing coded-to-natural mapping still gives low <= high.
        return a <= b ? (a, b) : (b, a);
    }

    private static double AsDouble(object? raw, double coded) => raw switch
    {
        double d => d,
        int i => i,
        null => coded,
        _ => double.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : coded,
    };
}
