using ObtaRen.Core.Localization;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Builds a response's Derringer–Suich desirability function from its Goal and bounds + weights.
/// The weighting exponent s defaults to 1 when the stored weight is non-positive; the target function's
/// asymmetric exponent t uses the response's WeightT, likewise defaulting to 1 when non-positive.
/// </summary>
public static class DesirabilityFunctions
{
    /// <summary>The desirability function of one response, built from its Goal, bounds, Target and weights.</summary>
    /// <remarks>Throws <see cref="CoreUserException"/>, naming the response, for a Maximize/Minimize/Target response
    /// without finite bounds (upper > lower), a Target response without a Target value, or an unknown Goal;
    /// a Target outside (lower, upper) is rejected by the <see cref="Target"/> constructor.</remarks>
    public static IDesirabilityFunction FromResponse(Response response)
    {
        ArgumentNullException.ThrowIfNull(response);
        switch (response.Goal)
        {
            case Goal.Maximize:
                Require(response.LowerBound, response.UpperBound, response.Name);
                return new Maximize(response.LowerBound, response.UpperBound, response.WeightS);
            case Goal.Minimize:
                Require(response.LowerBound, response.UpperBound, response.Name);
                return new Minimize(response.LowerBound, response.UpperBound, response.WeightS);
            case Goal.Target:
                if (response.TargetValue is not { } target)
                {
                    throw new CoreUserException("Desirability.TargetMissing", response.Name);
                }

                Require(response.LowerBound, response.UpperBound, response.Name);
                return new Target(response.LowerBound, target, response.UpperBound, response.WeightS, response.WeightT);
            default:
                throw new CoreUserException("Desirability.UnknownGoal", response.Name);
        }
    }

    private static void Require(double lower, double upper, string name)
    {
        // A NaN or infinite bound would make the ratios in Evaluate meaningless. Equal bounds
        // would divide by zero.
        if (!double.IsFinite(lower) || !double.IsFinite(upper) || upper <= lower)
        {
            throw new CoreUserException("Desirability.BoundsRequired", name);
        }
    }

    /// <summary>d = 0 for y &lt;= L, 1 for y &gt;= U, ((y − L)/(U − L))^s in between.</summary>
    public sealed class Maximize : IDesirabilityFunction
    {
        private readonly double _l, _u, _s;

        public Maximize(double lower, double upper, double s)
        {
            _l = lower;
            _u = upper;
            // Zero or a negative exponent would give d = 1 (or above 1) all through the interval.
            // Falling back to 1 keeps the curve linear there.
            _s = s <= 0d ? 1d : s;
        }

        public double Evaluate(double y)
        {
            // Testing the limits first keeps Math.Pow away from negative or greater-than-one
            // bases, so d stays in [0, 1]. For example, L = 10, U = 20, s = 2 and y = 15 give
            // 0.25.
            if (y <= _l)
            {
                return 0d;
            }

            if (y >= _u)
            {
                return 1d;
            }

            return Math.Pow((y - _l) / (_u - _l), _s);
        }
    }

    /// <summary>d = 1 for y &lt;= L, 0 for y &gt;= U, ((U − y)/(U − L))^s in between.</summary>
    public sealed class Minimize : IDesirabilityFunction
    {
        private readonly double _l, _u, _s;

        public Minimize(double lower, double upper, double s)
        {
            _l = lower;
            _u = upper;
            _s = s <= 0d ? 1d : s;
        }

        public double Evaluate(double y)
        {
            // This mirrors Maximize. For example, L = 10, U = 20, s = 1 and y = 12 give 0.8.
            if (y <= _l)
            {
                return 1d;
            }

            if (y >= _u)
            {
                return 0d;
            }

            return Math.Pow((_u - y) / (_u - _l), _s);
        }
    }

    /// <summary>0 at or beyond either limit, rising as ((y − L)/(T − L))^s up to T then falling as
    /// ((U − y)/(U − T))^t to 0 — the Derringer–Suich target desirability.</summary>
    public sealed class Target : IDesirabilityFunction
    {
        private readonly double _l, _t, _u, _s, _tExp;

        public Target(double lower, double target, double upper, double s, double t)
        {
            // Strict inequalities keep T − L and U − T above zero, so neither branch divides by
            // zero. The negated form also rejects a NaN target.
            if (!(lower < target && target < upper))
            {
                throw new CoreUserException("Desirability.TargetBetweenBounds");
            }

            _l = lower;
            _t = target;
            _u = upper;
            _s = s <= 0d ? 1d : s;
            _tExp = t <= 0d ? 1d : t;
        }

        public double Evaluate(double y)
        {
            // Either limit gives 0, even though Maximize and Minimize give 1 at one of their
            // limits.
            if (y <= _l || y >= _u)
            {
                return 0d;
            }

            // y = T takes the first branch and gives exactly 1. For example, L = 0, T = 10, U =
            // 20, s = 1, t = 2 and y = 15 give 0.25.
            return y <= _t
                ? Math.Pow((y - _l) / (_t - _l), _s)
                : Math.Pow((_u - y) / (_u - _t), _tExp);
        }
    }
}
