namespace ObtaRen.Core.Responses;

/// <summary>
/// A named output to optimise, with its goal, optional target value, error
/// distribution, bounds, importance and weights.
/// </summary>
public sealed class Response
{
    public Response(string name, Goal goal)
    {
        // Whitespace-only names are rejected too, so every error message below has a visible name.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Response name must be non-empty.", nameof(name));
        }

        Name = name;
        Goal = goal;
    }

    /// <summary>The response's name.</summary>
    public string Name { get; }

    /// <summary>Which bound(s) the response is optimised against.</summary>
    public Goal Goal { get; }

    /// <summary>The exact target value — required (and checked) for a <see cref="Goal.Target"/> response.</summary>
    public double? TargetValue { get; init; }

    /// <summary>The response's error distribution.</summary>
    public ResponseDistribution Distribution { get; init; }

    /// <summary>
    /// How many trials each run's binomial proportion is counted from. Only meaningful when
    /// <see cref="Distribution"/> is <see cref="ResponseDistribution.Binomial"/>.
    /// </summary>
    public int Trials { get; init; } = 1;

    /// <summary>The lower bound; a non-finite value leaves it unset.</summary>
    public double LowerBound { get; init; } = double.NaN;

    /// <summary>The upper bound; a non-finite value leaves it unset.</summary>
    public double UpperBound { get; init; } = double.NaN;

    /// <summary>The response's relative importance, within [0.1, 10].</summary>
    public double Importance { get; init; } = 1;

    /// <summary>The lower weight of the response.</summary>
    public double WeightS { get; init; } = 1;

    /// <summary>The upper weight companion to <see cref="WeightS"/>.</summary>
    public double WeightT { get; init; } = 1;

    /// <summary>Checks the cross-field constraints, outside the constructor.</summary>
    /// <remarks>
    /// Name is enforced eagerly in the constructor; the
    /// remaining checks live here because they're cross-field.
    /// </remarks>
    public void Validate()
    {
        // Checked here rather than in the constructor because TargetValue is set by an init
        // accessor after construction.
        if (Goal == Goal.Target && TargetValue == null)
        {
            throw new InvalidOperationException($"Response '{Name}': a Target goal requires TargetValue.");
        }

        // Only compared when both bounds are finite; NaN or infinite on either side leaves that
        // bound unset and skips the check. Equal bounds are rejected.
        if (double.IsFinite(LowerBound) && double.IsFinite(UpperBound) && UpperBound <= LowerBound)
        {
            throw new InvalidOperationException($"Response '{Name}': UpperBound must exceed LowerBound.");
        }

        // Both ends inclusive: 0.1 and 10 pass. A NaN importance matches neither pattern and
        // passes.
        if (Importance is < 0.1 or > 10)
        {
            throw new InvalidOperationException($"Response '{Name}': Importance must be within [0.1, 10].");
        }

        // Trials is only checked for binomial responses; other distributions accept any value,
        // including zero or negative.
        if (Distribution == ResponseDistribution.Binomial && Trials < 1)
        {
            throw new InvalidOperationException($"Response '{Name}': a binomial response needs at least one trial per run.");
        }
    }
}
