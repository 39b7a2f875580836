/*
 * Turns a fit's coefficients into effect estimates, keeping each term, t statistic and p-value and
 * multiplying the estimate by 2 under the factorial scale, otherwise by 1.
 */
using ObtaRen.Core.Analysis;

namespace ObtaRen.Core.Plots;

/// <summary>Lifts a fit to <see cref="EffectEstimate"/>s. Factorial
/// scaling (coefficient × 2) is exact for coded ±1 factors; the intercept
/// is skipped.</summary>
public static class EffectEstimates
{
    public static IReadOnlyList<EffectEstimate> FromFit(
        RsmModelFit fit,
        EffectScale scale = EffectScale.Factorial)
    {
        ArgumentNullException.ThrowIfNull(fit);
        // Example: an estimate of 1.5 becomes an effect of 3.0 under Factorial.
        double multiplier = scale == EffectScale.Factorial ? 2.0 : 1.0;
        bool hasIntercept = fit.Encoder.Model.HasIntercept;
        int skip = hasIntercept ? 1 : 0;
        // Math.Max keeps the capacity from going negative, which would throw, when an intercept
        // model has no coefficients.
        var result = new List<EffectEstimate>(
            Math.Max(0, fit.Coefficients.Count - skip));
        for (int i = skip; i < fit.Coefficients.Count; i++)
        {
            RsmCoefficient coefficient = fit.Coefficients[i];
            result.Add(new EffectEstimate(
                coefficient.Term,
                multiplier * coefficient.Estimate,
                coefficient.TStatistic,
                coefficient.PValue));
        }

        return result;
    }
}
