/*
 * Turns a power-analysis configuration and its solved result into text and tables: a short test
 * summary, runnable R (pwr) and Python (statsmodels) calls, a plain-language interpretation,
 * APA-style sentences, effect-size conversions, an assumption checklist and a cross-test
 * sample-size comparison. The entry points read the parameter and result objects and build strings
 * or lists from them without assigning to them. The only shared state is a static logger.
 * GetTestDescription and CategorizeEffectSize are the common helpers that label tests and bin
 * effect sizes as small, medium or large. The cross-test comparison does no solving itself: it
 * obtains copies through a caller-supplied delegate, changes their test type and passes each copy
 * to the caller's sample-size solver.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.PowerAnalysis;

#region PowerResultFormatter — standalone formatting helpers

/// <summary>
/// Standalone static utility for formatting and interpreting power analysis results.
///
/// Contains the text-generation and diagnostic logic for power analysis results.
///
/// These methods work on <see cref="PowerAnalysisParameter"/> and
/// <see cref="PowerAnalysisResult"/> and hold no state.
/// </summary>
internal static class PowerResultFormatter
{
    /// <summary>
    /// Static logger shared by all calls. It is used only to record, at debug level, the solver
    /// failures that GenerateCrossTestComparison catches and swallows.
    /// </summary>
    private static readonly ILogger _logger = LogHost.Factory.CreateLogger("PowerResultFormatter");

    #region GPower Notation

    /// <summary>
    /// Generate a compact G*Power-style text summary of the test configuration and results.
    /// </summary>
    internal static string GenerateGPowerNotation(
        PowerAnalysisParameter param, PowerAnalysisResult result)
    {
        // The three strings hold the test-family line, the statistical-test line and the
        // analysis-type line of the summary. Each is filled by one of the switches below.
        string test, y, x;
        // Maps the test type to a family label. Both ANOVA kinds and Regression give "F tests",
        // and any type not listed (ProportionTest, for example) falls through to "z tests".
        switch (param.TestType)
        {
            case PowerTestType.TwoSampleT:
            case PowerTestType.PairedT:
            case PowerTestType.OneSampleT:
                test = "t tests"; break;
            case PowerTestType.OneWayAnova:
            case PowerTestType.RepeatedMeasuresAnova:
                test = "F tests"; break;
            case PowerTestType.Regression:
                test = "F tests"; break;
            case PowerTestType.ChiSquared:
                test = "χ² tests"; break;
            case PowerTestType.Correlation:
                test = "Exact"; break;
            default:
                test = "z tests"; break;
        }

        // Picks the test description. Unlisted types print the enum name via ToString, so this
        // line is never empty.
        switch (param.TestType)
        {
            case PowerTestType.TwoSampleT:
                y = "Means: Difference between two independent means (two groups)"; break;
            case PowerTestType.PairedT:
                y = "Means: Difference between two dependent means (matched pairs)"; break;
            case PowerTestType.OneSampleT:
                y = "Means: Difference from constant (one sample case)"; break;
            case PowerTestType.OneWayAnova:
                y = "ANOVA: Fixed effects, omnibus, one-way"; break;
            case PowerTestType.RepeatedMeasuresAnova:
                y = "ANOVA: Repeated measures, within factors"; break;
            case PowerTestType.Regression:
                y = "Linear multiple regression: Fixed model, R² deviation from zero"; break;
            case PowerTestType.ChiSquared:
                y = "Goodness-of-fit tests: Contingency tables"; break;
            case PowerTestType.Correlation:
                y = "Correlation: Bivariate normal model"; break;
            default:
                y = param.TestType.ToString(); break;
        }

        // Labels the solve mode with a priori, post hoc or sensitivity wording. An unknown
        // SolveFor leaves the line blank rather than throwing.
        switch (param.SolveFor)
        {
            case PowerSolveFor.SampleSize: x = "A priori: Compute required sample size"; break;
            case PowerSolveFor.Power: x = "Post hoc: Compute achieved power"; break;
            case PowerSolveFor.EffectSize: x = "Sensitivity: Compute required effect size"; break;
            default: x = ""; break;
        }

        // EffectSize and Power use fixed decimals, but α is interpolated with the current
        // culture's default formatting. The R and Python code strings use invariant formatting.
        return $"Test family: {test}\n" +
               $"Statistical test: {y}\n" +
               $"Type of power analysis: {x}\n" +
               $"Effect size = {param.EffectSize:F4}, α = {param.Alpha}, Power = {param.Power:F2}, n = {result.ResultN}";
    }
    #endregion

    #region R Code Generation

    /// <summary>
    /// Returns the placeholder when this parameter is the unknown being solved, and otherwise the
    /// value in invariant format, so a decimal point is written even under comma cultures. For
    /// example, (false, "NULL", 0.5, "F3") gives "0.500", while (true, …) gives "NULL".
    /// </summary>
    private static string SolvedOr(bool solved, string missing, double value, string format) =>
        solved ? missing : value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a size argument with its trailing comma and space, or an empty string when sample
    /// size is the unknown. The generated call then leaves the argument out, and the target library
    /// solves for it. For example, prefix "n = " with 64 gives "n = 64, ".
    /// </summary>
    private static string SizeArg(PowerAnalysisParameter param, string prefix, int value) =>
        param.SolveFor == PowerSolveFor.SampleSize ? "" : $"{prefix}{value}, ";

    /// <summary>
    /// Generate equivalent R code using the pwr package for the current parameters.
    /// </summary>
    internal static string GenerateRCode(PowerAnalysisParameter param, PowerAnalysisResult result)
    {
        // The code starts with the library load and a blank line, and each case appends exactly
        // one pwr call or one comment line.
        string code = "library(pwr)\n\n";
        var inv = CultureInfo.InvariantCulture;
        // Effect size gets three decimals and power the general "G" format (0.8 becomes "0.8").
        // Whichever one is being solved is passed as NULL, which is how pwr chooses the quantity
        // to compute.
        string es = SolvedOr(param.SolveFor == PowerSolveFor.EffectSize, "NULL", param.EffectSize, "F3");
        string alpha = param.Alpha.ToString(inv);
        string power = SolvedOr(param.SolveFor == PowerSolveFor.Power, "NULL", param.Power, "G");
        // Per-group n for the calls that take it. Regression and ChiSquared build their own size
        // arguments below.
        string n = SizeArg(param, "n = ", param.SampleSize);

        switch (param.TestType)
        {
            // The three t-test cases differ only in the type argument. A one-tailed test always
            // maps to alternative "greater".
            case PowerTestType.TwoSampleT:
                code += $"pwr.t.test({n}d = {es}, sig.level = {alpha}, " +
                        $"power = {power}, type = \"two.sample\", alternative = \"{(param.TwoTailed ? "two.sided" : "greater")}\")";
                break;
            case PowerTestType.PairedT:
                code += $"pwr.t.test({n}d = {es}, sig.level = {alpha}, " +
                        $"power = {power}, type = \"paired\", alternative = \"{(param.TwoTailed ? "two.sided" : "greater")}\")";
                break;
            case PowerTestType.OneSampleT:
                code += $"pwr.t.test({n}d = {es}, sig.level = {alpha}, " +
                        $"power = {power}, type = \"one.sample\", alternative = \"{(param.TwoTailed ? "two.sided" : "greater")}\")";
                break;
            // pwr.anova.test takes k groups and n per group. The n fragment already ends in a
            // comma and space, so it sits directly before sig.level.
            case PowerTestType.OneWayAnova:
                code += $"pwr.anova.test(f = {es}, k = {param.NGroups}, {n}" +
                        $"sig.level = {alpha}, power = {power})";
                break;
            // pwr.f2.test expects denominator degrees of freedom v rather than N, derived as
            // SampleSize − NPredictors − 1; for example, 100 participants and 3 predictors give "v
            // = 96, ". When solving for sample size, v is left out.
            case PowerTestType.Regression:
                code += $"pwr.f2.test(f2 = {es}, u = {param.NPredictors}, {SizeArg(param, "v = ", param.SampleSize - param.NPredictors - 1)}" +
                        $"sig.level = {alpha}, power = {power})";
                break;
            // Cohen's w goes in as w, N carries the sample size, and df comes straight from
            // DfChiSquared.
            case PowerTestType.ChiSquared:
                code += $"pwr.chisq.test(w = {es}, {SizeArg(param, "N = ", param.SampleSize)}df = {param.DfChiSquared}, " +
                        $"sig.level = {alpha}, power = {power})";
                break;
            case PowerTestType.Correlation:
                code += $"pwr.r.test({n}r = {es}, sig.level = {alpha}, " +
                        $"power = {power}, alternative = \"{(param.TwoTailed ? "two.sided" : "greater")}\")";
                break;
            // pwr.2p.test takes Cohen's h, written as an ES.h call on the two proportions instead
            // of EffectSize; for example, P1 = 0.5 and P2 = 0.3 give "ES.h(0.500, 0.300)". In
            // sensitivity mode h is NULL instead.
            case PowerTestType.ProportionTest:
                string h = param.SolveFor == PowerSolveFor.EffectSize ? "NULL"
                    : "ES.h(" + param.ProportionP1.ToString("F3", inv) + ", " + param.ProportionP2.ToString("F3", inv) + ")";
                code += $"pwr.2p.test(h = {h}, {n}" +
                        $"sig.level = {alpha}, power = {power}, alternative = \"{(param.TwoTailed ? "two.sided" : "greater")}\")";
                break;
            // Types without a pwr mapping, such as RepeatedMeasuresAnova or LogisticRegression,
            // produce an R comment line naming the test instead of a call.
            default:
                code += $"# {GetTestDescription(param.TestType)}: see G*Power or custom code";
                break;
        }

        return code;
    }
    #endregion

    #region Python Code Generation

    /// <summary>
    /// Generate equivalent Python code using statsmodels.stats.power.
    /// </summary>
    internal static string GeneratePythonCode(PowerAnalysisParameter param, PowerAnalysisResult result)
    {
        // Mirrors GenerateRCode for statsmodels. Solved parameters become Python None, and the
        // wildcard import brings in every power class the cases use.
        string code = "from statsmodels.stats.power import *\n\n";
        string es = SolvedOr(param.SolveFor == PowerSolveFor.EffectSize, "None", param.EffectSize, "F3");
        string alpha = param.Alpha.ToString(CultureInfo.InvariantCulture);
        string power = SolvedOr(param.SolveFor == PowerSolveFor.Power, "None", param.Power, "G");

        switch (param.TestType)
        {
            // TTestIndPower takes nobs1, the first group's size, and ratio=1 fixes equal groups. A
            // one-tailed test maps to 'larger'.
            case PowerTestType.TwoSampleT:
                code += $"TTestIndPower().solve_power(effect_size={es}, {SizeArg(param, "nobs1=", param.SampleSize)}alpha={alpha}, " +
                        $"power={power}, ratio=1, alternative='{(param.TwoTailed ? "two-sided" : "larger")}')";
                break;
            // Paired and one-sample designs share TTestPower, since both reduce to a single
            // sample, of differences or of observations.
            case PowerTestType.PairedT:
            case PowerTestType.OneSampleT:
                code += $"TTestPower().solve_power(effect_size={es}, {SizeArg(param, "nobs=", param.SampleSize)}alpha={alpha}, " +
                        $"power={power}, alternative='{(param.TwoTailed ? "two-sided" : "larger")}')";
                break;
            // FTestAnovaPower expects total observations, so the per-group SampleSize is
            // multiplied by NGroups; for example, 20 per group and 3 groups give nobs=60.
            case PowerTestType.OneWayAnova:
                code += $"FTestAnovaPower().solve_power(effect_size={es}, {SizeArg(param, "nobs=", param.SampleSize * param.NGroups)}k_groups={param.NGroups}, " +
                        $"alpha={alpha}, power={power})";
                break;
            // GofChisquarePower takes the number of bins, derived as DfChiSquared + 1; for
            // example, df = 3 gives n_bins=4.
            case PowerTestType.ChiSquared:
                code += $"GofChisquarePower().solve_power(effect_size={es}, {SizeArg(param, "nobs=", param.SampleSize)}" +
                        $"alpha={alpha}, power={power}, n_bins={param.DfChiSquared + 1})";
                break;
            // NormalIndPower receives EffectSize directly, whereas the R version builds h from the
            // two proportions.
            case PowerTestType.ProportionTest:
                code += $"NormalIndPower().solve_power(effect_size={es}, {SizeArg(param, "nobs1=", param.SampleSize)}alpha={alpha}, " +
                        $"power={power}, alternative='{(param.TwoTailed ? "two-sided" : "larger")}')";
                break;
            // Regression, Correlation and every other unlisted type end up here as a Python
            // comment line.
            default:
                code += $"# {GetTestDescription(param.TestType)}: see G*Power or custom implementation";
                break;
        }

        return code;
    }
    #endregion

    #region Interpretation

    /// <summary>
    /// Generate comprehensive human-readable interpretation covering all Level 2+ features.
    /// </summary>
    internal static string GenerateInterpretation(PowerAnalysisParameter param, PowerAnalysisResult result)
    {
        // The category is computed once from the input effect size and reused in the sample-size
        // sentence. The sensitivity branch categorizes the solved effect size instead.
        string esCategory = CategorizeEffectSize(param.TestType, param.EffectSize);
        // Sentences collect here and are joined with newlines at the end, so each entry becomes
        // its own line.
        var parts = new List<string>();

        switch (param.SolveFor)
        {
            case PowerSolveFor.SampleSize:
                // A non-positive ResultN is reported as a required size above 50,000 per group,
                // and the optional follow-up lines are skipped.
                if (result.ResultN > 0)
                {
                    // Power is shown as a whole percentage (0.8 becomes "80"), while α uses its
                    // default formatting.
                    parts.Add($"To detect a {esCategory} effect (ES = {param.EffectSize:F2}) with {param.Power * 100:F0}% power " +
                              $"at α = {param.Alpha}, you need {result.ResultN} participants per group.");

                    // Only the two-sample t-test doubles n to give a total; other designs report
                    // the per-group figure alone.
                    if (param.TestType == PowerTestType.TwoSampleT)
                        parts.Add($"This means a total of {result.ResultN * 2} participants across both groups.");

                    // Each optional line appears only when its result field is positive: first the
                    // dropout-adjusted n, then n₂ for unequal allocation.
                    if (result.DropoutAdjustedN > 0)
                        parts.Add($"Accounting for {param.DropoutRate:F0}% dropout, recruit {result.DropoutAdjustedN} per group.");

                    if (result.ResultN_Group2 > 0)
                        parts.Add($"With allocation ratio {param.AllocationRatio:F1}: n₁ = {result.ResultN}, n₂ = {result.ResultN_Group2}.");
                }
                else
                {
                    parts.Add("The required sample size exceeds 50,000 per group. Consider a larger effect size or lower power target.");
                }
                break;

            // Post hoc mode prints ResultPower with one decimal (0.8123 becomes 81.2%, in the
            // culture's percent format) and compares it with the 0.80 cutoff; exactly 0.80 counts
            // as adequate.
            case PowerSolveFor.Power:
                parts.Add($"With N = {param.SampleSize} per group and ES = {param.EffectSize:F2}, " +
                           $"the achieved power is {result.ResultPower:P1}.");
                if (result.ResultPower < 0.80)
                    parts.Add("⚠ The study is underpowered (< 80%). Consider increasing sample size or accepting a larger effect size threshold.");
                else
                    parts.Add("✓ The study has adequate power (≥ 80%).");
                break;

            case PowerSolveFor.EffectSize:
                parts.Add($"With N = {param.SampleSize} per group and {param.Power * 100:F0}% power, " +
                           $"the minimum detectable effect size is {result.ResultEffectSize:F4} ({CategorizeEffectSize(param.TestType, result.ResultEffectSize)}).");
                break;
        }

        // Level 2 diagnostics
        if (!double.IsNaN(result.BayesianAssurance))
            parts.Add($"Bayesian assurance (expected power over prior): {result.BayesianAssurance:P1}.");

        // As with the assurance line above, each diagnostic is added only when its result field is
        // not NaN, so NaN marks a feature that was not computed.
        if (!double.IsNaN(result.CorrectedAlpha))
            parts.Add($"After correction for {param.NComparisons} comparisons, α_corrected = {result.CorrectedAlpha:F4}.");

        if (!double.IsNaN(result.SimValidation_Power))
        {
            // The empty entry becomes a blank line after joining, separating the simulation block
            // from the analytical text.
            parts.Add("");
            // The simulation count B is printed with thousands grouping from the current culture.
            parts.Add($"Monte Carlo validation (B = {result.SimValidation_NSimulations:N0}): " +
                       $"simulated power = {result.SimValidation_Power:P1}, " +
                       $"95% CI [{result.SimValidation_PowerCILower:P1}, {result.SimValidation_PowerCIUpper:P1}].");

            if (!double.IsNaN(result.SimValidation_Discrepancy))
            {
                // A discrepancy below 0.02 counts as agreement, and 0.02 or more triggers the
                // warning. A NaN discrepancy adds neither sentence.
                if (result.SimValidation_Discrepancy < 0.02)
                    parts.Add("✓ Analytical result confirmed by simulation.");
                else
                    parts.Add($"⚠ Discrepancy = {result.SimValidation_Discrepancy:F3} — consider simulation-based power as more reliable.");
            }
        }

        return string.Join("\n", parts);
    }
    #endregion

    #region Effect Size Conversions

    /// <summary>
    /// Convert the current effect size to other common metrics.
    /// E.g., if effect size is Cohen's d, compute r, f, η², odds ratio.
    /// </summary>
    internal static List<(string name, double value)> GenerateEffectSizeConversions(PowerAnalysisParameter param)
    {
        var conversions = new List<(string name, double value)>();
        double es = param.EffectSize;

        switch (param.TestType)
        {
            case PowerTestType.TwoSampleT:
            case PowerTestType.PairedT:
            case PowerTestType.OneSampleT:
            case PowerTestType.Crossover:
            {
                // Cohen's d → r, f, η², OR, Hedges' g
                double d = es;
                // These conversions assume two equal groups: r = d/√(d²+4), f = d/2, η² =
                // d²/(d²+4), and the log odds ratio is d·π/√3. For d = 0.5 this gives r ≈ 0.2425,
                // f = 0.25, η² ≈ 0.0588 and OR ≈ 2.4766.
                double r = d / Math.Sqrt(d * d + 4);
                double f = d / 2.0;
                double eta2 = d * d / (d * d + 4);
                double or = Math.Exp(d * Math.PI / Math.Sqrt(3));

                // Only the derived metrics are rounded to four decimals; the input d is listed as
                // given.
                conversions.Add(("Cohen's d", d));
                conversions.Add(("Pearson r", Math.Round(r, 4)));
                conversions.Add(("Cohen's f", Math.Round(f, 4)));
                conversions.Add(("η²", Math.Round(eta2, 4)));
                conversions.Add(("OR (approx.)", Math.Round(or, 4)));

                // Hedges' g correction (approximation)
                int n = param.SampleSize > 3 ? param.SampleSize : 30;
                // Uses the small-sample factor J = 1 − 3/(4·df − 1) with df = 2n − 2, where n
                // falls back to 30 when SampleSize is 3 or less. With n = 30, J = 1 − 3/231 ≈
                // 0.9870, so d = 0.5 gives g ≈ 0.4935.
                double j = 1.0 - 3.0 / (4.0 * (2 * n - 2) - 1.0);
                conversions.Add(("Hedges' g", Math.Round(d * j, 4)));
                break;
            }

            case PowerTestType.OneWayAnova:
            case PowerTestType.RepeatedMeasuresAnova:
            {
                // Cohen's f → η², ω²
                double f = es;
                // η² = f²/(1+f²), and ω² is approximated as 95% of η². For f = 0.25, η² ≈ 0.0588
                // and ω² ≈ 0.0559.
                double eta2 = f * f / (1 + f * f);

                conversions.Add(("Cohen's f", f));
                conversions.Add(("η²", Math.Round(eta2, 4)));
                conversions.Add(("ω² (approx.)", Math.Round(eta2 * 0.95, 4)));
                break;
            }

            case PowerTestType.Regression:
            {
                // Cohen's f² → R²
                double f2 = es;
                // R² = f²/(1+f²), and R is its square root; f² = 0.15 gives R² ≈ 0.1304 and R ≈
                // 0.3612.
                double r2 = f2 / (1 + f2);
                conversions.Add(("Cohen's f²", f2));
                conversions.Add(("R²", Math.Round(r2, 4)));
                conversions.Add(("R", Math.Round(Math.Sqrt(r2), 4)));
                break;
            }

            case PowerTestType.Correlation:
            {
                // r → r², d
                double r = es;
                // d = 2r/√(1−r²), so r = 0.3 gives d ≈ 0.6290. At |r| = 1 the denominator is zero
                // and d becomes infinite; |r| > 1 yields NaN.
                double d = (2 * r) / Math.Sqrt(1 - r * r);
                conversions.Add(("r", r));
                conversions.Add(("R²", Math.Round(r * r, 4)));
                conversions.Add(("Cohen's d (approx.)", Math.Round(d, 4)));
                break;
            }

            // Other test types get their raw effect size back as a single generic entry.
            default:
                conversions.Add(("Effect Size", es));
                break;
        }

        return conversions;
    }
    #endregion

    #region Assumption Summary

    /// <summary>
    /// Generate a summary of statistical assumptions that should be checked for the chosen test.
    /// </summary>
    internal static List<(string name, string status, string detail)> GenerateAssumptionSummary(
        PowerAnalysisParameter param, PowerAnalysisResult result)
    {
        // Each check becomes a (name, status, detail) triple with status PASS or WARN. The first
        // four checks are always present; the sample-size check appears only when ResultN is
        // positive.
        var assumptions = new List<(string name, string status, string detail)>();

        // 1. Alpha is standard
        assumptions.Add(param.Alpha <= 0.05
            ? ("Significance Level", "PASS", $"α = {param.Alpha} (standard)")
            : ("Significance Level", "WARN", $"α = {param.Alpha} (non-standard)"));

        // 2. Power level
        double power = param.SolveFor == PowerSolveFor.Power ? result.ResultPower : param.Power;
        // In post hoc mode the solved ResultPower is judged instead of the target power, against
        // the same 0.80 cutoff.
        assumptions.Add(power >= 0.80
            ? ("Power Level", "PASS", $"Power = {power:P0} (≥ 80%)")
            : ("Power Level", "WARN", $"Power = {power:P0} (< 80%, underpowered)"));

        // 3. Effect size magnitude
        string esCategory = CategorizeEffectSize(param.TestType, param.EffectSize);
        // Only the "large" category warns. It is judged on the input EffectSize, even in
        // sensitivity mode.
        assumptions.Add(("Effect Size",
            esCategory == "large" ? "WARN" : "PASS",
            $"ES = {param.EffectSize:F3} ({esCategory})"));

        // 4. Two-tailed vs one-tailed
        assumptions.Add(("Tail",
            "PASS",
            param.TwoTailed
                ? "Two-tailed (conservative)"
                : "One-tailed (directed hypothesis required)"));

        // 5. Sample size adequacy
        if (result.ResultN > 0 && result.ResultN < 10)
        {
            // Fewer than 10 per group warns, and a non-positive ResultN adds no sample-size row at
            // all.
            assumptions.Add(("Sample Size", "WARN",
                $"N = {result.ResultN} per group (very small, verify assumptions)"));
        }
        else if (result.ResultN > 0)
        {
            assumptions.Add(("Sample Size", "PASS", $"N = {result.ResultN} per group"));
        }

        return assumptions;
    }
    #endregion

    #region APA Text Generation

    /// <summary>
    /// Generate publication-ready text following APA style.
    /// </summary>
    internal static string GenerateAPAText(PowerAnalysisParameter param, PowerAnalysisResult result)
    {
        // The test label comes from the result's TestDescription rather than from
        // GetTestDescription.
        string test = result.TestDescription;

        switch (param.SolveFor)
        {
            case PowerSolveFor.SampleSize:
                // A non-positive ResultN is phrased as "N > 50,000", matching the interpretation
                // text.
                string nText = result.ResultN > 0 ? $"N = {result.ResultN}" : "N > 50,000";
                string combinedN = "";
                if (param.TestType == PowerTestType.TwoSampleT && result.ResultN > 0)
                    combinedN = $" (total N = {result.ResultN * 2})";
                // Unequal allocation overrides the two-sample total and replaces it with both
                // group sizes.
                if (result.ResultN_Group2 > 0)
                    combinedN = $" (n₁ = {result.ResultN}, n₂ = {result.ResultN_Group2})";

                return $"A priori power analysis for {test} indicated a required sample size of {nText} per group{combinedN} " +
                       $"to detect an effect size of {param.EffectSize:F2} with {param.Power * 100:F0}% power at α = {param.Alpha}" +
                       (param.TwoTailed ? " (two-tailed)." : " (one-tailed).");

            case PowerSolveFor.Power:
                // Exactly 0.80 counts as adequate. Power is printed both as a proportion to three
                // decimals and as a percentage to one decimal.
                string powerCategory = result.ResultPower >= 0.80 ? "adequate" : "inadequate";
                return $"Post-hoc power analysis for {test} with N = {param.SampleSize} per group, " +
                       $"effect size = {param.EffectSize:F2}, α = {param.Alpha}, yielded {powerCategory} power = {result.ResultPower:F3} " +
                       $"({result.ResultPower * 100:F1}%).";

            case PowerSolveFor.EffectSize:
                return $"Sensitivity analysis for {test} with N = {param.SampleSize} per group, α = {param.Alpha}, " +
                       $"power = {param.Power:F2}, indicated a minimum detectable effect size of {result.ResultEffectSize:F4}.";

            // An unrecognized SolveFor yields an empty string.
            default:
                return "";
        }
    }
    #endregion

    #region Cross-test comparison

    /// <summary>Generate cross-test comparison (same effect size, different test families).</summary>
    internal static List<(string test, int n)> GenerateCrossTestComparison(
        PowerAnalysisParameter param, Func<PowerAnalysisParameter, int> solveForN,
        Func<PowerAnalysisParameter, PowerAnalysisParameter> cloneParam)
    {
        var comparison = new List<(string test, int n)>();
        // Only the three t-test designs take part in the main comparison loop.
        var testTypes = new[] { PowerTestType.TwoSampleT, PowerTestType.PairedT, PowerTestType.OneSampleT };
        foreach (var tt in testTypes)
        {
            // The current design is skipped. If the current type is not one of the three, every
            // pass is skipped and the loop adds nothing.
            if (tt == param.TestType || Array.IndexOf(testTypes, param.TestType) < 0) continue;
            try
            {
                // The copy returned by cloneParam is modified, so param stays unchanged only if
                // the delegate returns a separate object. Each copy is forced to solve for sample
                // size.
                var testParam = cloneParam(param);
                testParam.TestType = tt;
                testParam.SolveFor = PowerSolveFor.SampleSize;
                // Solver exceptions are logged at debug level and swallowed, so one failing design
                // drops out of the list while the rest still run. A non-positive n is also left
                // out.
                int n = solveForN(testParam);
                if (n > 0) comparison.Add((GetTestDescription(tt), n));
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to solve sample size for test type {TestType}", tt); }
        }
        // The ANOVA row applies only to the two-sample and one-sample tests. Cohen's d is halved
        // into Cohen's f (d = 0.5 gives f = 0.25), the same f = d/2 relation used in the
        // conversions.
        if (param.TestType == PowerTestType.TwoSampleT || param.TestType == PowerTestType.OneSampleT)
        {
            try
            {
                var anovaParam = cloneParam(param);
                anovaParam.TestType = PowerTestType.OneWayAnova;
                anovaParam.EffectSize = param.EffectSize / 2.0;
                anovaParam.SolveFor = PowerSolveFor.SampleSize;
                int n = solveForN(anovaParam);
                if (n > 0) comparison.Add((GetTestDescription(PowerTestType.OneWayAnova), n));
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to solve sample size for ANOVA comparison"); }
        }
        return comparison;
    }
    #endregion

    #region GetTestDescription helper

    internal static string GetTestDescription(PowerTestType type)
    {
        // Fixed display labels that name each test and its effect-size metric; any value not
        // listed falls back to the enum name.
        return type switch
        {
            PowerTestType.TwoSampleT => "Two-Sample t-Test (Cohen's d)",
            PowerTestType.PairedT => "Paired t-Test (Cohen's dz)",
            PowerTestType.OneSampleT => "One-Sample t-Test (Cohen's d)",
            PowerTestType.OneWayAnova => "One-Way ANOVA (Cohen's f)",
            PowerTestType.RepeatedMeasuresAnova => "Repeated Measures ANOVA (Cohen's f)",
            PowerTestType.Regression => "Linear Regression (Cohen's f²)",
            PowerTestType.LogisticRegression => "Logistic Regression (OR)",
            PowerTestType.ChiSquared => "Chi-Squared Test (Cohen's w)",
            PowerTestType.Correlation => "Correlation (r)",
            PowerTestType.SurvivalLogRank => "Survival Log-Rank (HR)",
            PowerTestType.McNemar => "McNemar Test",
            PowerTestType.Equivalence => "Equivalence (TOST)",
            PowerTestType.ProportionTest => "Two-Proportion Test (Cohen's h)",
            PowerTestType.PoissonRate => "Poisson Rate Test (Rate Ratio)",
            PowerTestType.ICC => "ICC Reliability (Walter et al.)",
            PowerTestType.NonInferiority => "Non-Inferiority / Superiority Test",
            PowerTestType.Crossover => "2×2 Crossover Design",
            _ => type.ToString()
        };
    }
    #endregion
    #region Effect Size Categorization

    /// <summary>
    /// Categorize effect size magnitude (small/medium/large) based on test type
    /// and the current effect size value.
    /// </summary>
    internal static string CategorizeEffectSize(PowerTestType type, double es)
    {
        // Thresholds are half-open, so a value equal to a cut point falls in the higher bin: d =
        // 0.3 is "medium" and d = 0.6 is "large". The raw value is compared, so a negative effect
        // size always reads as "small".
        switch (type)
        {
            case PowerTestType.TwoSampleT:
            case PowerTestType.PairedT:
            case PowerTestType.OneSampleT:
                return es < 0.3 ? "small" : es < 0.6 ? "medium" : "large";

            // ANOVA f uses cuts at 0.15 and 0.3, regression f² uses 0.05 and 0.2, and every other
            // type, including Correlation, uses 0.2 and 0.5.
            case PowerTestType.OneWayAnova:
            case PowerTestType.RepeatedMeasuresAnova:
                return es < 0.15 ? "small" : es < 0.3 ? "medium" : "large";

            case PowerTestType.Regression:
                return es < 0.05 ? "small" : es < 0.2 ? "medium" : "large";

            default:
                return es < 0.2 ? "small" : es < 0.5 ? "medium" : "large";
        }
    }
    #endregion
}
#endregion
