/*
 * Holds the settings for a contingency-table analysis: the source table and variables, the
 * observed counts and recodings, and switches for tests, agreement, effect sizes, validation and
 * output sections. System.ComponentModel attributes shape how a property grid presents it.
 * Browsable(false) hides data-carrying members, ReadOnly(true) shows identifying fields without
 * editing, and Category, Display and Description group and label the switches. ExportOptions and
 * ImportOptions mirror a fixed subset of those switches into a ContingencyAnalysisOutputOptions
 * object exchanged through IPresentationOptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Recoding;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;

namespace Dortetro.Analysis.ContingencyAnalysis;

/// <summary>
/// Although it derives from ObservableObject, every property here is an auto-property, so assigning
/// one raises no change notification by itself.
/// </summary>
public class ContingencyAnalysisParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// ReadOnly(true) only affects grid editing; code can still assign the value.
    /// </summary>
    [ReadOnly(true)]
    public string TableName { get; set; }

    [Browsable(false)]
    public List<string> ColumnReferences { get; set; }

    [ReadOnly(true)]
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.ContingencyAnalysis;

    /// <summary>
    /// This property has no attributes, so it appears as an editable grid entry. The constructor
    /// supplies its starting value.
    /// </summary>
    public uint RoundTo { get; set; }

    /// <summary>
    /// RowVariableName carries WizardSlot.Y and ColumnLabels carries WizardSlot.X; these are the
    /// only two members tagged with wizard slots.
    /// </summary>
    [ReadOnly(true)]
    [Display(Name = "Row Variable")]
    [WizardSlot(WizardSlot.Y)]
    public string RowVariableName { get; set; }

    [ReadOnly(true)]
    [Display(Name = "Outcome Columns")]
    public string OutcomeColumnNames { get; set; }

    /// <summary>
    /// RowLabels and ColumnLabels start as empty lists. ObservedCounts and both recodings stay null
    /// until they are assigned.
    /// </summary>
    [Browsable(false)]
    public List<string> RowLabels { get; set; } = new();

    [Browsable(false)]
    [WizardSlot(WizardSlot.X)]
    public List<string> ColumnLabels { get; set; } = new();
    [Browsable(false)]
    public int[,] ObservedCounts { get; set; }

    [Browsable(false)]
    public CategoryRecoding CategoryRecoding { get; set; }

    [Browsable(false)]
    public CategoryRecoding ColumnRecoding { get; set; }
    /// <summary>
    /// Alpha defaults to 0.05 and has no range check in this class.
    /// </summary>
    [Category("Tests")]
    [Display(Name = "Alpha")]
    public double Alpha { get; set; } = 0.05;

    /// <summary>
    /// Chi-squared, Fisher's exact, likelihood-ratio and Yates start enabled. The paired,
    /// stratified and Freeman-Halton tests start disabled.
    /// </summary>
    [Category("Tests")]
    [Display(Name = "Chi-Squared Test")]
    public bool PerformChiSquared { get; set; } = true;

    [Category("Tests")]
    [Display(Name = "Fisher's Exact Test")]
    [Description("Exact test for small expected frequencies")]
    public bool PerformFisherExact { get; set; } = true;

    [Category("Tests")]
    [Display(Name = "Likelihood-Ratio (G²)")]
    [Description("Alternative to Pearson χ², better for small cells")]
    public bool PerformLikelihoodRatio { get; set; } = true;

    [Category("Tests")]
    [Display(Name = "Yates Correction")]
    [Description("Continuity correction for 2×2 tables")]
    public bool PerformYates { get; set; } = true;

    [Category("Tests")]
    [Display(Name = "McNemar Test")]
    [Description("Paired categorical data (2×2, before/after)")]
    public bool PerformMcNemar { get; set; } = false;

    [Category("Tests")]
    [Display(Name = "Cochran-Mantel-Haenszel")]
    [Description("Stratified Chi² test (controls for a third variable)")]
    public bool PerformCMH { get; set; } = false;

    /// <summary>
    /// The default is an empty string, not null, so code that reads it gets an empty name until a
    /// column is chosen.
    /// </summary>
    [Category("Tests")]
    [Display(Name = "CMH Stratification Column")]
    [Description("Column for CMH stratification")]
    public string CMHStratColumn { get; set; } = "";

    [Category("Tests")]
    [Display(Name = "Stuart-Maxwell Test")]
    [Description("Extension of McNemar for >2×2 paired tables")]
    public bool PerformStuartMaxwell { get; set; } = false;

    [Category("Tests")]
    [Display(Name = "Cochran's Q Test")]
    [Description("Extension of McNemar for >2 paired binary variables")]
    public bool PerformCochranQ { get; set; } = false;

    [Category("Agreement")]
    [Display(Name = "Cohen's Kappa")]
    [Description("Inter-rater agreement (unweighted)")]
    public bool ShowCohensKappa { get; set; } = false;

    [Category("Agreement")]
    [Display(Name = "Weighted Kappa")]
    [Description("For ordinal categories (linear + quadratic weights)")]
    public bool ShowWeightedKappa { get; set; } = false;

    [Category("Dimensionality Reduction")]
    [Display(Name = "Correspondence Analysis")]
    [Description("Biplot visualization for rows and columns")]
    public bool PerformCorrespondenceAnalysis { get; set; } = false;

    [Category("Effect Size")]
    [Display(Name = "Cramér's V")]
    [Description("Standardized effect size (0-1) for any table size")]
    public bool ShowCramersV { get; set; } = true;

    [Category("Effect Size")]
    [Display(Name = "Phi Coefficient")]
    [Description("Effect size for 2×2 tables")]
    public bool ShowPhi { get; set; } = true;

    [Category("Effect Size")]
    [Display(Name = "Odds Ratio + CI")]
    [Description("For 2×2 tables")]
    public bool ShowOddsRatio { get; set; } = true;

    [Category("Effect Size")]
    [Display(Name = "Relative Risk + CI")]
    [Description("For 2×2 tables (prospective studies)")]
    public bool ShowRelativeRisk { get; set; } = true;

    [Category("Effect Size")]
    [Display(Name = "Goodman-Kruskal Measures")]
    [Description("Lambda, Tau, Gamma + Somers' d (ordinal association)")]
    public bool ShowGoodmanKruskal { get; set; } = false;

    /// <summary>
    /// BootstrapCount (1000) and FreemanHaltonSimulations (10000) are plain ints with no bounds
    /// enforced here.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Bootstrap Count")]
    public int BootstrapCount { get; set; } = 1000;

    [Category("Validation")]
    [Display(Name = "Bootstrap CI for Cramér's V")]
    [Description("95% bootstrap CI for Cramér's V (B=1000)")]
    public bool ComputeBootstrapCramersV { get; set; } = false;

    [Category("Tests")]
    [Display(Name = "Freeman-Halton Exact (R×C)")]
    [Description("Monte-Carlo exact test for R×C tables (>2×2)")]
    public bool PerformFreemanHalton { get; set; } = false;

    [Category("Tests")]
    [Display(Name = "Freeman-Halton Simulations")]
    [Description("Number of Monte-Carlo simulations for Freeman-Halton")]
    public int FreemanHaltonSimulations { get; set; } = 10000;

    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light summary: expected freq, sample size, independence")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("APA-formatted results")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Mosaic/Heatmap Data")]
    [Description("Cell proportions for mosaic plot or heatmap")]
    public bool ShowMosaicData { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("Compact table of all tests with statistics and p-values")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "R/Python Reproduction Code")]
    [Description("Generate R and Python code for this analysis")]
    public bool ShowReproductionCode { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Expected Values Table")]
    [Description("Show expected frequencies alongside observed")]
    public bool ShowExpectedValues { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Row/Column Percentages")]
    [Description("Row%, Column%, Total% in the contingency table")]
    public bool ShowPercentages { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Standardized Residuals")]
    [Description("(Observed - Expected) / vExpected per cell")]
    public bool ShowStdResiduals { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Adjusted Residuals")]
    [Description("Account for row/column margins (more accurate)")]
    public bool ShowAdjResiduals { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Pairwise Chi² (>2×2)")]
    [Description("Which category pairs differ? (Bonferroni corrected)")]
    public bool ShowPairwiseChi { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Min Expected Frequency Warning")]
    [Description("Warning when expected frequency < 5")]
    public bool ShowMinExpectedWarning { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Power Analysis")]
    [Description("Post-hoc power for the Chi² test")]
    public bool PerformPowerAnalysis { get; set; } = true;

    /// <summary>
    /// ExportOptions writes into and returns this object, and ImportOptions replaces it with the
    /// incoming instance. After either call the caller and this parameter hold the same object.
    /// </summary>
    public ContingencyAnalysisOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// Calling the constructor without an argument sets RoundTo to 4.
    /// </summary>
    public ContingencyAnalysisParameter(uint roundTo = 4)
    {
        RoundTo = roundTo;
    }

    /// <summary>
    /// Copies exactly thirteen switches into the stored OutputOptions and returns that same
    /// instance, not a copy. Switches outside this list, such as PerformChiSquared, Alpha,
    /// ShowCramersV or the residual and percentage flags, are not carried across. A new switch has
    /// to be added both here and in ImportOptions to round-trip.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.ShowCohensKappa = ShowCohensKappa;
        OutputOptions.PerformCMH = PerformCMH;
        OutputOptions.PerformStuartMaxwell = PerformStuartMaxwell;
        OutputOptions.PerformCochranQ = PerformCochranQ;
        OutputOptions.PerformCorrespondenceAnalysis = PerformCorrespondenceAnalysis;
        OutputOptions.ShowGoodmanKruskal = ShowGoodmanKruskal;
        OutputOptions.ComputeBootstrapCramersV = ComputeBootstrapCramersV;
        OutputOptions.PerformFreemanHalton = PerformFreemanHalton;
        OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
        OutputOptions.ShowAPAFormat = ShowAPAFormat;
        OutputOptions.ShowMosaicData = ShowMosaicData;
        OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        return OutputOptions;
    }

    public void ImportOptions(IPresentationOptions options)
    {
        // Options of any other type are ignored, leaving OutputOptions and every switch unchanged.
        if (options is not ContingencyAnalysisOutputOptions o) return;
        // The incoming object is stored by reference before its values are read, so later
        // ExportOptions calls write into that same object.
        OutputOptions = o;
        // The same thirteen switches that ExportOptions writes are read back here. All other
        // properties keep their current values.
        ShowCohensKappa = o.ShowCohensKappa;
        PerformCMH = o.PerformCMH;
        PerformStuartMaxwell = o.PerformStuartMaxwell;
        PerformCochranQ = o.PerformCochranQ;
        PerformCorrespondenceAnalysis = o.PerformCorrespondenceAnalysis;
        ShowGoodmanKruskal = o.ShowGoodmanKruskal;
        ComputeBootstrapCramersV = o.ComputeBootstrapCramersV;
        PerformFreemanHalton = o.PerformFreemanHalton;
        ShowAssumptionSummary = o.ShowAssumptionSummary;
        ShowAPAFormat = o.ShowAPAFormat;
        ShowMosaicData = o.ShowMosaicData;
        ShowOmnibusSummary = o.ShowOmnibusSummary;
        ShowReproductionCode = o.ShowReproductionCode;
    }
}
