using System;
using System.Collections.Generic;
using System.Globalization;
using Dortetro.Analysis.TTest;
using Dortetro.Localization;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.Diagnostics.Detectors;

/// <summary>
/// Recognises the assumption-false states a t-test result can take.
/// </summary>
/// <remarks>
/// Mirrors <see cref="OneWayAnovaAssumptionDetector"/>: normality
/// (Shapiro–Wilk) plus the Levene and Bartlett variance tests.
/// </remarks>
public sealed class TTestAssumptionDetector : IAssumptionViolationDetector
{
    /// <summary>
    /// Identifier of the analysis result this detector inspects.
    /// </summary>
    public Type ResultType => typeof(TTestResult);

    /// <summary>
    /// Inspects a t-test result for assumption violations and returns a
    /// report listing every violation found.
    /// </summary>
    /// <param name="result">The analysis result to inspect.</param>
    /// <returns>
    /// A report listing every assumption violation detected, or
    /// <see cref="AssumptionViolationReport.Empty"/> when the result
    /// is not a t-test result.
    /// </returns>
    public AssumptionViolationReport Inspect(IAnalysisResult result)
    {
        // Only TTestResult instances are inspected; every other type produces the empty report.
        if (result is not TTestResult ttest)
        {
            return AssumptionViolationReport.Empty;
        }

        var list = new List<AssumptionViolation>();

        var normality = ttest.NormalDistributionTestResult;
        // Flagged only when Shapiro–Wilk was performed and did not pass; a null sub-result means
        // no normality entry.
        if (normality is not null
            && normality.ShapiroWilksPerformed
            && !normality.ShapiroWilksPassed)
        {
            // This value is display only; the Passed flag set when the test ran decides the
            // violation.
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Shapiro-Wilk",
                PValue: normality.ShapiroWilksPValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.TTest.ShapiroWilk"),
                    normality.ShapiroWilksPValue,
                    alpha)));
        }

        var variance = ttest.VarianceTestResult;
        // A NaN p-value suppresses the Levene entry whatever LevenePassed says, so an undefined
        // test never shows up as a violation.
        if (variance is not null && !double.IsNaN(variance.LevenePValue) && !variance.LevenePassed)
        {
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Levene",
                PValue: variance.LevenePValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.TTest.Levene"),
                    variance.LevenePValue,
                    alpha)));
        }

        // Bartlett is evaluated separately from Levene, and either one, both or neither may be
        // reported.
        if (variance is not null && !double.IsNaN(variance.BartlettPValue) && !variance.BartlettPassed)
        {
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Bartlett",
                PValue: variance.BartlettPValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.TTest.Bartlett"),
                    variance.BartlettPValue,
                    alpha)));
        }

        // Entry order: Shapiro–Wilk, then Levene, then Bartlett.
        return new AssumptionViolationReport(list);
    }
}
