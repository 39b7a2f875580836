/*
 * Checks a one-sample analysis result for a failed Shapiro-Wilk normality check and returns a
 * report listing that violation with a localized message. A result of another type gives the empty
 * report. A result where Shapiro-Wilk was skipped or passed gives a report with no violations.
 * ResultType names the one result type that Inspect handles.
 */
using System.Globalization;
using Dortetro.Analysis.OneSampleAnalysis;
using Dortetro.Localization;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.Diagnostics.Detectors;

/// <summary>
/// Inspiziert <see cref="OneSampleAnalysisResult"/> auf Verletzungen der t-Test-
/// Voraussetzungen. Feuert aktuell nur Shapiro-Wilk.
/// </summary>
public sealed class OneSampleAnalysisAssumptionDetector : IAssumptionViolationDetector
{
    public Type ResultType => typeof(OneSampleAnalysisResult);

    public AssumptionViolationReport Inspect(IAnalysisResult result)
    {
        if (result is not OneSampleAnalysisResult r) return AssumptionViolationReport.Empty;
        var violations = new List<AssumptionViolation>();
        // The fixed 0.05 level is stored in the violation and passed to the localized format
        // string after the p-value.
        if (r.ShapiroPerformed && !r.ShapiroPassed)
            violations.Add(new AssumptionViolation(
                "Shapiro-Wilk",
                r.ShapiroP,
                0.05,
                string.Format(CultureInfo.CurrentCulture, LocalizationAccessor.Localize("Emitter.Assumption.OneSample.ShapiroWilk"), r.ShapiroP, 0.05)));
        return new AssumptionViolationReport(violations);
    }
}
