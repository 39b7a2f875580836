using System.Collections.Generic;
namespace ObtaRen.Core.Analysis;
/// <summary>
/// Lack-of-fit F test.  When the measured response has true replicate runs
/// the residual sum of squares decomposes into a <see cref="PureErrorSS"/> term
/// (RSS within each replicate group) and a <see cref="LackOfFitSS"/> term
/// (RSS of the model on the replicate-group means).  If the LOF F
/// statistic is significant the underlying polynomial model is missing
/// at least one term.
/// </summary>
/// <param name="PureErrorSS">Pure-error sum of squares.</param>
/// <param name="PureErrorDf">Pure-error degrees of freedom.</param>
/// <param name="LackOfFitSS">Lack-of-fit sum of squares.</param>
/// <param name="LackOfFitDf">Lack-of-fit degrees of freedom.</param>
/// <param name="FStatistic">F = (LOF SS / LOF df) / (PE SS / PE df).</param>
/// <param name="PValue">Right-tail P(F<sub>LOF Df, PE Df</sub> ≥ Observed).</param>
/// <param name="ReplicateGroups">Number of replicate groups observed.</param>
/// <param name="HasReplicates">True iff any replicate group has more
/// than one observation.</param>
public sealed record LackOfFitResult(
    double PureErrorSS,
    int PureErrorDf,
    double LackOfFitSS,
    int LackOfFitDf,
    double FStatistic,
    double PValue,
    int ReplicateGroups,
    bool HasReplicates);
/// <summary>
/// Lenth (1989) empirical scale estimate from the effect contrasts.
/// Reference: Lenth, R. V. (1989), "Quick and Easy Analysis of Unreplicated
/// Factorial Designs," Technometrics, 31(4), 469–473.
/// </summary>
/// <param name="Pse">Lenth's pseudo standard error.</param>
/// <param name="PseudoDf">Pseudo degrees of freedom.</param>
/// <param name="ContrastCount">Number of effect contrasts.</param>
/// <param name="MarginOfError">Per-contrast margin of error
/// without multiplicity correction.</param>
/// <param name="SimultaneousMarginOfError">Simultaneous margin of error
/// across the ContrastCount contrasts.</param>
/// <param name="Alpha">Significance level used to derive the margins.</param>
public sealed record LenthScale(
    double Pse,
    double PseudoDf,
    int ContrastCount,
    double MarginOfError,
    double SimultaneousMarginOfError,
    double Alpha)
{
    /// <summary>True when the scale is finite and strictly positive and the
    /// margin of error is finite.</summary>
    public bool IsUsable => Pse > 0.0 && double.IsFinite(Pse) && double.IsFinite(MarginOfError);
    /// <summary>The pseudo t-statistic for a given contrast value
    /// (NaN if Lenth PSE is not usable or contrast is non-finite).</summary>
    public double PseudoT(double contrast)
    {
        // IsUsable also catches a NaN scale, because NaN > 0.0 is false. It requires a finite
        // MarginOfError, so a non-finite margin yields NaN here even when Pse alone would divide
        // cleanly. An infinite contrast is rejected too, so it returns NaN rather than ±Infinity.
        if (!IsUsable || !double.IsFinite(contrast))
        {
            // NaN is returned instead of an exception so whole sets of contrasts can be processed.
            // NaN carries through later arithmetic, and any ordered comparison with it is false,
            // so such a value never clears a threshold.
            return double.NaN;
        }
        // Pse is strictly positive and finite here, so the sign of the contrast is kept and no
        // division by zero occurs. For example, a contrast of -3.0 with Pse 1.5 gives -2.0.
        return contrast / Pse;
    }
}
/// <summary>
/// Mixed-effect variance-component estimate.
/// </summary>
/// <param name="Name">Factor / random-intercept / error name.</param>
/// <param name="Estimate">Point estimate on the original scale.</param>
/// <param name="StdError">Asymptotic standard error.</param>
/// <param name="Lower">Lower confidence bound.</param>
/// <param name="Upper">Upper confidence bound.</param>
/// <param name="WaldPValue">Wald p-value vs zero.</param>
/// <param name="PercentOfTotal">Percent of the total variance
/// accounted for by this component.</param>
public sealed record VarianceComponentEstimate(
    string Name,
    double Estimate,
    double StdError,
    double Lower,
    double Upper,
    double WaldPValue,
    double PercentOfTotal);
/// <summary>
/// Random-effect specification; one instance per random intercept.
/// GroupIds is per-row.
/// </summary>
/// <param name="Name">Factor name.</param>
/// <param name="GroupIds">Group integer per row.</param>
public sealed record RandomEffectSpec(
    string Name,
    IReadOnlyList<int> GroupIds);
