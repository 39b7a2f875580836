using System.Globalization;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// The allow-list semantics of a level pattern (<see cref="DisallowedCombination"/> and
/// <see cref="ConditionalConstraint"/>*): the point satisfies the pattern when every factor
/// named in it has, at that point, its listed level — a <c>double</c> for a continuous factor,
/// or a <c>string</c> for a categorical or a binary-numeric factor, or a
/// <see cref="CornerZone"/> for an edge corner. A pattern
/// naming several factors requires all of them: the combination as a whole, never each level
/// on its own. A factor not named in the pattern is don't-care.
///
/// <para>* <see cref="ConditionalConstraint"/> tests exactly this same matching, on its
/// <c>IF</c> part, as the trigger of whatever it wraps.</para>
/// </summary>
internal static class LevelPattern
{
    /// <summary>
    /// True when the point carries a pattern's every named level. A pattern naming a factor
    /// the factors do not carry does not hold (it cannot be checked).
    /// </summary>
    public static bool Holds(
        IReadOnlyDictionary<string, object> pattern,
        IReadOnlyList<double> codedPoint,
        IReadOnlyList<Factor> factors)
    {
        // Counts how many pattern names the factor list actually carries, so a name no factor has
        // leaves matched below pattern.Count and the pattern does not hold.
        var matched = 0;
        for (var i = 0; i < factors.Count; i++)
        {
            if (!pattern.TryGetValue(factors[i].Name, out var expected))
            {
                continue;
            }

            matched++;
            // The first named factor whose level differs ends the check; all named levels must
            // match together.
            if (!Matches(factors[i], codedPoint[i], expected))
            {
                return false;
            }
        }

        // A pattern naming a factor absent from the list fails here, e.g. a two-name pattern with
        // one known factor gives 1 != 2.
        return matched == pattern.Count;
    }

    public static bool Matches(Factor factor, double coded, object expected)
    {
        // Matching is on natural values, so a coded point is converted before comparing with the
        // listed level.
        var natural = factor.ToNatural(coded);
        switch (expected)
        {
            case CornerZone zone:
                // A zone names a corner of the experimental region, which is meaningful for
                // a factor with a numeric natural value only.
                return natural is double zoneValue && zone.Contains(zoneValue);

            case string text:
                // A non-string natural value is compared through its invariant-culture text, so
                // the match does not depend on the current culture.
                return natural is string level
                    ? string.Equals(text, level, StringComparison.Ordinal)
                    : string.Equals(text, Convert.ToString(natural, CultureInfo.InvariantCulture), StringComparison.Ordinal);

            default:
                // A numeric level is compared within 1e-9 rather than exactly, so a level typed as
                // 80 matches a natural value of 80.0000000001.
                var wanted = Convert.ToDouble(expected, CultureInfo.InvariantCulture);
                var actual = natural is double value
                    ? value
                    : Convert.ToDouble(natural, CultureInfo.InvariantCulture);
                return Math.Abs(wanted - actual) <= 1e-9;
        }
    }
}
