using System;
using System.Collections.Generic;
using System.Globalization;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Localization;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.Diagnostics.Detectors;

/// <summary>
/// Recognises the assumption-false states a one-way ANOVA result can take.
/// Checks the result's normality and variance-test sub-results.
/// </summary>
public sealed class OneWayAnovaAssumptionDetector : IAssumptionViolationDetector
{
    /// <summary>
    /// Identifier of the analysis result this detector inspects.
    /// </summary>
    public Type ResultType => typeof(OneWayAnovaResult);

    /// <summary>
    /// Inspects a one-way ANOVA result for assumption violations and
    /// returns a report listing every violation found.
    /// </summary>
    /// <param name="result">The analysis result to inspect.</param>
    /// <returns>
    /// A report listing every assumption violation detected, or
    /// <see cref="AssumptionViolationReport.Empty"/> when the result
    /// is not a one-way ANOVA result.
    /// </returns>
    public AssumptionViolationReport Inspect(IAnalysisResult result)
    {
        // Any other result type yields the empty report rather than an exception, so a detector
        // can be handed a result it does not own without failing.
        if (result is not OneWayAnovaResult oneWay)
        {
            return AssumptionViolationReport.Empty;
        }

        var list = new List<AssumptionViolation>();

        var normality = oneWay.NormalDistributionTestResult;
        // Only a Shapiro–Wilk test that actually ran and failed counts; a skipped test or a
        // missing normality sub-result adds nothing.
        if (normality is not null
            && normality.ShapiroWilksPerformed
            && !normality.ShapiroWilksPassed)
        {
            // The 0.05 here is only reported as the threshold in the message; the decision itself
            // comes from ShapiroWilksPassed, so changing this constant does not change which
            // results are flagged.
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Shapiro-Wilk",
                PValue: normality.ShapiroWilksPValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.OneWayAnova.ShapiroWilk"),
                    normality.ShapiroWilksPValue,
                    alpha)));
        }

        var variance = oneWay.VarianceTestResult;
        // A NaN Levene p-value means the test gave no usable result, and it is skipped even when
        // LevenePassed is false.
        if (variance is not null && !double.IsNaN(variance.LevenePValue) && !variance.LevenePassed)
        {
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Levene",
                PValue: variance.LevenePValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.OneWayAnova.Levene"),
                    variance.LevenePValue,
                    alpha)));
        }

        // Bartlett is checked on its own, so a result can carry both a Levene and a Bartlett
        // violation in the same report.
        if (variance is not null && !double.IsNaN(variance.BartlettPValue) && !variance.BartlettPassed)
        {
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Bartlett",
                PValue: variance.BartlettPValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.OneWayAnova.Bartlett"),
                    variance.BartlettPValue,
                    alpha)));
        }

        // The report lists violations in a fixed order: normality first, then Levene, then
        // Bartlett.
        return new AssumptionViolationReport(list);
    }
}
