using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// A disallowed level combination — e.g.
/// temperature ≥ 80 together with catalyst gel: a trial that cannot be run. A point is
/// infeasible when it carries every factor level the pattern names; the pattern need not name a
/// level of each factor; a factor not named is don't-care. The companion to
/// <see cref="ConditionalConstraint"/> — "when A, then not B" is exactly
/// <c>IF A THEN NOT (B)</c> — and shares the same matching (see <see cref="LevelPattern"/>).
/// </summary>
public sealed class DisallowedCombination : IConstraint
{
    private readonly IReadOnlyDictionary<string, object> _levelPattern;

    public DisallowedCombination(
        IReadOnlyDictionary<string, object> levelPattern,
        string? display = null)
    {
        // An empty pattern would hold at every point and so forbid the whole region; it is
        // rejected here.
        ArgumentNullException.ThrowIfNull(levelPattern);
        if (levelPattern.Count == 0)
        {
            throw new ArgumentException(
                "A disallowed combination needs at least one factor.",
                nameof(levelPattern));
        }

        // The dictionary is kept by reference, not copied, so later changes by the caller alter
        // this constraint.
        _levelPattern = levelPattern;
        Display = display ?? string.Empty;
    }

    public IReadOnlyDictionary<string, object> Pattern => _levelPattern;

    public string Display { get; }

    /// <summary>
    /// Infeasible only when every named level matches; a pattern naming an unknown factor never
    /// holds, so it forbids nothing.
    /// </summary>
    public bool IsSatisfied(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(codedPoint);
        ArgumentNullException.ThrowIfNull(factors);

        // The point is allowed unless it carries every named level of the combination.
        return !LevelPattern.Holds(_levelPattern, codedPoint, factors);
    }
}
