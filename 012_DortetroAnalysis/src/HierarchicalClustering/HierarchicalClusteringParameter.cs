/*
 * Holds the settings for one hierarchical clustering run: data references, algorithm choices,
 * dendrogram display, validation, diagnostics and output switches, and the raw feature lists. The
 * System.ComponentModel and DataAnnotations attributes give properties a display name, description
 * and category, or hide them or mark them read-only for a property editor, while WizardSlot tags
 * the properties a wizard fills. The constructor fixes the analysis type and takes rounding from
 * preferences. ExportOptions and ImportOptions keep sixteen of the flags in step with a
 * HierarchicalClusteringOutputOptions object, which moves in and out through
 * IPresentationOptionsSource.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.GraphicPlots.DendrogramPlot;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.HierarchicalClustering;

public partial class HierarchicalClusteringParameter
    : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Kept from construction; the constructor reads its current DecimalPlaces to seed RoundTo.
    /// </summary>
    private readonly PreferencesService _preferencesService;

    // ── IAnalysisParameter infrastructure ──

    [ReadOnly(true)]
    public AllAnalysisTypes AnalysisType { get; set; }

    /// <summary>
    /// Starts as null despite the non-nullable type; the null-forgiving initializer only silences
    /// the compiler, so it must be assigned before any code reads it.
    /// </summary>
    [ReadOnly(true)]
    public string TableName { get; set; } = null!;

    /// <summary>
    /// Same null-until-assigned rule as TableName, and hidden from the property editor, so it is
    /// set by code rather than by the user.
    /// </summary>
    [Browsable(false)]
    public List<string> ColumnReferences { get; set; } = null!;

    /// <summary>
    /// Seeded from the preference's decimal places at construction; a later assignment replaces
    /// that value.
    /// </summary>
    public uint RoundTo { get; set; }

    // ── Core algorithm parameters ──

    [Display(Name = "Number of Clusters")]
    [Description("Cut the dendrogram to produce this many clusters. 0 = no cut.")]
    public int NumberOfClusters { get; set; } = 3;

    /// <summary>
    /// One of the sixteen flags that ExportOptions copies into OutputOptions and ImportOptions
    /// copies back.
    /// </summary>
    [Display(Name = "Standardize")]
    [Description("Standardize features to zero mean and unit variance before clustering.")]
    public bool Standardize { get; set; } = true;

    /// <summary>
    /// Has no initializer, so it starts as the enum's zero value, whichever member that is.
    /// </summary>
    [Display(Name = "Linkage Method")]
    [Description("Cluster linkage criterion.")]
    public LinkageMethod LinkageMethod { get; set; }

    /// <summary>
    /// Likewise starts as the zero value of DistanceMetric.
    /// </summary>
    [Display(Name = "Distance Metric")]
    [Description("Distance measure between observations.")]
    public DistanceMetric DistanceMetric { get; set; }

    /// <summary>
    /// Null by default and hidden from the editor; it stays null unless code sets it.
    /// </summary>
    [Browsable(false)]
    public double? CutDistance { get; set; } = null;

    // ── Group coloring ──

    [Category("Dendrogram")]
    [Display(Name = "Color by Column")]
    [Description("Categorical column to color leaves by (empty = no coloring)")]
    [WizardSlot(WizardSlot.Group)]
    public string ColorByColumn { get; set; } = "";

    /// <summary>
    /// Kept as raw text, and these accessors do no splitting or checking of the listed names; the
    /// empty default is what the description calls blank.
    /// </summary>
    [Category("Per-Group Analysis")]
    [Display(Name = "Per group (categorical columns, comma-separated)")]
    [Description("Run a full separate clustering for each level of the listed categorical column(s). Multiple columns are crossed — one analysis per level combination. Blank = one analysis over all rows.")]
    public string PerGroupColumns { get; set; } = "";

    /// <summary>
    /// Not in the mirrored set, so ImportOptions leaves it as it is.
    /// </summary>
    [Category("Dendrogram")]
    [Display(Name = "Horizontal Orientation")]
    [Description("Draw dendrogram horizontally (leaves on the left)")]
    public bool Horizontal { get; set; } = false;

    /// <summary>
    /// Also outside the mirrored set, and no lower bound is enforced here, so a negative value is
    /// stored as given.
    /// </summary>
    [Category("Dendrogram")]
    [Display(Name = "Truncate at N")]
    [Description("Truncate dendrogram when > N leaves (0 = no truncation)")]
    public int TruncateAt { get; set; } = 0;

    // ── Validation indices ──

    [Category("Validation")]
    [Display(Name = "Cophenetic Correlation")]
    [Description("Correlation between original distances and dendrogram distances")]
    public bool ComputeCopheneticCorrelation { get; set; } = true;

    /// <summary>
    /// Unlike the inconsistency, gap and stability switches below, this flag is not mirrored into
    /// OutputOptions, so ImportOptions does not restore it.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Silhouette Score")]
    [Description("Silhouette score at the selected cut")]
    public bool ComputeSilhouette { get; set; } = true;

    /// <summary>
    /// Also outside the mirrored set, as are the merge elbow and validation index switches that
    /// follow.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Agglomerative Coefficient")]
    [Description("AGNES coefficient (0-1, higher = stronger cluster structure)")]
    public bool ComputeAgglomerativeCoefficient { get; set; } = true;

    [Category("Validation")]
    [Display(Name = "Merge Elbow Plot")]
    [Description("Merge distances vs number of clusters")]
    public bool ShowMergeElbow { get; set; } = true;

    [Category("Validation")]
    [Display(Name = "Validation Indices")]
    [Description("Calinski-Harabasz, Davies-Bouldin, Dunn Index")]
    public bool ShowValidationIndices { get; set; } = true;

    /// <summary>
    /// Mirrored: ExportOptions writes it to OutputOptions and ImportOptions reads it back.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Gap Statistic")]
    [Description("Gap statistic for optimal K determination")]
    public bool ComputeGapStatistic { get; set; } = true;

    /// <summary>
    /// Upper end of the k range for silhouette and gap; no range check happens here, so any int,
    /// including values below 2, is accepted.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Max K to Test")]
    [Description("Maximum k for Silhouette/Gap (default 10)")]
    public int MaxKToTest { get; set; } = 10;

    /// <summary>
    /// Mirrored through OutputOptions like ComputeGapStatistic.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Inconsistency Coefficients")]
    [Description("Inconsistency statistic per merge step for cut-point identification")]
    public bool ComputeInconsistency { get; set; } = true;

    /// <summary>
    /// Off by default; mirrored like the two validation switches above.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Bootstrap Stability")]
    [Description("Assess cluster stability via bootstrap resampling (Jaccard index)")]
    public bool ComputeStability { get; set; } = false;

    // ── Validation ──

    [Category("Validation")]
    [Display(Name = "Ground Truth Column")]
    [Description("Optional categorical column with true class labels — when set, a Hungarian-permuted confusion matrix and ARI/NMI/Purity/Accuracy are appended to the output.")]
    public string GroundTruthColumn { get; set; } = "";

    // ── Comparison ──

    [Category("Comparison")]
    [Display(Name = "Compare All Linkage Methods")]
    [Description("Run all linkage methods and compare cophenetic correlations")]
    public bool CompareLinkageMethods { get; set; } = true;

    /// <summary>
    /// Set explicitly to Complete, whereas LinkageMethod above takes the enum's zero value.
    /// </summary>
    [Category("Comparison")]
    [Display(Name = "Tanglegram Method 2")]
    [Description("Second linkage method for tanglegram comparison")]
    public LinkageMethod TanglegramMethod2 { get; set; } = LinkageMethod.Complete;

    /// <summary>
    /// Not mirrored, so a saved presentation does not restore whether the tanglegram is shown.
    /// </summary>
    [Category("Comparison")]
    [Display(Name = "Tanglegram")]
    [Description("Compare two linkage methods side-by-side")]
    public bool ShowTanglegram { get; set; } = false;

    // ── Diagnostics ──

    [Category("Diagnostics")]
    [Display(Name = "Outlier Detection")]
    [Description("Flag observations far from cluster centroids")]
    public bool DetectOutliers { get; set; } = true;

    /// <summary>
    /// A multiplier in standard deviations; 2.0 by default, with no range check here, and not part
    /// of the mirrored set.
    /// </summary>
    [Category("Diagnostics")]
    [Display(Name = "Outlier Threshold (σ)")]
    [Description("Standard deviations from centroid to flag as outlier")]
    public double OutlierThreshold { get; set; } = 2.0;

    /// <summary>
    /// Mirrored through OutputOptions.
    /// </summary>
    [Category("Diagnostics")]
    [Display(Name = "Feature Importance")]
    [Description("Permutation-based feature importance (decrease in BSS/TSS)")]
    public bool ComputeFeatureImportance { get; set; } = true;

    /// <summary>
    /// Mirrored through OutputOptions as well, unlike DetectOutliers above.
    /// </summary>
    [Category("Diagnostics")]
    [Display(Name = "Mahalanobis Distance")]
    [Description("Use Mahalanobis distance for outlier detection")]
    public bool UseMahalanobis { get; set; } = false;

    // ── Output ──

    [Category("Output")]
    [Display(Name = "Cluster Profiles")]
    [Description("Mean, SD, N per cluster and variable at the selected cut")]
    public bool ShowClusterProfiles { get; set; } = true;

    /// <summary>
    /// Mirrored, whereas ShowClusterProfiles above is not.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Extended Profiles")]
    [Description("Median, IQR, Skewness, Cohen's d per cluster and variable")]
    public bool ShowExtendedProfiles { get; set; } = true;

    /// <summary>
    /// Not mirrored; neither is the discriminant ranking switch below.
    /// </summary>
    [Category("Output")]
    [Display(Name = "ANOVA per Variable")]
    [Description("F-test per variable to identify discriminating features")]
    public bool ShowANOVAPerVariable { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Discriminant Ranking")]
    [Description("Rank variables by F-statistic (best separating first)")]
    public bool ShowDiscriminantRanking { get; set; } = true;

    /// <summary>
    /// Off by default and mirrored, as are the two plot-data switches that follow.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Within-Cluster Correlations")]
    [Description("Correlation matrices per cluster")]
    public bool ShowWithinClusterCorrelations { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Silhouette Plot Data")]
    [Description("Sorted silhouette values for plot export")]
    public bool ShowSilhouettePlotData { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Diagnostic Plot Data")]
    [Description("Export distance vs. silhouette data for diagnostic plots")]
    public bool ShowDiagnosticPlotData { get; set; } = false;

    /// <summary>
    /// Not mirrored, and neither is the heatmap switch below; the remaining output flags from the
    /// separation matrix on are all mirrored.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Save Cluster Assignment")]
    [Description("Save cluster labels as new column in data table")]
    public bool SaveClusterAssignment { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Heatmap + Dendrogram")]
    [Description("Combined heatmap with dendrogram sidebar")]
    public bool ShowHeatmapDendrogram { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Cluster Separation Matrix")]
    [Description("Pairwise centroid distances between clusters")]
    public bool ShowSeparationMatrix { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("APA-formatted summary of clustering results")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light summary: sample size, cophenetic, cluster balance")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("All validation indices in one table")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "R/Python Code")]
    [Description("Generate hclust()/scipy reproduction code")]
    public bool ShowReproductionCode { get; set; } = false;

    // ── Infrastructure ──

    [Browsable(false)]
    public List<List<double>> FeatureColumns { get; set; } = new();
    /// <summary>
    /// Tagged as the wizard's Y slot at position 0; like FeatureColumns, it starts as an empty
    /// list, not null.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(WizardSlot.Y, order: 0)]
    public List<string> ColumnNames { get; set; } = new();
    /// <summary>
    /// Unlike the two lists above, this one is null until labels are supplied.
    /// </summary>
    [Browsable(false)]
    public List<string>? GroundTruthValues { get; set; } = null;

    // ── Presentation export/import ──

    public HierarchicalClusteringOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// A null service would throw when the constructor reads its Current settings.
    /// </summary>
    public HierarchicalClusteringParameter(PreferencesService preferencesService)
    {
        _preferencesService = preferencesService;
        // The public setter still allows this to be overwritten after construction.
        AnalysisType = AllAnalysisTypes.HierarchicalClustering;
        // Read once here, so a later change to the preferences does not update RoundTo.
        RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
    }

    /// <summary>
    /// Returns the live OutputOptions instance, with the mirrored properties copied back into it.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        // Overwrites OutputOptions with the current property values so the returned object carries
        // the latest edits; toggles not listed here, such as ComputeSilhouette or ShowTanglegram,
        // are not written into it.
        OutputOptions.Standardize = Standardize;
        OutputOptions.ComputeInconsistency = ComputeInconsistency;
        OutputOptions.ComputeGapStatistic = ComputeGapStatistic;
        OutputOptions.ShowSeparationMatrix = ShowSeparationMatrix;
        OutputOptions.UseMahalanobis = UseMahalanobis;
        OutputOptions.ComputeFeatureImportance = ComputeFeatureImportance;
        OutputOptions.ShowWithinClusterCorrelations = ShowWithinClusterCorrelations;
        OutputOptions.ShowExtendedProfiles = ShowExtendedProfiles;
        OutputOptions.ComputeStability = ComputeStability;
        OutputOptions.ShowSilhouettePlotData = ShowSilhouettePlotData;
        OutputOptions.ShowDiagnosticPlotData = ShowDiagnosticPlotData;
        OutputOptions.CompareLinkageMethods = CompareLinkageMethods;
        OutputOptions.ShowAPAFormat = ShowAPAFormat;
        OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
        OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        // Returns the same instance held in OutputOptions, so changes the caller makes to it show
        // up here too, until the next ExportOptions overwrites the mirrored flags.
        return OutputOptions;
    }

    public void ImportOptions(IPresentationOptions options)
    {
        // Any other options type is ignored, and both OutputOptions and the properties stay
        // unchanged.
        if (options is not HierarchicalClusteringOutputOptions cluster) return;
        // Keeps the passed object itself, not a copy. The mirroring below matters because
        // ExportOptions copies properties into OutputOptions; without it, the next export would
        // overwrite the imported flags with the old property values.
        OutputOptions = cluster;

        // Mirror onto bound fields so the UI reflects saved values.
        Standardize = cluster.Standardize;
        ComputeInconsistency = cluster.ComputeInconsistency;
        ComputeGapStatistic = cluster.ComputeGapStatistic;
        ShowSeparationMatrix = cluster.ShowSeparationMatrix;
        UseMahalanobis = cluster.UseMahalanobis;
        ComputeFeatureImportance = cluster.ComputeFeatureImportance;
        ShowWithinClusterCorrelations = cluster.ShowWithinClusterCorrelations;
        ShowExtendedProfiles = cluster.ShowExtendedProfiles;
        ComputeStability = cluster.ComputeStability;
        ShowSilhouettePlotData = cluster.ShowSilhouettePlotData;
        ShowDiagnosticPlotData = cluster.ShowDiagnosticPlotData;
        CompareLinkageMethods = cluster.CompareLinkageMethods;
        ShowAPAFormat = cluster.ShowAPAFormat;
        ShowAssumptionSummary = cluster.ShowAssumptionSummary;
        ShowOmnibusSummary = cluster.ShowOmnibusSummary;
        ShowReproductionCode = cluster.ShowReproductionCode;
    }
}
