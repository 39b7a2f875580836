using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// A conditional constraint — "when A, then B" in its
/// general shape: the <c>IF</c> part is a level pattern (the same allow-list semantics as
/// <see cref="DisallowedCombination"/>; see <see cref="LevelPattern"/>), and the <c>THEN</c>
/// part is any other <see cref="IConstraint"/> — for a continuous ≤/≥ (heat-then-hold) or a level
/// pattern of its own. "When A, then not B" is <see cref="DisallowedCombination"/> in this form:
/// <c>IF A THEN NOT (B)</c>.
///
/// <para>Evaluated as <c>IF pattern THEN satisfied(<see cref="Then"/>)</c>: a point
/// carrying the trigger must also satisfy the consequence. The consequence goes through
/// <see cref="IConstraint.IsSatisfied"/> unchanged.</para>
/// </summary>
public sealed class ConditionalConstraint : IConstraint
{
    private readonly IReadOnlyDictionary<string, object> _when;
    private readonly IConstraint _then;

    public ConditionalConstraint(
        IReadOnlyDictionary<string, object> when,
        IConstraint then,
        string? display = null)
    {
        ArgumentNullException.ThrowIfNull(when);
        ArgumentNullException.ThrowIfNull(then);
        // An empty trigger is rejected rather than read as always true.
        if (when.Count == 0)
        {
            throw new ArgumentException(
                "A conditional constraint needs at least one condition.",
                nameof(when));
        }

        // The trigger dictionary is held by reference, as in DisallowedCombination.
        _when = when;
        _then = then;
        Display = display ?? string.Empty;
    }

    public IReadOnlyDictionary<string, object> When => _when;

    public IConstraint Then => _then;

    public string Display { get; }

    /// <summary>
    /// A trigger naming a factor not in the list never fires, so the consequence is then never
    /// checked.
    /// </summary>
    public bool IsSatisfied(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(codedPoint);
        ArgumentNullException.ThrowIfNull(factors);

        // Not triggered: the point is unconstrained by this member. Triggered: the
        // consequence stands alone.
        return !LevelPattern.Holds(_when, codedPoint, factors) || _then.IsSatisfied(codedPoint, factors);
    }
}
