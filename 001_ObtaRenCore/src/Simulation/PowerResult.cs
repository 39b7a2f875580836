namespace ObtaRen.Core.Simulation;

/// <summary>
/// The power estimate for one model term: over <see cref="PowerResult.Replications"/> simulated
/// experiments, the fraction in which the term was reported as significant at the prespecified
/// alpha — i.e. the simulation analogue of the per-term p-value of the real-data analysis.
/// </summary>
/// <param name="Term">The model term — a canonical key such as "A*B".</param>
/// <param name="Power">The fraction of replications in which the term was significant, in [0, 1].</param>
public sealed record TermPower(string Term, double Power);

/// <summary>
/// The outcome of an arbitrary-term power estimate.
/// </summary>
/// <param name="Replications">The number of replications the power estimates are based on.</param>
/// <param name="Alpha">The significance level used.</param>
/// <param name="TermPowers">Per-term power, in the order of the highest-order model's terms.</param>
/// <param name="FailureReason">
/// When non-null the estimate could not be produced — no valid response specification was
/// supplied for one of the design's responses, or no replication analyzable under the highest-order
/// model completed. Otherwise it is <c>null</c>.
/// </param>
public sealed record PowerResult(
    int Replications,
    double Alpha,
    IReadOnlyList<TermPower> TermPowers,
    string? FailureReason = null)
{
    /// <summary><c>true</c> when the estimate was produced; <c>false</c> when it failed.</summary>
    public bool Succeeded => FailureReason == null;
}

/// <summary>
/// The synthetic truth for one response of a design whose responses were not synthesized: the true
/// response-surface model and the standard deviation of the zero-mean, independent normal error
/// drawn per cell (per run, in the real-data case).
/// </summary>
/// <param name="ResponseName">The response the truth describes — a canonical response key.</param>
/// <param name="TrueModel">The true response-surface model. No intercept term — the grand level is family-specific.</param>
/// <param name="NoiseSd">The standard deviation of the independent normal error. Must be finite and non-negative.</param>
public sealed record SimulatedResponseSpec(
    string ResponseName,
    Core.Models.PolynomialModel TrueModel,
    double NoiseSd)
{
    /// <summary>
    /// Checks that the response name is non-empty and the noise standard deviation is finite and
    /// non-negative; throws <see cref="ArgumentException"/> otherwise and returns this instance when valid.
    /// </summary>
    public SimulatedResponseSpec Validated()
    {
        // A null, empty or whitespace-only name such as "  " is rejected before the noise check,
        // so that check's message always names a non-blank response.
        if (string.IsNullOrWhiteSpace(ResponseName))
            throw new ArgumentException("ResponseName must be non-empty.");
        // The negated comparison also rejects NaN, since any comparison with NaN is false;
        // IsFinite then rejects positive infinity. Negative zero passes, because -0.0 >= 0 is
        // true, so a spec with zero noise gives a noise-free response.
        if (!(NoiseSd >= 0d) || !double.IsFinite(NoiseSd))
            throw new ArgumentException("NoiseSd for '" + ResponseName + "' must be a finite, non-negative value.");
        // Returning the same instance lets a caller validate inline, for example new
        // SimulatedResponseSpec(...).Validated().
        return this;
    }
}
