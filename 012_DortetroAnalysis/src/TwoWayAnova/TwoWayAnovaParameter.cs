/*
 * Collects the settings and input data for a multi-factor ANOVA run and exposes them to a property
 * grid through display, category, description and browsability attributes. ExportOptions and
 * ImportOptions move a fixed set of eleven flags between this object and its
 * TwoWayAnovaOutputOptions instance, so the two stay in step only when one of those methods is
 * called. AssumeNormalDistribution and AssumeEqualVariances are toolkit-generated observable
 * properties. Their change hooks rebuild the read-only AnovaType label from the current factor
 * count and these two assumptions. The constructor fixes the rounding and marks the analysis type
 * as multi-factorial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Resources;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Recoding;
using CategoryRecoding = Dortetro.Analysis.Recoding.CategoryRecoding;
using Dortetro.Analysis.Wizard;
using Dortetro.Output.Options;

namespace Dortetro.Analysis.TwoWayAnova;

/// <summary>
/// Parameters for the Two-Way ANOVA analysis.
/// Parameters für die Zweifakt-Varianzanalyse.
/// </summary>
public partial class TwoWayAnovaParameter : ObservableObject, Dortetro.Main.Interfaces.IAnalysisParameter, Dortetro.Output.Options.IPresentationOptionsSource
{
    // ==================== IPresentationOptionsSource ====================
    public IPresentationOptions ExportOptions()
    {
        // Only these eleven flags are pushed into OutputOptions; other output settings such as
        // ShowDescriptives or ShowAPAFormat are not carried over. The method returns the same
        // OutputOptions instance it writes into, not a copy, so a caller that changes the returned
        // object changes this parameter's OutputOptions too.
        OutputOptions.PerformNormalDistributionTests = PerformNormalDistributionTests;
        OutputOptions.PerformVarianceTests = PerformVarianceTests;
        OutputOptions.ComputeEffectSizeCI = ComputeEffectSizeCI;
        OutputOptions.PerformPowerAnalysis = PerformPowerAnalysis;
        OutputOptions.ShowCLD = ShowCLD;
        OutputOptions.PerformSimpleEffects = PerformSimpleEffects;
        OutputOptions.PerformBayesian = PerformBayesian;
        OutputOptions.PerformPermutationF = PerformPermutationF;
        OutputOptions.PerformModelComparisonAIC = PerformModelComparisonAIC;
        OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        return OutputOptions;
    }
    /// <summary>
    /// Accepts only TwoWayAnovaOutputOptions; any other IPresentationOptions implementation is
    /// ignored silently and leaves every setting unchanged.
    /// </summary>
    public void ImportOptions(IPresentationOptions options)
    {
        if (options is not TwoWayAnovaOutputOptions dto) return;
        // The imported object itself becomes OutputOptions, so a later ExportOptions call writes
        // into the caller's instance.
        OutputOptions = dto;
        // These targets are plain auto-properties, so assigning them raises no property-change
        // notifications; a bound grid will not refresh from this import alone.
        PerformNormalDistributionTests = dto.PerformNormalDistributionTests;
        PerformVarianceTests = dto.PerformVarianceTests;
        ComputeEffectSizeCI = dto.ComputeEffectSizeCI;
        PerformPowerAnalysis = dto.PerformPowerAnalysis;
        ShowCLD = dto.ShowCLD;
        PerformSimpleEffects = dto.PerformSimpleEffects;
        PerformBayesian = dto.PerformBayesian;
        PerformPermutationF = dto.PerformPermutationF;
        PerformModelComparisonAIC = dto.PerformModelComparisonAIC;
        ShowOmnibusSummary = dto.ShowOmnibusSummary;
        ShowReproductionCode = dto.ShowReproductionCode;
    }
    // ---- General Settings ----

    [ReadOnly(true)]
    [Display(Name = nameof(AnalysisType))]
    public AllAnalysisTypes AnalysisType { get; set; }

    /// <summary>
    /// The null-forgiving initializer only silences nullability warnings, so the value stays null
    /// until something assigns it.
    /// </summary>
    [ReadOnly(true)]
    public string TableName { get; set; } = null!;

    /// <summary>
    /// Hidden from the property grid; like TableName it is null until assigned.
    /// </summary>
    [Browsable(false)]
    public List<string> ColumnReferences { get; set; } = null!;

    /// <summary>
    /// Set from the constructor argument, which defaults to 4 decimal places.
    /// </summary>
    public uint RoundTo { get; set; }

    /// <summary>
    /// Stored as a fraction, for example 0.05. No range check is made here.
    /// </summary>
    [Display(Name = "Alpha")]
    [Description("Significance level for the hypothesis tests.")]
    public double Alpha { get; set; } = 0.05;

    /// <summary>
    /// If true, normality tests are performed.
    /// </summary>
    public bool PerformNormalDistributionTests { get; set; } = true;

    /// <summary>
    /// If true, variance homogeneity tests are performed.
    /// </summary>
    public bool PerformVarianceTests { get; set; } = true;

    /// <summary>
    /// If false, non-parametric tests are used.
    /// </summary>
    [ObservableProperty]
    [property: Display(Name = "Assume Normal Distribution")]
    [property: Description("If false, non-parametric tests are used.")]
    private bool _assumeNormalDistribution = true;

    /// <summary>
    /// If false, HC3 White-corrected F-tests are used.
    /// </summary>
    [ObservableProperty]
    [property: Display(Name = "Assume Equal Variances")]
    [property: Description("If false, HC3 White-corrected F-tests are used.")]
    private bool _assumeEqualVariances = true;

    /// <summary>
    /// The private setter means only UpdateAnovaType changes this label. The initial text matches
    /// what UpdateAnovaType produces for zero factors with both assumptions true. The label is
    /// recomputed only when one of the two assumption properties changes, not when
    /// FactorColumnNames changes.
    /// </summary>
    [ReadOnly(true)]
    [Display(Name = "Anova Type")]
    public string AnovaType { get; private set; } = "N-Way ANOVA";

    /// <summary>
    /// Uses the follow-up enum from the one-way ANOVA namespace. With no initializer, it starts at
    /// that enum's zero value.
    /// </summary>
    [Display(Name = "Follow Up Test")]
    [Description("Post-hoc pairwise comparisons (based on first factor).")]
    public Analysis.OneWayAnova.FollowUpTestTypes PerformFollowUpTest { get; set; }

    // ---- NEU: Erweiterte Optionen ----

    [Category("Model")]
    [Display(Name = "Sum of Squares Type")]
    [Description("Type I (sequential), Type II (marginal), Type III (marginal, default)")]
    public int SSType { get; set; } = 3;

    /// <summary>
    /// Defaults to true, which by its description means no Greenhouse-Geisser or Huynh-Feldt
    /// correction is applied unless the user turns it off.
    /// </summary>
    [Category("Model")]
    [Display(Name = "Assume Sphericity")]
    [Description("If true, no Greenhouse-Geisser or Huynh-Feldt correction is applied to within-subject effects. Disable for conservative testing.")]
    public bool AssumeSphericity { get; set; } = true;

    /// <summary>
    /// Per its description, this flag treats the second factor as nested within the first, so
    /// factor order in FactorColumnNames matters when it is set.
    /// </summary>
    [Category("Model")]
    [Display(Name = "Nested Design")]
    [Description("Factor B is nested within Factor A (e.g., Classes within Schools)")]
    public bool IsNested { get; set; }

    [Category("Model")]
    [Display(Name = "Split-Plot Design")]
    [Description("Mixed design with Within- and Between-Subject factors")]
    public bool IsSplitPlot { get; set; }

    /// <summary>
    /// Has no initializer, so this non-nullable string is null until assigned, even when
    /// IsSplitPlot is true.
    /// </summary>
    [Category("Model")]
    [Display(Name = "Subject Column (Split-Plot)")]
    [Description("Column identifying subjects for Split-Plot / repeated measures")]
    public string SubjectColumn { get; set; }

    /// <summary>
    /// Per its description, enabling this treats numeric X variables as covariates rather than as
    /// factors.
    /// </summary>
    [Category("Model")]
    [Display(Name = "Include Covariates (ANCOVA)")]
    [Description("Numeric X variables are treated as covariates")]
    public bool IncludeCovariates { get; set; }

    /// <summary>
    /// Per its description, this flag changes which mean square is used as the F-test denominator
    /// for the effects involved.
    /// </summary>
    [Category("Random Effects")]
    [Display(Name = "Factor A is Random")]
    [Description("Treat Factor A as random effect (changes F-test denominators)")]
    public bool FactorAIsRandom { get; set; }

    [Category("Random Effects")]
    [Display(Name = "Factor B is Random")]
    [Description("Treat Factor B as random effect")]
    public bool FactorBIsRandom { get; set; }

    /// <summary>
    /// Per its description, this only concerns factors marked random through FactorAIsRandom or
    /// FactorBIsRandom.
    /// </summary>
    [Category("Random Effects")]
    [Display(Name = "Estimate Variance Components")]
    [Description("REML estimation of variance components for random factors")]
    public bool EstimateVarianceComponents { get; set; }

    /// <summary>
    /// Expressed as a percentage, for example 95, unlike Alpha, which is a fraction such as 0.05.
    /// Mixing the two scales gives a different interval.
    /// </summary>
    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95;

    /// <summary>
    /// This is one of the flags copied to and from OutputOptions by ExportOptions and
    /// ImportOptions.
    /// </summary>
    [Category("Confidence")]
    [Display(Name = "CI for Effect Size")]
    [Description("Compute 90% CI for η²_p via noncentrality parameter")]
    public bool ComputeEffectSizeCI { get; set; } = true;

    [Category("Post-hoc")]
    [Display(Name = "Simple Effects")]
    [Description("Compute simple effects when interaction is significant")]
    public bool PerformSimpleEffects { get; set; } = true;

    /// <summary>
    /// An empty string is the default and means no effect term has been chosen yet.
    /// </summary>
    [Category("Post-hoc")]
    [Display(Name = "Selected Effect")]
    [Description("The selected effect term for group comparisons")]
    public string SelectedEffect { get; set; } = "";

    [Category("Post-hoc")]
    [Display(Name = "EMMs (Estimated Marginal Means)")]
    [Description("Compute estimated marginal means for each factor")]
    public bool ComputeEMMs { get; set; } = true;

    [Category("Post-hoc")]
    [Display(Name = "Show LS-Means Plot")]
    [Description("Show Estimated Marginal Means (LS-Means) plot")]
    public bool ShowEMMPlot { get; set; }

    [Category("Post-hoc")]
    [Display(Name = "Pairwise EMM Contrasts")]
    [Description("Pairwise comparisons of EMMs with Tukey correction")]
    public bool PairwiseEMMContrasts { get; set; } = true;

    [Category("Post-hoc")]
    [Display(Name = "Compact Letter Display")]
    [Description("Show CLD grouping letters")]
    public bool ShowCLD { get; set; } = true;

    /// <summary>
    /// Off by default, so only significant pairs get brackets according to the description.
    /// </summary>
    [Category("Post-hoc")]
    [Display(Name = "Include non-significant pairs in brackets")]
    [Description("When enabled, every pairwise comparison gets a bracket on the means plot; non-significant pairs are labelled \"–\". Default off — only significant pairs are drawn.")]
    public bool IncludeNonSignificantBrackets { get; set; }

    /// <summary>
    /// The pair count grows as k·(k−1)/2. With the default of 6, six groups give 15 brackets and
    /// stay drawn. Seven groups would give 21 brackets, which exceeds the limit, so the overlay is
    /// suppressed.
    /// </summary>
    [Category("Post-hoc")]
    [Display(Name = "Max. groups for brackets")]
    [Description("Bracket overlay is suppressed when the means plot has more than this many groups (k·(k−1)/2 pairs grow quadratically — 8 groups = 28 brackets). A hint is shown on the plot when suppressed.")]
    public int BracketMaxGroups { get; set; } = 6;

    [Category("Post-hoc")]
    [Display(Name = "ANOM (vs Overall Mean)")]
    [Description("Analysis of Means: compare each factor level mean to the grand mean")]
    public bool PerformANOM { get; set; }

    [Category("Post-hoc")]
    [Display(Name = "Equivalence Test (TOST)")]
    [Description("Two One-Sided Tests for equivalence of pairwise means")]
    public bool PerformEquivalenceTest { get; set; }

    /// <summary>
    /// A free-form string rather than an enum, so only the spellings listed in the description are
    /// meaningful. The default is "None".
    /// </summary>
    [Category("Post-hoc")]
    [Display(Name = "Contrast Coding")]
    [Description("None, Helmert, Difference, Polynomial")]
    public string ContrastCoding { get; set; } = "None";

    /// <summary>
    /// Measured in the original units of the dependent variable. It is only relevant when
    /// PerformEquivalenceTest is true.
    /// </summary>
    [Category("Post-hoc")]
    [Display(Name = "Equivalence Margin (delta)")]
    [Description("Margin for TOST equivalence test (in original units)")]
    public double EquivalenceMargin { get; set; } = 1.0;

    /// <summary>
    /// An empty string means the first factor level serves as the control, per the description.
    /// </summary>
    [Category("Post-hoc")]
    [Display(Name = "Dunnett Control Group")]
    [Description("Control group for Dunnett's test (first level if empty)")]
    public string DunnettControlGroup { get; set; } = "";

    [Category("Post-hoc")]
    [Display(Name = "Preferred Post-Hoc Test")]
    [Description("Preferred post-hoc test for pairwise comparisons")]
    public Analysis.OneWayAnova.PreferredPostHocTest PreferredPostHoc { get; set; }

    [Category("Post-hoc")]
    [Display(Name = "Cell-Based Comparison (vs Control Cell)")]
    [Description("Compare each cell mean (factor combination) against the control cell using Šídák correction")]
    public bool CellBasedComparison { get; set; }

    /// <summary>
    /// Like PreferredPostHoc, this reuses an enum from the one-way ANOVA namespace and starts at
    /// its zero value.
    /// </summary>
    [Category("Post-hoc")]
    [Display(Name = "FDR Correction")]
    [Description("False Discovery Rate correction method")]
    public Analysis.OneWayAnova.FDRCorrectionType FDRCorrection { get; set; }

    [Category("Post-hoc")]
    [Display(Name = "FDR Discovery Level")]
    [Description("False discovery rate Q-value threshold")]
    public double FDRDiscoveryLevel { get; set; } = 0.05;

    [Category("Post-hoc")]
    [Display(Name = "Show Adjusted P-Values")]
    [Description("Report multiplicity-adjusted p-values")]
    public bool ShowAdjustedPValues { get; set; } = true;

    [Category("Post-hoc")]
    [Display(Name = "Swap Direction")]
    [Description("Swap subtraction direction in pairwise comparisons")]
    public bool PostHocSwapDirection { get; set; } = false;

    [Category("Post-hoc")]
    [Display(Name = "Post-Hoc Differences Plot")]
    [Description("Show mean differences plot for post-hoc comparisons")]
    public bool ShowPostHocDifferencesPlot { get; set; }

    [Category("Post-hoc")]
    [Display(Name = "Post-Hoc CI Plot")]
    [Description("Show confidence intervals plot for post-hoc comparisons")]
    public bool ShowPostHocCIPlot { get; set; }

    /// <summary>
    /// Extra post-hoc comparisons selected in addition to the regular post-hoc output.
    /// </summary>
    public List<Analysis.MultipleComparisons.PostHocKey> ExtraPostHoc { get; set; } = new();

    /// <summary>
    /// Controls p-value digits separately from RoundTo, which covers other numbers.
    /// </summary>
    [Category("Output")]
    [Display(Name = "P-Value Decimal Digits")]
    [Description("Number of decimal digits for p-values")]
    public int PValueDecimalDigitCount { get; set; } = 4;

    [Category("Output")]
    [Display(Name = "P-Value Style")]
    [Description("Numeric or GP (summary stars) style")]
    public Analysis.OneWayAnova.PValueStyleType PValueStyle { get; set; }

    [Category("Output")]
    [Display(Name = "Goodness of Fit")]
    [Description("Show R² and model fit statistics")]
    public bool ShowGoodnessOfFit { get; set; } = false;

    [Category("Options")]
    [Display(Name = "Log Transform")]
    [Description("Apply log10 transform before analysis")]
    public bool UseLogTransform { get; set; } = false;

    [Category("Options")]
    [Display(Name = "Bayesian F-Test (BF₁₀)")]
    [Description("Compute JZS Bayes Factor for each effect")]
    public bool PerformBayesian { get; set; } = false;

    [Category("Options")]
    [Display(Name = "Permutation F-Test")]
    [Description("Distribution-free F-test via permutations")]
    public bool PerformPermutationF { get; set; } = false;

    /// <summary>
    /// Only read as relevant when PerformPermutationF is true. Larger counts make the permutation
    /// p-value finer and the run slower.
    /// </summary>
    [Category("Options")]
    [Display(Name = "Permutation Count")]
    [Description("Number of permutations (default 10000)")]
    public int PermutationN { get; set; } = 10000;

    [Category("Options")]
    [Display(Name = "Model Comparison (AIC)")]
    [Description("Compare full model vs reduced models by AIC/BIC")]
    public bool PerformModelComparisonAIC { get; set; } = false;

    [Category("Advanced")]
    [Display(Name = "Scheirer-Ray-Hare Test")]
    [Description("Non-parametric two-way ANOVA based on ranks (extension of Kruskal-Wallis)")]
    public bool PerformScheirerRayHare { get; set; } = false;

    [Category("Advanced")]
    [Display(Name = "Aligned Rank Transform (ART)")]
    [Description("Non-parametric factorial ANOVA using aligned ranks (Wobbrock et al. 2011)")]
    public bool PerformART { get; set; } = false;

    /// <summary>
    /// The description marks this option as a placeholder that needs several dependent variables.
    /// </summary>
    [Category("Advanced")]
    [Display(Name = "Multivariate Tests")]
    [Description("Pillai's Trace, Wilks' Lambda, Hotelling's Trace (requires multiple dependent variables — placeholder)")]
    public bool PerformMultivariateTests { get; set; } = false;

    /// <summary>
    /// Defaults to true and is one of the flags exported to OutputOptions.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Post-hoc Power")]
    [Description("Compute observed power for each effect")]
    public bool PerformPowerAnalysis { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Show All Effect Sizes")]
    [Description("Show η²_p, ω²_p, η²_G (otherwise only η²_p)")]
    public bool ShowAllEffectSizes { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Descriptive Statistics")]
    [Description("Cell means table with N, Mean, SD")]
    public bool ShowDescriptives { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("Generate APA-formatted results")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>
    /// Defaults to true and is also mirrored into OutputOptions on export.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("Traffic-light summary of all assumption checks")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "SPSS-Style Output")]
    [Description("Generate complete SPSS-style output format")]
    public bool SPSSStyleOutput { get; set; } = false;

    /// <summary>
    /// Defaults to false; it too is mirrored into OutputOptions on export.
    /// </summary>
    [Category("Output")]
    [Display(Name = "R/Python Code")]
    [Description("Generate R and Python code to reproduce the analysis")]
    public bool ShowReproductionCode { get; set; } = false;

    // ---- Existing parameters ----

    [ReadOnly(true)]
    [Display(Name = "Dependent Variable")]
    [WizardSlot(WizardSlot.Y)]
    public string NumericColumnName { get; set; } = null!;

    /// <summary>
    /// Hidden from the grid and bound to the wizard's X slot. Its Count decides the "k-Way" prefix
    /// in AnovaType, and FactorColumnNamesDisplay joins it with ", " for the overview grid.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(WizardSlot.X)]
    public List<string> FactorColumnNames { get; set; } = new();

    /// <summary>
    /// Convenience property to display the factor columns in the overview grid.
    /// </summary>
    [ReadOnly(true)]
    [Display(Name = "Factors")]
    public string FactorColumnNamesDisplay => string.Join(", ", FactorColumnNames);

    /// <summary>
    /// Hidden from the grid and left null until assigned.
    /// </summary>
    [Browsable(false)]
    public string[] SubjectData { get; set; } = null!;

    /// <summary>
    /// Holds the dependent variable values. It is hidden from the grid and null until assigned.
    /// </summary>
    [Browsable(false)]
    public double[] NumericVector { get; set; } = null!;

    /// <summary>
    /// Starts as an empty list, not null, so it can be enumerated before any data is loaded.
    /// </summary>
    [Browsable(false)]
    public List<string[]> FactorData { get; set; } = new();

    /// <summary>
    /// Keyed by an int factor index and declared nullable, so readers must allow for null even
    /// though it starts as an empty dictionary.
    /// </summary>
    [Browsable(false)]
    public Dictionary<int, CategoryRecoding>? PerFactorRecoding { get; set; } = new();

    /// <summary>
    /// Per-factor level order override (Kategorie-Reihenfolge).
    /// </summary>
    [Browsable(false)]
    public Dictionary<int, IReadOnlyList<string>> FactorLevelOrders { get; set; } = new();

    /// <summary>
    /// Planned contrasts.
    /// Empty = no planned contrasts requested.
    /// </summary>
    [Browsable(false)]
    public List<Analysis.OneWayAnova.PlannedContrast> PlannedContrasts { get; set; } = new();

    /// <summary>
    /// Output options for the Two-Way ANOVA dialog.
    /// </summary>
    public TwoWayAnovaOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// The optional argument gives RoundTo a default of 4. The same constructor serves any number
    /// of factors.
    /// </summary>
    public TwoWayAnovaParameter(uint roundTo = 4)
    {
        RoundTo = roundTo;
        // The analysis type is always MultiFactorialAnova, whatever the number of factors; the
        // grid shows it as read-only.
        AnalysisType = AllAnalysisTypes.MultiFactorialAnova;
    }

    /// <summary>
    /// The CommunityToolkit source generator calls this hook after the AssumeNormalDistribution
    /// value has changed.
    /// </summary>
    partial void OnAssumeNormalDistributionChanged(bool value)
    {
        UpdateAnovaType();
    }

    /// <summary>
    /// Works the same way for AssumeEqualVariances, so toggling either assumption refreshes the
    /// label.
    /// </summary>
    partial void OnAssumeEqualVariancesChanged(bool value)
    {
        UpdateAnovaType();
    }

    private void UpdateAnovaType()
    {
        // The setter is public and can assign null, so a null list counts as zero factors and
        // produces the generic "N-Way" prefix.
        int facN = FactorColumnNames?.Count ?? 0;
        var prefix = facN > 0 ? $"{facN}-Way" : "N-Way";
        // The non-parametric check comes first, so it wins over HC3. For example, with 2 factors
        // and both assumptions false, the label is "2-Way ANOVA (Non-parametric)", not "(HC3)".
        if (!AssumeNormalDistribution)
        {
            AnovaType = prefix + " ANOVA (Non-parametric)";
        }
        else if (!AssumeEqualVariances)
        {
            AnovaType = prefix + " ANOVA (HC3)";
        }
        else
        {
            AnovaType = prefix + " ANOVA";
        }
        // AnovaType is a plain property with a private setter, so the change notification has to
        // be raised by hand for bound views to refresh.
        OnPropertyChanged(nameof(AnovaType));
    }
}
