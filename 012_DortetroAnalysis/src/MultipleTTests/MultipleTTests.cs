namespace Dortetro.Analysis.MultipleTTests;

using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using CommunityToolkit.Mvvm.ComponentModel;

using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;

/// <summary>
/// Performs multiple t-tests across all rows (or all columns) in a dataset.
/// Each row/column is treated as a separate feature, and a t-test is performed between
/// two groups for every feature. Multiple comparison corrections are available.
/// </summary>
public class MultipleTTestsParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    // --- BASE PROPERTIES ---
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.MultipleTTests;
    /// <summary>
    /// No initializer, so TableName and ColumnReferences start as null.
    /// </summary>
    public string TableName { get; set; }
    /// <summary>
    /// The type is uint, so the rounding digit count can never be negative.
    /// </summary>
    public uint RoundTo { get; set; } = 4;
    public List<string> ColumnReferences { get; set; }

    /// <summary>
    /// Browsable(false) keeps these wizard-filled column names out of the property grid; both are
    /// filled through wizard slots.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(WizardSlot.Group, 0)]
    public string GroupColumnName { get; set; }

    /// <summary>
    /// A read-only collection: a caller swaps the whole list rather than editing it in place.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(WizardSlot.Y, 0)]
    public System.Collections.ObjectModel.ReadOnlyCollection<string> DataColumnNames { get; set; }

    // --- MAIN CONFIGURATION ---
    [Browsable(false)]
    [WizardSlot(WizardSlot.Group, 0)]
    public List<string> AllGroupColumnNames { get; set; } = new();
    /// <summary>
    /// No initializer is given, so this stays null until it is assigned, unlike AllGroupColumnNames
    /// and DataColumns.
    /// </summary>
    public List<string> GroupColumn { get; set; }

    /// <summary>
    /// Holds one inner list per feature; it starts empty rather than null, so an unconfigured
    /// parameter enumerates to zero features.
    /// </summary>
    public List<List<double>> DataColumns { get; set; } = new();

    /// <summary>
    /// Alpha and FDR_Q are kept as separate values; both default to 0.05, so changing one leaves
    /// the other unchanged.
    /// </summary>
    public double Alpha { get; set; } = 0.05;

    /// <summary>
    /// Display names like this one are shown in the grid in place of the raw property names.
    /// </summary>
    [Display(Name = "FDR (Q)")]
    public double FDR_Q { get; set; } = 0.05;

    /// <summary>
    /// No initializer, so this starts at the enum's default value.
    /// </summary>
    [Display(Name = "Correction Method")]
    public CorrectionMethod Correction { get; set; }

    [Display(Name = "Welch Correction")]
    public bool UseWelch { get; set; } = true;

    /// <summary>
    /// Defaults to unpaired, with Welch's correction on by default.
    /// </summary>
    [Display(Name = "Paired")]
    public bool Paired { get; set; } = false;

    // --- CONFIDENCE INTERVALS ---
    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95.0;

    // --- EFFECT SIZE ---
    [Category("Effect Size")]
    [Display(Name = "Effect Size")]
    [Description("Compute Cohen's d for each test")]
    public bool ComputeEffectSize { get; set; } = true;

    /// <summary>
    /// Its description ties this to the volcano plot, which also uses NegLog10P on each row result.
    /// </summary>
    [Category("Effect Size")]
    [Display(Name = "Fold Change")]
    [Description("Compute log2 Fold Change (for Volcano Plot)")]
    public bool ComputeFoldChange { get; set; } = true;

    /// <summary>
    /// With the log2 fold change described on the result, a threshold of 1.0 corresponds to a
    /// two-fold change.
    /// </summary>
    [Category("Effect Size")]
    [Display(Name = "Fold Change Threshold")]
    [Description("Threshold for significant fold change in Volcano Plot")]
    public double FoldChangeThreshold { get; set; } = 1.0;

    // --- ADVANCED FDR CORRECTIONS ---
    [Category("Corrections")]
    [Display(Name = "Storey q-values")]
    [Description("Estimate π₀ and compute Storey q-values (less conservative than BH)")]
    public bool ComputeStoreyQ { get; set; } = true;

    // --- EXTENDED DIAGNOSTICS ---
    [Category("Method")]
    [Display(Name = "Non-Parametric (Mann-Whitney)")]
    [Description("Use Mann-Whitney U test instead of t-test for each row")]
    public bool UseNonParametric { get; set; } = false;

    /// <summary>
    /// An int, so a zero or negative count is not rejected here; the description gives 5000 as the
    /// default.
    /// </summary>
    [Category("Options")]
    [Display(Name = "Permutation Count")]
    [Description("Number of permutations per test (default 5000)")]
    public int PermutationN { get; set; } = 5000;

    /// <summary>
    /// Only this flag turns the permutation test on; PermutationN by itself has no effect when this
    /// is false.
    /// </summary>
    [Category("Options")]
    [Display(Name = "Permutation p-values")]
    [Description("Compute distribution-free p-values via permutation (slow for many tests)")]
    public bool PerformPermutationTest { get; set; } = false;

    /// <summary>
    /// Off by default, and the power descriptions tie it to MedianPower and PostHocPower, which
    /// stay NaN when no power is computed.
    /// </summary>
    [Category("Options")]
    [Display(Name = "Post-hoc Power")]
    [Description("Compute observed power per test")]
    public bool PerformPowerAnalysis { get; set; } = false;

    /// <summary>
    /// The output flags below are independent booleans, so any combination can be on at once.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Descriptive Statistics")]
    [Description("Show N, Mean, SD, SE, Min, Max per group")]
    public bool ShowDescriptives { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Summary Statistics")]
    [Description("Extended summary with π₀, discovery rate, power median")]
    public bool ShowSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("Generate APA-formatted summary for significant tests")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Sort Results by p-value")]
    [Description("Sort the results table by uncorrected p-value")]
    public bool SortByPValue { get; set; } = true;

    /// <summary>
    /// Default false, so a new parameter sorts by raw p through SortByPValue unless this is
    /// switched on.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Sort by Adjusted p")]
    [Description("Sort by adjusted p-value instead of raw p-value")]
    public bool SortByAdjustedP { get; set; } = false;

    /// <summary>
    /// Free text rather than an enum; its default "P-Value" sits alongside the two boolean sort
    /// flags above.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Sort Results By")]
    [Description("Sort order for the results table")]
    public string SortBy { get; set; } = "P-Value";

    [Category("Output")]
    [Display(Name = "R/Python Code")]
    [Description("Generate R and Python code to reproduce the analysis")]
    public bool ShowReproductionCode { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("Traffic-light summary with π₀, discovery rate, power")]
    public bool ShowOmnibusSummary { get; set; } = true;

    /// <summary>
    /// Defaults to true while UseNonParametric defaults to false, so a new parameter starts
    /// parametric on both flags.
    /// </summary>
    [Category("Method")]
    [Display(Name = "Assume Normal Distribution")]
    [Description("Use parametric tests (uncheck for non-parametric)")]
    public bool AssumeNormalDistribution { get; set; } = true;

    /// <summary>
    /// Free text; the description lists the two names it is meant to hold.
    /// </summary>
    [Category("Method")]
    [Display(Name = "Non-Parametric Test")]
    [Description("MannWhitney or KolmogorovSmirnov")]
    public string NonParametricTest { get; set; } = "MannWhitney";

    /// <summary>
    /// The description says log10, while Log2FC on the result uses log2, so the two scales differ.
    /// </summary>
    [Category("Method")]
    [Display(Name = "Log-Transform (Lognormal)")]
    [Description("Log10-transform data before testing (for lognormal distributions)")]
    public bool UseLogTransform { get; set; } = false;

    /// <summary>
    /// Default false, which keeps the Group2 minus Group1 direction stated on RowTestResult.Diff.
    /// </summary>
    [Category("Options")]
    [Display(Name = "Swap Direction")]
    [Description("Swap subtraction direction for mean differences")]
    public bool SwapDirection { get; set; } = false;

    /// <summary>
    /// Off by default in the table even though NegLog10P is a field on every row result.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Show -log10(p)")]
    public bool ShowNegLog10P { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Show -log2(FC)")]
    public bool ShowNegLog2FC { get; set; } = false;

    [Category("Visualization")]
    [Display(Name = "MA Plot")]
    [Description("Mean-difference (MA) plot: log2FC vs average expression")]
    public bool ShowMAPlot { get; set; } = true;

    /// <summary>
    /// The description notes that raw p-values are uniform under the null hypothesis.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "P-Value Histogram")]
    [Description("Histogram of raw p-values (uniform under H₀)")]
    public bool ShowPValueHistogram { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Forest Plot")]
    [Description("Forest plot of effect sizes with confidence intervals")]
    public bool ShowForestPlot { get; set; } = false;

    [Category("Visualization")]
    [Display(Name = "FDR Plot")]
    [Description("Adjusted p-values vs rank")]
    public bool ShowFDRPlot { get; set; } = false;

    [Category("Visualization")]
    [Display(Name = "Results Heatmap")]
    [Description("Heatmap of test statistics across all tests")]
    public bool ShowResultsHeatmap { get; set; } = false;

    /// <summary>
    /// A fresh options object is made per parameter instance so two analyses never share one by
    /// default.
    /// </summary>
    public MultipleTTestsOutputOptions OutputOptions { get; set; } =
        new MultipleTTestsOutputOptions();

    /// <summary>
    /// Returns the same OutputOptions instance rather than a copy, so ImportOptions followed by
    /// ExportOptions round-trips that object itself.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.UseWelch = UseWelch;
        OutputOptions.UseNonParametric = UseNonParametric;
        OutputOptions.ComputeEffectSize = ComputeEffectSize;
        OutputOptions.ComputeStoreyQ = ComputeStoreyQ;
        OutputOptions.PerformPermutationTest = PerformPermutationTest;
        OutputOptions.PerformPowerAnalysis = PerformPowerAnalysis;
        OutputOptions.SortByPValue = SortByPValue;
        OutputOptions.SortByAdjustedP = SortByAdjustedP;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        return OutputOptions;
    }

    public void ImportOptions(IPresentationOptions options)
    {
        // Any other options type is ignored without error, so the current OutputOptions and flags
        // stay exactly as they were.
        if (options is not MultipleTTestsOutputOptions mtOpts) return;
        // The instance is stored by reference, so later edits through that object also change what
        // ExportOptions returns.
        OutputOptions = mtOpts;

        // Only these nine flags are copied back from the imported options; every other setting,
        // such as Paired, Correction or the plot toggles, keeps its value from this parameter
        // object.
        UseWelch = mtOpts.UseWelch;
        UseNonParametric = mtOpts.UseNonParametric;
        ComputeEffectSize = mtOpts.ComputeEffectSize;
        ComputeStoreyQ = mtOpts.ComputeStoreyQ;
        PerformPermutationTest = mtOpts.PerformPermutationTest;
        PerformPowerAnalysis = mtOpts.PerformPowerAnalysis;
        // Both sort flags are copied as they stand; nothing here stops SortByPValue and
        // SortByAdjustedP from being true together.
        SortByPValue = mtOpts.SortByPValue;
        SortByAdjustedP = mtOpts.SortByAdjustedP;
        ShowReproductionCode = mtOpts.ShowReproductionCode;
    }
}

/// <summary>Result of multiple t-tests analysis.</summary>
public class MultipleTTestsResult : Dortetro.Main.Interfaces.IAnalysisResult
{
    /// <summary>
    /// Set to the same enum value as the parameter's AnalysisType, so the two records match unless
    /// one is reassigned.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.MultipleTTests;

    /// <summary>Total number of rows (tests) performed.</summary>
    public int TotalRows { get; set; }

    /// <summary>Rows significant without correction (p &lt; α).</summary>
    public int SignificantRows { get; set; }

    /// <summary>Rows still significant after correction (adjusted p &lt; α).</summary>
    public int SignificantCorrected { get; set; }

    /// <summary>The correction method applied.</summary>
    public string CorrectionMethod { get; set; }

    /// <summary>Group names used for comparison.</summary>
    public string Group1Name { get; set; }
    /// <summary>
    /// Like Group1Name, this starts as null until assigned.
    /// </summary>
    public string Group2Name { get; set; }

    /// <summary>Count of up-regulated features (if computing fold change).</summary>
    public int UpRegulated { get; set; } = 0;

    /// <summary>Count of down-regulated features (if computing fold change).</summary>
    public int DownRegulated { get; set; } = 0;

    /// <summary>Individual test results for each row.</summary>
    public List<RowTestResult> RowResults { get; set; } = new();

    // --- EXTENDED DIAGNOSTICS ---
    /// <summary>Estimated null proportion π₀ (Storey method).</summary>
    public double Pi0Estimate { get; set; } = double.NaN;

    /// <summary>Median Cohen's d across all tests.</summary>
    public double MedianEffectSize { get; set; } = double.NaN;

    /// <summary>Median post-hoc power.</summary>
    public double MedianPower { get; set; } = double.NaN;

    /// <summary>Validation warnings from prerequisite checks (independence, normality, etc.).</summary>
    public List<string> ValidationWarnings { get; set; } = new();

    /// <summary>R code to reproduce analysis (for reproducibility).</summary>
    public string RCode { get; set; }

    /// <summary>Python code to reproduce analysis (for reproducibility).</summary>
    public string PythonCode { get; set; }
}

/// <summary>Test result for a single row/feature.</summary>
public class RowTestResult
{
    /// <summary>Row identifier/name.</summary>
    public string RowLabel { get; set; }

    /// <summary>Row index.</summary>
    public int RowIndex { get; set; }

    /// <summary>Mean of Group 1 for this row.</summary>
    public double Mean1 { get; set; }

    /// <summary>Mean of Group 2 for this row.</summary>
    public double Mean2 { get; set; }

    /// <summary>Difference in means (Group2 - Group1).</summary>
    public double Diff { get; set; }

    /// <summary>Log2 Fold Change (log2(Group2/Group1)).</summary>
    public double Log2FC { get; set; }

    /// <summary>Standard deviation of Group 1.</summary>
    public double SD1 { get; set; }

    /// <summary>Standard deviation of Group 2.</summary>
    public double SD2 { get; set; }

    /// <summary>Sample size of Group 1.</summary>
    public int N1 { get; set; }

    /// <summary>Sample size of Group 2.</summary>
    public int N2 { get; set; }

    /// <summary>T-statistic.</summary>
    public double T { get; set; }

    /// <summary>Degrees of freedom.</summary>
    public double Df { get; set; }

    /// <summary>Raw p-value.</summary>
    public double PValue { get; set; }

    /// <summary>Adjusted p-value after correction.</summary>
    public double AdjustedP { get; set; }

    /// <summary>-log10(p-value) for Volcano plot.</summary>
    public double NegLog10P { get; set; }

    /// <summary>Whether this test is significant (adjusted p &lt; α).</summary>
    public bool Significant { get; set; }

    /// <summary>Cohen's d effect size for this row.</summary>
    public double CohensD { get; set; } = double.NaN;

    /// <summary>Hedges' g effect size for this row (small-sample corrected).</summary>
    public double HedgesG { get; set; } = double.NaN;

    /// <summary>Storey q-value (less conservative than BH).</summary>
    public double StoreyQ { get; set; } = double.NaN;

    /// <summary>Confidence interval lower bound.</summary>
    public double CILower { get; set; } = double.NaN;

    /// <summary>Confidence interval upper bound.</summary>
    public double CIUpper { get; set; } = double.NaN;

    /// <summary>Standard error of effect size.</summary>
    public double SE { get; set; } = double.NaN;

    /// <summary>BH/Storey classification: "Sig" if q &lt; α, else "NS".</summary>
    public string Classification { get; set; } = "NS";

    /// <summary>Distribution-free permutation p-value.</summary>
    public double PermutationP { get; set; } = double.NaN;

    /// <summary>Post-hoc statistical power for this test.</summary>
    public double PostHocPower { get; set; } = double.NaN;
}
