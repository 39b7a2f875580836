using System;
using System.Collections.Generic;
using System.Globalization;
using Dortetro.Analysis.TwoWayAnova;
using Dortetro.Localization;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.Diagnostics.Detectors;

/// <summary>
/// Recognises the assumption-false states a two-way ANOVA result can
/// take: normality (Shapiro–Wilk) and the Levene variance test.
/// </summary>
public sealed class TwoWayAnovaAssumptionDetector : IAssumptionViolationDetector
{
    /// <summary>
    /// Identifier of the analysis result this detector inspects.
    /// </summary>
    public Type ResultType => typeof(TwoWayAnovaResult);

    /// <summary>
    /// Inspects a two-way ANOVA result for assumption violations and
    /// returns a report listing every violation found.
    /// </summary>
    /// <param name="result">The analysis result to inspect.</param>
    /// <returns>
    /// A report listing every assumption violation detected, or
    /// <see cref="AssumptionViolationReport.Empty"/> when the result
    /// is not a two-way ANOVA result.
    /// </returns>
    public AssumptionViolationReport Inspect(IAnalysisResult result)
    {
        // Results that are not two-way ANOVA return the empty report instead of throwing.
        if (result is not TwoWayAnovaResult twoWay)
        {
            return AssumptionViolationReport.Empty;
        }

        var list = new List<AssumptionViolation>();

        // Flagged only when Shapiro–Wilk ran and failed; a null sub-result or a skipped test adds
        // no entry.
        var normality = twoWay.NormalDistributionTestResult;
        if (normality is not null
            && normality.ShapiroWilksPerformed
            && !normality.ShapiroWilksPassed)
        {
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Shapiro-Wilk",
                PValue: normality.ShapiroWilksPValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.TwoWayAnova.ShapiroWilk"),
                    normality.ShapiroWilksPValue,
                    alpha)));
        }

        // There is only a Levene check here; any Bartlett values on this result are never
        // reported.
        var variance = twoWay.VarianceTestResult;
        // A NaN Levene p-value is skipped, so an undefined test is not reported as unequal
        // variances.
        if (variance is not null && !double.IsNaN(variance.LevenePValue) && !variance.LevenePassed)
        {
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Levene",
                PValue: variance.LevenePValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.TwoWayAnova.Levene"),
                    variance.LevenePValue,
                    alpha)));
        }

        // The report holds at most two entries: normality, then Levene.
        return new AssumptionViolationReport(list);
    }
}
