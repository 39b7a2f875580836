/*
 * Turns a finished repeated-measures result and its parameters into material for display: warning
 * sentences, a status table of assumption checks, R and Python scripts that rerun the analysis,
 * and a size label for eta squared. Each method only reads the result and returns new strings or
 * lists, so the methods can be called in any order once the result is filled.
 */
namespace Dortetro.Analysis.RepeatedMeasuresAnova;

using System.Globalization;
using System.Text;
using Preferences;

/// <summary>
/// Static helpers that shape the RM-ANOVA result into reporting-friendly objects:
/// validation warnings, assumption summary, reproduction code (R/Python),
/// and the eta-squared interpretation string.
/// </summary>
internal static class RmAnovaReporter
{
    /// <summary>
    /// Builds human-readable warnings that flag small samples, sphericity violations,
    /// outliers, non-normal residuals, low post-hoc power, etc.
    /// </summary>
    internal static List<string> ComputeValidationWarnings(
        RmAnovaResult result, RmAnovaParameter parameter, int sValid, int a, bool hasBetween)
    {
        // The checks are independent and appended in a fixed order, so several warnings can appear
        // together; an empty list means none fired.
        List<string> warnings = [];
        if (sValid < 5) { warnings.Add($"Very small sample: only {sValid} complete subjects."); }
        // Fires, for example, with 4 complete subjects and 5 within levels.
        if (sValid < a) { warnings.Add("Fewer subjects than within-subject levels — multivariate tests may fail."); }
        // Sphericity only triggers a warning with three or more levels, and the Mauchly p is
        // printed to four decimals.
        if (result.SphericityViolated && a >= 3) { warnings.Add($"Sphericity violated (Mauchly p = {result.MauchlyPValue:F4}). Using corrected p-values."); }
        // A null outlier list compares as false, so no warning is added.
        if (result.Outliers?.Count > 0) { warnings.Add($"{result.Outliers.Count} outlier(s) detected (|studentized residual| > 3)."); }
        // The residual normality p is compared against the user's alpha, not a fixed 0.05.
        if (result.NormalDistributionTestResult != null && result.NormalDistributionTestResult.ShapiroWilksPValue < parameter.Alpha)
        {
            warnings.Add($"Residuals may not be normal (Shapiro-Wilk p = {result.NormalDistributionTestResult.ShapiroWilksPValue:F4}).");
        }

        // A NaN power value, meaning none was computed, is skipped; any value below 0.5 triggers a
        // warning.
        if (!double.IsNaN(result.PostHocPowerWithin) && result.PostHocPowerWithin < 0.5)
        {
            warnings.Add($"Low observed power for within-subject effect ({result.PostHocPowerWithin:F2}). Results may not be reliable.");
        }

        // The between-subject power is only checked when a between factor exists.
        if (hasBetween && !double.IsNaN(result.PostHocPowerBetween) && result.PostHocPowerBetween < 0.5)
        {
            warnings.Add($"Low observed power for between-subject effect ({result.PostHocPowerBetween:F2}).");
        }

        return warnings;
    }

