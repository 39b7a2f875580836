namespace ObtaRen.Core.Transforms;

/// <summary>
/// Extra advice on top of an already-computed <see cref="BoxCoxResult"/>: whether to recommend a
/// transformation at all, and how it is best named. Keeps one "is a transformation needed?" rule and
/// one wording table, so the λ ≈ 1 no-op is never recommended. Pure and argument-checked, so it is
/// unit-testable with no model attached.
/// </summary>
/// <remarks>
/// Custom sentences stay with the callers, so this type offers vocabulary, never the messages themselves.
/// </remarks>
/// <param name="Recommended">Whether the CI excludes λ = 1 <b>and</b> a power is actually needed —
/// the profile must not be flat (<see cref="BoxCoxResult.FlatProfile"/>) and λ* must not be ≈ 1.</param>
/// <param name="Lambda">λ̂ — always present (redundant with <see cref="BoxCoxResult.Lambda"/> but keeps
/// the display string in step with the advice).</param>
/// <param name="SuggestedLambda">The rounded, named λ* taken from the result.</param>
/// <param name="TransformName">A concrete name for <see cref="SuggestedLambda"/> via <see cref="NameOf"/>.
/// </param>
public sealed record BoxCoxAdvice(
    bool Recommended,
    double Lambda,
    double SuggestedLambda,
    string TransformName)
{
    /// <summary>
    /// Derives the advice from a computed result.
    /// </summary>
    /// <param name="result">The result to advise on.</param>
    /// <param name="flatMeansNoAdvice">
    /// <b>True</b> (the default) gives no recommendation whenever the profile is flat. <b>False</b> lets
    /// the CI drive the recommendation even when the profile is flat.
    /// </param>
    public static BoxCoxAdvice From(BoxCoxResult result, bool flatMeansNoAdvice = true)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Both ends are inclusive, so a CI that touches 1.0 counts as containing it; for example,
        // [0.2, 1.0] gives no recommendation.
        var excludesOne = !(result.CiLower <= 1.0 && 1.0 <= result.CiUpper);
        // All three tests must pass, and the 1e-9 tolerance matches the "y" check in NameOf, so a
        // recommended power is never named "y".
        var recommended = excludesOne
            && (!flatMeansNoAdvice || !result.FlatProfile)
            && Math.Abs(result.SuggestedLambda - 1.0) > 1e-9;
        var suggested = result.SuggestedLambda;
        return new BoxCoxAdvice(recommended, result.Lambda, suggested, NameOf(suggested));
    }

    /// <summary>
    /// A concrete name for a Box–Cox power λ — <c>y</c> for no transformation,
    /// <c>ln(y)</c>, <c>√y</c>, <c>1/√y</c>, <c>1/y</c>, <c>y²</c>, <c>1/y²</c>, or the generic fallback
    /// <c>y^λ</c>.
    /// </summary>
    /// <param name="lambda">
    /// Box–Cox power λ. λ = 0 means <c>ln(y)</c>.
    /// </param>
    public static string NameOf(double lambda)
    {
        // The tolerance bands are far narrower than the gaps between the named powers, so the
        // order of these checks does not change the result.
        if (Math.Abs(lambda - 1.0) < 1e-9) return "y";
        if (Math.Abs(lambda) < 1e-9) return "ln(y)";
        if (Math.Abs(lambda - 0.5) < 1e-9) return "√y";
        if (Math.Abs(lambda + 0.5) < 1e-9) return "1/√y";
        if (Math.Abs(lambda + 1.0) < 1e-9) return "1/y";
        if (Math.Abs(lambda - 2.0) < 1e-9) return "y²";
        if (Math.Abs(lambda + 2.0) < 1e-9) return "1/y²";
        // Any other λ, such as 0.33, 1.5 or NaN, gets the generic form, and the caller supplies
        // the number.
        return "y^λ";
    }
}
