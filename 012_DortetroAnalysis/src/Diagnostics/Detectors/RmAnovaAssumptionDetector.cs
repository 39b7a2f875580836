using System;
using System.Collections.Generic;
using System.Globalization;
using Dortetro.Analysis.RepeatedMeasuresAnova;
using Dortetro.Localization;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.Diagnostics.Detectors;

/// <summary>
/// Recognises the assumption-false states a repeated-measures ANOVA
/// result can take. Two checks:
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Residual normality (Shapiro–Wilk) — same shape as
///         one-way ANOVA.</item>
///   <item>Mauchly's sphericity violation — surfaced when
///         <see cref="RmAnovaResult.MauchlyPValue"/> falls below the
///         α = 0.05 threshold.</item>
/// </list>
/// </remarks>
public sealed class RmAnovaAssumptionDetector : IAssumptionViolationDetector
{
    /// <summary>
    /// Identifier of the analysis result this detector inspects.
    /// </summary>
    public Type ResultType => typeof(RmAnovaResult);

    /// <summary>
    /// Inspects a repeated-measures ANOVA result for assumption
    /// violations and returns a report listing every violation found.
    /// </summary>
    /// <param name="result">The analysis result to inspect.</param>
    /// <returns>
    /// A report listing every assumption violation detected, or
    /// <see cref="AssumptionViolationReport.Empty"/> when the result
    /// is not a repeated-measures ANOVA result.
    /// </returns>
    public AssumptionViolationReport Inspect(IAnalysisResult result)
    {
        // A result of any other type returns the empty report, so passing the wrong result is
        // harmless.
        if (result is not RmAnovaResult rmAnova)
        {
            return AssumptionViolationReport.Empty;
        }

        var list = new List<AssumptionViolation>();

        // The normality check is the same as in the one-way detector, but it uses the RmAnova
        // message key.
        var normality = rmAnova.NormalDistributionTestResult;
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
                    LocalizationAccessor.Localize("Emitter.Assumption.RmAnova.ShapiroWilk"),
                    normality.ShapiroWilksPValue,
                    alpha)));
        }

        // Mauchly's test significant (p < 0.05): sphericity is violated.
        if (!double.IsNaN(rmAnova.MauchlyPValue) && rmAnova.MauchlyPValue < 0.05)
        {
            // Unlike the other checks, this alpha matches the literal 0.05 in the condition above,
            // so if the cutoff changes, both values must change together. A p-value of exactly
            // 0.05 is not flagged.
            const double alpha = 0.05;
            list.Add(new AssumptionViolation(
                AssumptionType: "Mauchly",
                PValue: rmAnova.MauchlyPValue,
                Threshold: alpha,
                Message: string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationAccessor.Localize("Emitter.Assumption.RmAnova.Mauchly"),
                    rmAnova.MauchlyPValue,
                    alpha)));
        }

        // The report holds zero to two entries, with normality first and Mauchly second.
        return new AssumptionViolationReport(list);
    }
}
