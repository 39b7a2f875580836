/*
 * Holds every setting and data input for one repeated-measures ANOVA run: option flags with their
 * defaults, the column names and raw arrays assigned through the wizard slots, and a
 * presentation-options object. The constructor fixes the analysis type and takes the rounding
 * precision from the current preferences. ExportOptions copies seven of the analysis flags into
 * OutputOptions and returns it, and ImportOptions adopts an incoming options object and copies
 * those same seven flags back, so both directions stay in step. All properties are plain
 * auto-properties, so assigning them raises no property-change notifications even though the class
 * derives from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.Recoding;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.RepeatedMeasuresAnova;

public class RmAnovaParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Read only in the constructor, to get the decimal-places preference.
    /// </summary>
    private readonly PreferencesService _preferencesService;

    // ═══════════════ 1. System Variables ═══════════════

    [Display(Name = "Alpha")]
    public double Alpha { get; set; } = 0.05;

    /// <summary>
    /// One of the seven flags that ExportOptions and ImportOptions mirror between this object and
    /// OutputOptions.
    /// </summary>
    [Category("Distribution")]
    [Display(Name = "Lognormal (Log10 Transform)")]
    [Description("Log10-transform data before RM-ANOVA. Results reported as geometric mean ratios.")]
    public bool UseLogTransform { get; set; } = false;

    /// <summary>
    /// Has no Category, Display or Description attributes, unlike its neighbours, but is still one
    /// of the mirrored flags.
    /// </summary>
    public bool PerformNormalDistributionTests { get; set; } = true;

    /// <summary>
    /// Stored as a string rather than an enum, so the value must use the exact spelling expected
    /// downstream, for example "Auto".
    /// </summary>
    [Category("Sphericity")]
    [Display(Name = "Sphericity Correction")]
    [Description("None, Greenhouse-Geisser, Huynh-Feldt, Lower-Bound, or Auto (recommends based on ε)")]
    public string SphericityCorrection { get; set; } = "Auto";

    [Category("Post-hoc")]
    [Display(Name = "Pairwise Comparisons")]
    [Description("Bonferroni-corrected paired comparisons between all within-subject levels")]
    public bool PerformPairwiseComparisons { get; set; } = true;

    [Category("Post-hoc")]
    [Display(Name = "Pairwise Correction")]
    [Description("Bonferroni or Tukey correction for pairwise comparisons")]
    public string PairwiseCorrection { get; set; } = "Bonferroni";

    [Category("Post-hoc")]
    [Display(Name = "EMMs (Estimated Marginal Means)")]
    [Description("Compute estimated marginal means per condition")]
    public bool ComputeEMMs { get; set; } = true;

    [Category("Post-hoc")]
    [Display(Name = "Simple Effects")]
    [Description("Within-factor effect per between-group level (if interaction significant)")]
    public bool PerformSimpleEffects { get; set; } = true;

    /// <summary>
    /// Hidden from the property grid and starts as an empty list, so any extra post-hoc keys must
    /// be added in code.
    /// </summary>
    [Browsable(false)]
    public List<PostHocKey> ExtraPostHoc { get; set; } = new();

    [Category("Post-hoc")]
    [Display(Name = "Contrast Coding")]
    [Description("Additional contrasts: None, Helmert, Difference, Simple")]
    public string ContrastCoding { get; set; } = "None";

    [Category("Post-hoc")]
    [Display(Name = "Polynomial Trend Contrasts")]
    [Description("Linear/Quadratic/Cubic trends across within-subject levels")]
    public bool PerformTrendAnalysis { get; set; } = false;

    [Category("Multivariate")]
    [Display(Name = "MANOVA Approach")]
    [Description("Compute Pillai, Wilks, Hotelling, Roy (no sphericity assumption needed)")]
    public bool PerformMANOVA { get; set; } = false;

    [Category("REML")]
    [Display(Name = "Covariance Structure")]
    [Description("Compound Symmetry (default), AR(1), Toeplitz, or Unstructured")]
    public string CovarianceStructure { get; set; } = "Compound Symmetry";

    /// <summary>
    /// Expressed in percent: 95.0 means 95 %, not 0.95. It is kept separately from Alpha, and
    /// nothing here ties the two together.
    /// </summary>
    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95.0;

    [Category("Confidence")]
    [Display(Name = "CI for Effect Size")]
    [Description("Compute 90% CI for η²_p")]
    public bool ComputeEffectSizeCI { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Post-hoc Power")]
    [Description("Compute observed power for each effect")]
    public bool PerformPowerAnalysis { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Show All Effect Sizes")]
    [Description("Show η²_p and η²_G (otherwise only η²_p)")]
    public bool ShowAllEffectSizes { get; set; } = true;

    [Category("Options")]
    [Display(Name = "Bayesian RM-ANOVA (BF₁₀)")]
    [Description("Compute JZS Bayes Factor for each effect")]
    public bool PerformBayesian { get; set; } = false;

    [Category("Options")]
    [Display(Name = "Permutation F-Test")]
    [Description("Distribution-free F-test for within-subject effects")]
    public bool PerformPermutationF { get; set; } = false;

    /// <summary>
    /// Defaults to 10000 and has no range check on the setter.
    /// </summary>
    [Category("Options")]
    [Display(Name = "Permutation Count")]
    [Description("Number of permutations (default 10000)")]
    public int PermutationN { get; set; } = 10000;

    [Category("Advanced")]
    [Display(Name = "Intraclass Correlation (ICC)")]
    [Description("Compute ICC for reliability of repeated measurements")]
    public bool ComputeICC { get; set; } = false;

    /// <summary>
    /// Defaults to an empty string.
    /// </summary>
    [Category("Design")]
    [Display(Name = "Additional Within-Factor")]
    [Description("Name of a second within-subject factor for 2-way within-subjects design (experimental)")]
    public string SecondWithinFactorName { get; set; } = "";

    [Category("Post-hoc")]
    [Display(Name = "Durbin-Conover Post-Hoc")]
    [Description("Post-hoc pairwise comparisons after Friedman test (more powerful than Nemenyi)")]
    public bool PerformDurbinConover { get; set; } = false;

    [Category("Bayesian")]
    [Display(Name = "Bayesian Pairwise Comparisons")]
    [Description("Compute Bayes Factor for each pairwise condition comparison")]
    public bool PerformBayesianPostHoc { get; set; } = false;

    [Category("ANCOVA")]
    [Display(Name = "Include Covariates")]
    [Description("Adjust for numeric covariates (RM-ANCOVA)")]
    public bool IncludeCovariates { get; set; } = false;

    /// <summary>
    /// Hidden from the grid and initialised empty, so the list is never null unless a caller
    /// assigns null.
    /// </summary>
    [Browsable(false)]
    public List<string> CovariateColumnNames { get; set; } = new();
    /// <summary>
    /// The fully qualified List here is the same generic List type used by the other collections.
    /// </summary>
    [Browsable(false)]
    public System.Collections.Generic.List<double[]> CovariateData { get; set; } = new();

    [Category("Visualization")]
    [Display(Name = "Show QQ-Plot")]
    [Description("Add Q-Q plot as child element")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Show Box-Cox Plot")]
    [Description("Add Box-Cox transformation plot as child element")]
    public bool ShowBoxCoxPlot { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Show Interaction Plot")]
    [Description("Interaction plot for mixed designs (between × within)")]
    public bool ShowInteractionPlot { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Show Spaghetti Plot")]
    [Description("Individual trajectories with mean ± CI band")]
    public bool ShowSpaghettiPlot { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Show Residual Plots")]
    [Description("Residuals vs Fitted and Normal Q-Q of residuals")]
    public bool ShowResidualPlots { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Show Box Plot by Condition")]
    [Description("Box plots per measurement time/condition")]
    public bool ShowBoxPlotByCondition { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Show Raincloud Plot")]
    [Description("Raincloud (violin + jitter + box) per condition")]
    public bool ShowRaincloudPlot { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Descriptive Statistics")]
    [Description("Cell means table with N, Mean, SD per condition")]
    public bool ShowDescriptives { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("Generate APA-formatted results with GG-corrected df")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Variance Tests")]
    [Description("Perform Levene/Bartlett variance homogeneity tests")]
    public bool PerformVarianceTests { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("Traffic-light summary of all assumption checks")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "R/Python Code")]
    [Description("Generate R and Python code to reproduce the analysis")]
    public bool ShowReproductionCode { get; set; } = false;

    /// <summary>
    /// ExportOptions returns this same instance rather than a copy, and ImportOptions replaces it,
    /// so whoever holds the reference shares its state with this parameter.
    /// </summary>
    public RepeatedMeasuresAnovaOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// The preference is read once, so a later change to the decimal-places setting does not reach
    /// an existing instance.
    /// </summary>
    public RmAnovaParameter(PreferencesService preferencesService)
    {
        _preferencesService = preferencesService;
        AnalysisType = AllAnalysisTypes.RepeatedMeasuresAnova;
        // DecimalPlaces is cast to uint, so RoundTo holds whatever integer the preference
        // supplies.
        RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
    }

    /// <summary>
    /// Only the seven analysis flags are pushed. Visualization and output flags such as ShowQQPlot
    /// or ShowDescriptives are not copied, so OutputOptions keeps its own values for those.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        // Writing the flags before returning means the caller always sees the current flag values,
        // even if OutputOptions was edited since the last export.
        OutputOptions.UseLogTransform = UseLogTransform;
        OutputOptions.PerformNormalDistributionTests = PerformNormalDistributionTests;
        OutputOptions.PerformVarianceTests = PerformVarianceTests;
        OutputOptions.PerformPowerAnalysis = PerformPowerAnalysis;
        OutputOptions.PerformBayesian = PerformBayesian;
        OutputOptions.PerformPermutationF = PerformPermutationF;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        return OutputOptions;
    }
    /// <summary>
    /// Mirrors ExportOptions in reverse, touching exactly the same seven flags.
    /// </summary>
    public void ImportOptions(IPresentationOptions options)
    {
        // Any other options type is ignored without error, which leaves both OutputOptions and
        // every flag unchanged.
        if (options is not RepeatedMeasuresAnovaOutputOptions rma) return;
        // The incoming object itself is stored, not copied, so later edits made through the
        // caller's reference also show up here.
        OutputOptions = rma;
        // Sync live analysis flags FROM OutputOptions
        UseLogTransform = rma.UseLogTransform;
        PerformNormalDistributionTests = rma.PerformNormalDistributionTests;
        PerformVarianceTests = rma.PerformVarianceTests;
        PerformPowerAnalysis = rma.PerformPowerAnalysis;
        PerformBayesian = rma.PerformBayesian;
        PerformPermutationF = rma.PerformPermutationF;
        ShowReproductionCode = rma.ShowReproductionCode;
    }

    // ═══════════════ 2. Data Assignment ═══════════════

    [ReadOnly(true)]
    [Display(Name = "Dependent Variable")]
    [WizardSlot(WizardSlot.Y, 0)]
    public string NumericColumnName { get; set; }
    /// <summary>
    /// Hidden from the grid and holds the raw values of the dependent variable. It has no
    /// initializer, so it stays null until assigned.
    /// </summary>
    [Browsable(false)]
    public double[] NumericVector { get; set; }

    [ReadOnly(true)]
    [Display(Name = "Within-Subject Factor")]
    [WizardSlot(WizardSlot.X, 0, Order = 0)]
    public string WithinFactorName { get; set; }
    /// <summary>
    /// Hidden from the grid, like the other data arrays. It is left null until the within-subject
    /// factor column is assigned.
    /// </summary>
    [Browsable(false)]
    public string[] WithinFactorData { get; set; }

    /// <summary>
    /// Hidden from the grid and null unless set. It holds the within-subject level names as a
    /// read-only list.
    /// </summary>
    [Browsable(false)]
    public IReadOnlyList<string> WithinLevelOrder { get; set; }
    /// <summary>
    /// Hidden from the grid and null unless set. It holds the between-subject level names as a
    /// read-only list.
    /// </summary>
    [Browsable(false)]
    public IReadOnlyList<string> BetweenLevelOrder { get; set; }

    /// <summary>
    /// Hidden from the grid and null unless a recoding is assigned.
    /// </summary>
    [Browsable(false)]
    public CategoryRecoding CategoryRecoding { get; set; }

    [ReadOnly(true)]
    [Display(Name = "Between-Subject Factor")]
    [WizardSlot(WizardSlot.X, 0, Order = 1)]
    public string BetweenFactorName { get; set; }
    /// <summary>
    /// Stays null when no between-subject factor column is assigned.
    /// </summary>
    [Browsable(false)]
    public string[] BetweenFactorData { get; set; }

    [ReadOnly(true)]
    [Display(Name = "Subject")]
    [WizardSlot(WizardSlot.Subject, 0)]
    public string SubjectColumnName { get; set; }
    /// <summary>
    /// Hidden from the grid and null until the subject column is assigned.
    /// </summary>
    [Browsable(false)]
    public string[] SubjectData { get; set; }

    /// <summary>
    /// Uses the follow-up test enum from the one-way ANOVA namespace. It has no initializer, so it
    /// starts at that enum's default value.
    /// </summary>
    [Display(Name = "Follow Up Test")]
    public OneWayAnova.FollowUpTestTypes PerformFollowUpTest { get; set; }

    /// <summary>
    /// The ReadOnly attribute only affects property-grid editing, since the setter stays public.
    /// The constructor sets this value to RepeatedMeasuresAnova.
    /// </summary>
    [ReadOnly(true)]
    public AllAnalysisTypes AnalysisType { get; set; }
    [ReadOnly(true)]
    public string TableName { get; set; }
    /// <summary>
    /// Hidden from the grid and null unless assigned, unlike the covariate lists, which start
    /// empty.
    /// </summary>
    [Browsable(false)]
    public List<string> ColumnReferences { get; set; }
    /// <summary>
    /// Initialised from the decimal-places preference in the constructor, and the setter stays
    /// public for later overrides.
    /// </summary>
    public uint RoundTo { get; set; }
}