    /// <summary>
    /// Returns an (OK | WARN) UI summary of assumption checks.
    /// </summary>
    internal static List<(string Test, string Status, string Note)> ComputeAssumptionSummary(
        RmAnovaResult result, RmAnovaParameter parameter)
    {
        List<(string Test, string Status, string Note)> rows = [];
        // The sphericity row appears only with at least three within levels. When sphericity is
        // violated, ε_GG ≤ 0.75 recommends Greenhouse-Geisser and larger values Huynh-Feldt: ε =
        // 0.8 gives Huynh-Feldt.
        if (result.WithinLevels.Count >= 3)
        {
            string status = result.SphericityViolated ? "WARN" : "OK";
            string note = result.SphericityViolated
                ? (result.Epsilon_GG <= 0.75 ? "Use Greenhouse-Geisser correction" : "Use Huynh-Feldt correction")
                : "Sphericity can be assumed";
            rows.Add(("Mauchly's Sphericity", status, note));
        }

        // The normality and Levene rows appear only when those tests were run, and both compare
        // their p to the parameter's alpha.
        if (result.NormalDistributionTestResult != null)
        {
            bool isNormal = result.NormalDistributionTestResult.ShapiroWilksPValue >= parameter.Alpha;
            rows.Add(("Shapiro-Wilk (residuals)", isNormal ? "OK" : "WARN", isNormal ? "Residuals appear normal" : "Residuals may not be normal; consider Friedman test"));
        }

        if (result.VarianceTestResult != null)
        {
            bool homoscedastic = result.VarianceTestResult.LevenePValue >= parameter.Alpha;
            rows.Add(("Levene's Test", homoscedastic ? "OK" : "WARN", homoscedastic ? "Equal variances assumed" : "Unequal variances; consider Games-Howell for between-factor"));
        }

        // The outlier row is always added; a missing list counts as zero outliers.
        int nOutliers = result.Outliers?.Count ?? 0;
        rows.Add(("Outliers (|z| > 3)", nOutliers == 0 ? "OK" : "WARN", nOutliers == 0 ? "No outliers detected" : $"{nOutliers} outlier(s) — consider sensitivity analysis"));

        return rows;
    }

