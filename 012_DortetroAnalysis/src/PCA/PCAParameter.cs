/*
 * Holds the settings for one principal component analysis run and presents them to a property
 * editor. Attributes from System.ComponentModel and DataAnnotations set each property's category,
 * label, help text, visibility and editability. Table, column, data and group fields are hidden
 * from that view and filled from outside the user options. ExportOptions and ImportOptions keep
 * six settings in step with a PCAOutputOptions object, and the constructor takes a
 * PreferencesService to seed the rounding precision.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.PCA;

public class PCAParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Assigned once in the constructor and used there to read the decimal-place preference.
    /// </summary>
    private readonly PreferencesService _preferencesService;

    /// <summary>
    /// Shown in the editor but not editable; the constructor fixes it to PCA.
    /// </summary>
    [ReadOnly(true)]
    public AllAnalysisTypes AnalysisType { get; set; }

    [ReadOnly(true)]
    public string TableName { get; set; }

    /// <summary>
    /// Browsable(false) keeps this out of the editor; it carries the selected columns, not a user
    /// choice.
    /// </summary>
    [Browsable(false)]
    public List<string> ColumnReferences { get; set; }

    public uint RoundTo { get; set; }

    /// <summary>
    /// Marked for the wizard's group slot and hidden from the editor, like VariableNames for the Y
    /// slot.
    /// </summary>
    [WizardSlot(WizardSlot.Group)]
    [Browsable(false)]
    public string GroupColumnName { get; set; }

    [Browsable(false)]
    public double[][] Data { get; set; }

    [Browsable(false)]
    public string[] GroupLabels { get; set; }

    [WizardSlot(WizardSlot.Y)]
    [Browsable(false)]
    public List<string> VariableNames { get; set; } = [];
    /// <summary>
    /// Blank by default, which the description defines as one analysis over all rows. The text is
    /// stored as entered and is not parsed in this class.
    /// </summary>
    [Category("Per-Group Analysis"), Display(Name = "Per group (categorical columns, comma-separated)"),
     Description("Run a full separate PCA for each level of the listed categorical column(s). Multiple columns are crossed — one analysis per level combination. Blank = one analysis over all rows.")]
    public string PerGroupColumns { get; set; } = "";

    [Display(Name = "Standardize (correlation PCA)")]
    public bool Standardize { get; set; } = true;

    /// <summary>
    /// Stored as a plain string with default "Kaiser"; the listed choices appear only in the
    /// description text.
    /// </summary>
    [Category("Extraction"), Display(Name = "Retention Criterion"),
     Description("Kaiser (eigenvalue > 1), Broken-Stick, Parallel Analysis, or manual")]
    public string RetentionCriterion { get; set; } = "Kaiser";

    /// <summary>
    /// Per its label, 0 means all components are kept.
    /// </summary>
    [Display(Name = "Number of Components (0 = all)")]
    public int NComponents { get; set; } = 0;

    [Display(Name = "Rotation")]
    public RotationMethod Rotation { get; set; } = RotationMethod.None;

    [Category("Adequacy"), Display(Name = "KMO / Bartlett"),
     Description("Kaiser-Meyer-Olkin measure + Bartlett's sphericity test")]
    public bool ComputeKMO { get; set; } = true;

    [Category("Adequacy"), Display(Name = "Anti-Image Matrix"),
     Description("Partial correlations + per-variable KMO (MSA)")]
    public bool ShowAntiImage { get; set; } = false;

    [Category("Validation"), Display(Name = "Bootstrap Loading CIs"),
     Description("95% bootstrap confidence intervals for loadings (B=1000)")]
    public bool ComputeBootstrapCIs { get; set; } = false;

    /// <summary>
    /// Its description ties it to ComputeBootstrapCIs, and the default of 1000 matches the B given
    /// there.
    /// </summary>
    [Category("Validation"), Display(Name = "Bootstrap Count"),
     Description("Number of bootstrap resamples (requires Bootstrap Loading CIs)")]
    public int BootstrapCount { get; set; } = 1000;

    [Category("Validation"), Display(Name = "Factor Congruence"),
     Description("Tucker's φ between unrotated and rotated loadings")]
    public bool ComputeCongruence { get; set; } = false;

    [Category("Diagnostics"), Display(Name = "Outlier Detection"),
     Description("Mahalanobis distance in PC score space; flag at χ²(k, 0.975)")]
    public bool DetectOutliers { get; set; } = false;

    [Category("Output"), Display(Name = "Loadings Matrix"),
     Description("Correlation between variables and PCs, sorted by |loading|")]
    public bool ShowLoadingsMatrix { get; set; } = true;

    [Category("Output"), Display(Name = "Communalities"),
     Description("Proportion of variance per variable explained by retained PCs")]
    public bool ShowCommunalities { get; set; } = true;

    [Category("Output"), Display(Name = "Reproduced Correlation"),
     Description("Reproduced vs original correlation matrix (approximation error)")]
    public bool ShowReproducedCorrelation { get; set; } = false;

    [Category("Output"), Display(Name = "Score Plot with Grouping"),
     Description("Biplot colored by group variable with confidence ellipses")]
    public bool ScorePlotGrouping { get; set; } = true;

    [Category("Output"), Display(Name = "Variance Table"),
     Description("Eigenvalue, % Variance, Cumulative % per component")]
    public bool ShowVarianceTable { get; set; } = true;

    [Category("Output"), Display(Name = "Save Scores to Data Table"),
     Description("Save PC scores (+ rotated scores) as new columns")]
    public bool SaveScores { get; set; } = false;

    [Category("Output"), Display(Name = "APA Format"),
     Description("APA-formatted summary of PCA results")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output"), Display(Name = "Diagnostic Plot Data"),
     Description("Export score-plot and contribution data for external plots")]
    public bool ShowDiagnosticPlotData { get; set; } = false;

    [Category("Output"), Display(Name = "Assumption Summary"),
     Description("Traffic-light summary: KMO, Bartlett, N/p ratio, determinant")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output"), Display(Name = "Omnibus Summary"),
     Description("All retention criteria in one table with consensus K")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Output"), Display(Name = "R/Python Code"),
     Description("Generate prcomp()/sklearn PCA reproduction code")]
    public bool ShowReproductionCode { get; set; } = false;

    [Category("Extraction"), Display(Name = "Eigenvalue Threshold"),
     Description("Retain components with eigenvalue above this threshold (default 1.0 = Kaiser)")]
    public double EigenvalueThreshold { get; set; } = 1.0;

    /// <summary>
    /// This is separate from NComponents. Here 0 means the count comes from the retention criterion
    /// rather than keeping all components.
    /// </summary>
    [Category("Extraction"), Display(Name = "Component Count"),
     Description("Fixed number of components to extract (0 = auto via criterion)")]
    public int ComponentCount { get; set; } = 0;

    [Category("Extraction"), Display(Name = "Parallel Analysis"),
     Description("Use Horn's Parallel Analysis for component retention")]
    public bool ParallelAnalysis { get; set; } = false;

    [Category("Extraction"), Display(Name = "Parallel Analysis Simulations"),
     Description("Number of random matrices for Parallel Analysis")]
    public int ParallelAnalysisSimulations { get; set; } = 1000;

    [Category("Output"), Display(Name = "Show Eigenvalues"),
     Description("Report raw eigenvalues")]
    public bool ShowEigenvalues { get; set; } = true;

    [Category("Output"), Display(Name = "Show Percent Variance"),
     Description("Report percent variance explained per component")]
    public bool ShowPercentVariance { get; set; } = true;

    [Category("Output"), Display(Name = "Show Cumulative Variance"),
     Description("Report cumulative percent variance")]
    public bool ShowCumulativeVariance { get; set; } = true;

    [Category("Rotation"), Display(Name = "Rotation Max Iterations"),
     Description("Maximum iterations for rotation convergence")]
    public int RotationMaxIterations { get; set; } = 1000;

    /// <summary>
    /// Per the description, 0 gives quartimin.
    /// </summary>
    [Category("Rotation"), Display(Name = "Rotation Gamma"),
     Description("Gamma parameter for oblimin rotation (0 = quartimin)")]
    public double RotationGamma { get; set; } = 0.0;

    /// <summary>
    /// Starts as a fresh instance, so ExportOptions can write into it before any import has
    /// happened.
    /// </summary>
    public PCAOutputOptions OutputOptions { get; set; } = new PCAOutputOptions();

    /// <summary>
    /// Copies six settings into the current OutputOptions and returns that same object, so later
    /// edits to it reach this parameter's options.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.Standardize = Standardize;
        OutputOptions.ComputeBootstrapCIs = ComputeBootstrapCIs;
        OutputOptions.ComputeCongruence = ComputeCongruence;
        OutputOptions.DetectOutliers = DetectOutliers;
        OutputOptions.ShowDiagnosticPlotData = ShowDiagnosticPlotData;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        return OutputOptions;
    }

    public void ImportOptions(IPresentationOptions options)
    {
        // Options of any other type are ignored, and every setting stays as it was.
        if (options is not PCAOutputOptions pO) return;
        // The passed object replaces OutputOptions, so later exports write into the caller's
        // instance.
        OutputOptions = pO;
        // The same six settings are read back, mirroring ExportOptions in reverse.
        Standardize = pO.Standardize;
        ComputeBootstrapCIs = pO.ComputeBootstrapCIs;
        ComputeCongruence = pO.ComputeCongruence;
        DetectOutliers = pO.DetectOutliers;
        ShowDiagnosticPlotData = pO.ShowDiagnosticPlotData;
        ShowReproductionCode = pO.ShowReproductionCode;
    }

    public PCAParameter(PreferencesService preferencesService)
    {
        _preferencesService = preferencesService;
        AnalysisType = AllAnalysisTypes.PCA;
        // Rounding starts from the user's decimal-place preference, cast to uint to fit RoundTo.
        RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
    }
}