    /// <summary>
    /// Generates equivalent R (ez/afex + emmeans) and Python (pingouin) code so the
    /// user can reproduce the same analysis outside the app.
    /// </summary>
    internal static (string RCode, string PythonCode) GenerateReproductionCode(RmAnovaParameter parameter, RmAnovaResult result)
    {
        // The R script runs ezANOVA, then afex's aov_ez with emmeans pairwise comparisons on the
        // within factor. Column names from the parameters are written in verbatim, and the script
        // expects a data frame named df to exist already.
        StringBuilder rSb = new();
        rSb.AppendLine("# R code for Repeated Measures ANOVA");
        rSb.AppendLine("library(ez)");
        rSb.AppendLine("library(emmeans)");
        rSb.AppendLine();
        rSb.AppendLine("# Assume 'df' has columns: Subject, DV, WithinFactor [, BetweenFactor]");
        rSb.AppendLine(CultureInfo.InvariantCulture, $"# DV = \"{parameter.NumericColumnName}\"");
        rSb.AppendLine(CultureInfo.InvariantCulture, $"# Within = \"{parameter.WithinFactorName}\"");
        // With a between factor the ezANOVA call gains a between argument; both variants request
        // type 3 sums of squares with detailed output.
        if (result.HasBetweenFactor)
        {
            rSb.AppendLine(CultureInfo.InvariantCulture, $"# Between = \"{parameter.BetweenFactorName}\"");
            rSb.AppendLine(CultureInfo.InvariantCulture, $"model <- ezANOVA(data=df, dv=.({parameter.NumericColumnName}),");
            rSb.AppendLine(CultureInfo.InvariantCulture, $"                 wid=.({parameter.SubjectColumnName}),");
            rSb.AppendLine(CultureInfo.InvariantCulture, $"                 within=.({parameter.WithinFactorName}),");
            rSb.AppendLine(CultureInfo.InvariantCulture, $"                 between=.({parameter.BetweenFactorName}), type=3, detailed=TRUE)");
        }
        else
        {
            rSb.AppendLine(CultureInfo.InvariantCulture, $"model <- ezANOVA(data=df, dv=.({parameter.NumericColumnName}),");
            rSb.AppendLine(CultureInfo.InvariantCulture, $"                 wid=.({parameter.SubjectColumnName}),");
            rSb.AppendLine(CultureInfo.InvariantCulture, $"                 within=.({parameter.WithinFactorName}), type=3, detailed=TRUE)");
        }
        rSb.AppendLine("print(model)");
        rSb.AppendLine();
        rSb.AppendLine("# Alternative: afex + emmeans");
        rSb.AppendLine("library(afex)");

        if (result.HasBetweenFactor)
        {
            rSb.AppendLine(CultureInfo.InvariantCulture, $"aov_model <- aov_ez(\"{parameter.SubjectColumnName}\", \"{parameter.NumericColumnName}\", df, within=\"{parameter.WithinFactorName}\", between=\"{parameter.BetweenFactorName}\")");
        }
        else
        {
            rSb.AppendLine(CultureInfo.InvariantCulture, $"aov_model <- aov_ez(\"{parameter.SubjectColumnName}\", \"{parameter.NumericColumnName}\", df, within=\"{parameter.WithinFactorName}\")");
        }

        rSb.AppendLine("summary(aov_model)");
        rSb.AppendLine(CultureInfo.InvariantCulture, $"emmeans(aov_model, pairwise ~ {parameter.WithinFactorName})");

        // The Python script uses pingouin's mixed_anova when there is a between factor and
        // rm_anova otherwise. In both cases it then runs Bonferroni-adjusted pairwise tests on the
        // within factor and, like the R script, expects df to be loaded already.
        StringBuilder pySb = new();
        pySb.AppendLine("# Python code for Repeated Measures ANOVA");
        pySb.AppendLine("import pingouin as pg");
        pySb.AppendLine();
        if (result.HasBetweenFactor)
        {
            pySb.AppendLine(CultureInfo.InvariantCulture, $"aov = pg.mixed_anova(data=df, dv='{parameter.NumericColumnName}',");
            pySb.AppendLine(CultureInfo.InvariantCulture, $"                     within='{parameter.WithinFactorName}',");
            pySb.AppendLine(CultureInfo.InvariantCulture, $"                     between='{parameter.BetweenFactorName}',");
            pySb.AppendLine(CultureInfo.InvariantCulture, $"                     subject='{parameter.SubjectColumnName}')");
        }
        else
        {
            pySb.AppendLine(CultureInfo.InvariantCulture, $"aov = pg.rm_anova(data=df, dv='{parameter.NumericColumnName}',");
            pySb.AppendLine(CultureInfo.InvariantCulture, $"                  within='{parameter.WithinFactorName}',");
            pySb.AppendLine(CultureInfo.InvariantCulture, $"                  subject='{parameter.SubjectColumnName}', detailed=True)");
        }
        pySb.AppendLine("print(aov)");
        pySb.AppendLine();
        pySb.AppendLine("# Post-hoc pairwise comparisons");
        pySb.AppendLine(CultureInfo.InvariantCulture, $"posthoc = pg.pairwise_tests(data=df, dv='{parameter.NumericColumnName}',");
        pySb.AppendLine(CultureInfo.InvariantCulture, $"                            within='{parameter.WithinFactorName}',");
        pySb.AppendLine(CultureInfo.InvariantCulture, $"                            subject='{parameter.SubjectColumnName}', padjust='bonf')");
        pySb.AppendLine("print(posthoc)");

        return (rSb.ToString(), pySb.ToString());
    }

    /// <summary>
    /// Maps eta-squared to a Cohen (1988) qualitative label.
    /// </summary>
    internal static string InterpretEtaSquared(double eta2)
    {
        // NaN or negative input yields an empty string instead of a label.
        if (double.IsNaN(eta2) || eta2 < 0)
        {
            return "";
        }

        // The cut-offs 0.01, 0.06 and 0.14 use strict less-than, so a boundary value takes the
        // higher label: 0.06 is Medium and 0.14 is Large.
        if (eta2 < 0.01)
        {
            return Loc.T("Analysis.RepeatedMeasuresAnova.RmAnovaReporter.Negligible");
        }

        if (eta2 < 0.06)
        {
            return Loc.T("Analysis.RepeatedMeasuresAnova.RmAnovaReporter.Small");
        }

        if (eta2 < 0.14)
        {
            return Loc.T("Analysis.RepeatedMeasuresAnova.RmAnovaReporter.Medium");
        }

        return Loc.T("Analysis.RepeatedMeasuresAnova.RmAnovaReporter.Large");
    }
}
