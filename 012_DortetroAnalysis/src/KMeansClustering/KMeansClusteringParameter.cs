/*
 * Holds every setting for one K-Means clustering run and carries the toggles that affect output
 * rendering to a separate options object. The class is partial and derives from ObservableObject,
 * so the CommunityToolkit source generator turns the private _k field into a public K property
 * that raises change notifications. The other settings are plain auto-properties without
 * notification. The component-model attributes (ReadOnly, Browsable, Category, Display,
 * Description) group and label the properties for editors that read them, and Browsable(false)
 * hides the computed and wiring properties. ExportOptions and ImportOptions copy the same fifteen
 * values, in opposite directions, between this parameter and OutputOptions.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Output.Options;
using Dortetro.Analysis.Wizard;

namespace Dortetro.Analysis.KMeansClustering
{
    public partial class KMeansClusteringParameter : ObservableObject, Dortetro.Main.Interfaces.IAnalysisParameter, Dortetro.Output.Options.IPresentationOptionsSource
    {
        /// <summary>
        /// Null-forgiving default: the property is null until a caller assigns it, despite its
        /// non-nullable type, so it must be set before it is read.
        /// </summary>
        [ReadOnly(true)]
        public string TableName { get; set; } = default!;

        /// <summary>
        /// Initialised to KMeansClustering and marked read-only for editors, though the public
        /// setter can still change it in code.
        /// </summary>
        [ReadOnly(true)]
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.KMeansClustering;

        /// <summary>
        /// Also starts as null through the null-forgiving default, so it needs assigning before
        /// use.
        /// </summary>
        [Browsable(false)]
        public List<string> ColumnReferences { get; set; } = default!;

        /// <summary>
        /// Set only through the constructor argument, which defaults to 4, or later through the
        /// public setter.
        /// </summary>
        public uint RoundTo { get; set; }

        public KMeansClusteringParameter(uint roundTo = 4)
        {
            RoundTo = roundTo;
        }

        // --- Existing parameters ---

        [ObservableProperty]
        [property: Display(Name = "Number of Clusters (K)")]
        [property: Description("The number of clusters to form.")]
        private int _k = 3;

        /// <summary>
        /// This and the following settings are plain auto-properties, so changing them raises no
        /// notification, unlike K.
        /// </summary>
        [Display(Name = "Max Iterations")]
        [Description("Maximum number of Lloyd's iterations.")]
        public int MaxIterations { get; set; } = 100;

        [Display(Name = "Random Seed")]
        [Description("Seed for reproducible K-Means++ initialization.")]
        public int Seed { get; set; } = 42;

        /// <summary>
        /// Each restart is meant to use a different seed. The description says the run with the
        /// lowest SSE is kept.
        /// </summary>
        [Display(Name = "Number of Restarts")]
        [Description("Run K-Means this many times with different seeds and keep the best result (lowest SSE).")]
        public int NRestarts { get; set; } = 10;

        [Display(Name = "Standardize")]
        [Description("Standardize features to zero mean and unit variance before clustering.")]
        public bool Standardize { get; set; } = true;

        /// <summary>
        /// An empty string is the default and, per its description, means one analysis over all
        /// rows. Values are comma-separated column names held as raw text, not parsed here.
        /// </summary>
        [Category("Per-Group Analysis")]
        [Display(Name = "Per group (categorical columns, comma-separated)")]
        [Description("Run a full separate K-Means for each level of the listed categorical column(s). Multiple columns are crossed — one analysis per level combination. Blank = one analysis over all rows.")]
        public string PerGroupColumns { get; set; } = "";

        // --- Validation ---

        [Category("Validation")]
        [Display(Name = "Elbow Plot (WSS)")]
        [Description("Compute WSS for k=2..maxK to find optimal number of clusters")]
        public bool ComputeElbow { get; set; } = true;

        [Category("Validation")]
        [Display(Name = "Silhouette Analysis")]
        [Description("Compute silhouette scores per observation and per k")]
        public bool ComputeSilhouette { get; set; } = true;

        [Category("Validation")]
        [Display(Name = "Gap Statistic")]
        [Description("Compare WSS against random reference distribution")]
        public bool ComputeGapStatistic { get; set; } = true;

        /// <summary>
        /// Upper bound of the k range shared by the Elbow, Silhouette and Gap settings above.
        /// </summary>
        [Category("Validation")]
        [Display(Name = "Max K to Test")]
        [Description("Maximum k for Elbow/Silhouette/Gap (default 10)")]
        public int MaxKToTest { get; set; } = 10;

        /// <summary>
        /// Hidden from editors and null by default, so consumers must allow for no ground-truth
        /// values being supplied.
        /// </summary>
        [Browsable(false)]
        public List<string>? GroundTruthValues { get; set; } = null;

        [Category("Diagnostics")]
        [Display(Name = "Outlier Detection")]
        [Description("Mark observations with distance > threshold from centroid")]
        public bool DetectOutliers { get; set; } = true;

        /// <summary>
        /// Measured in standard deviations. With the default 2.0, an observation more than two SDs
        /// from its centroid is the outlier case the description names.
        /// </summary>
        [Category("Diagnostics")]
        [Display(Name = "Outlier Threshold (σ)")]
        [Description("Standard deviations from centroid to flag as outlier")]
        public double OutlierThreshold { get; set; } = 2.0;

        [Category("Diagnostics")]
        [Display(Name = "Feature Importance")]
        [Description("Permutation-based feature importance (decrease in BSS/TSS)")]
        public bool ComputeFeatureImportance { get; set; } = true;

        // --- Output Enhancements ---

        [Category("Output")]
        [Display(Name = "Cluster Profiles")]
        [Description("Mean, SD, N per cluster and variable")]
        public bool ShowClusterProfiles { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Extended Profiles")]
        [Description("Median, IQR, Skewness, Cohen's d per cluster and variable")]
        public bool ShowExtendedProfiles { get; set; } = true;

        [Category("Output")]
        [Display(Name = "ANOVA per Variable")]
        [Description("F-test per variable to identify discriminating features")]
        public bool ShowANOVAPerVariable { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Save Cluster Assignment")]
        [Description("Save cluster labels as new column in data table")]
        public bool SaveClusterAssignment { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Validation Indices")]
        [Description("Calinski-Harabasz, Davies-Bouldin, Dunn Index")]
        public bool ShowValidationIndices { get; set; } = true;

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
        [Description("Traffic-light summary: sample size, multicollinearity, cluster balance")]
        public bool ShowAssumptionSummary { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Omnibus Summary")]
        [Description("All validation indices and diagnostics in one table")]
        public bool ShowOmnibusSummary { get; set; } = true;

        // --- Algorithm Improvements ---

        [Category("Algorithm")]
        [Display(Name = "Initialization Method")]
        [Description("K-Means++ (default), Random, or Forgy")]
        public string InitializationMethod { get; set; } = "KMeansPP";

        /// <summary>
        /// Stored as free text like InitializationMethod, so any value is accepted here. The
        /// description lists Euclidean, Manhattan and Cosine.
        /// </summary>
        [Category("Algorithm")]
        [Display(Name = "Distance Metric")]
        [Description("Euclidean (default), Manhattan, Cosine")]
        public string DistanceMetric { get; set; } = "Euclidean";

        // --- Computed data ---

        [Browsable(false)]
        public List<List<double>> FeatureColumns { get; set; } = [];

        /// <summary>
        /// Hidden in editors but tagged as wizard slot Y at index 0, so the wizard can place the
        /// selected feature columns here.
        /// </summary>
        [Browsable(false)]
        [WizardSlot(WizardSlot.Y, 0)]
        public List<string> ColumnNames { get; set; } = [];

        /// <summary>
        /// Wizard slot Group at index 0. Empty by default.
        /// </summary>
        [Browsable(false)]
        [WizardSlot(WizardSlot.Group, 0)]
        public string GroupColumnName { get; set; } = "";

        /// <summary>
        /// An empty string is the default.
        /// </summary>
        [Category("Validation")]
        [Display(Name = "Ground Truth Column")]
        [Description("Optional categorical column with true class labels — when set, a Hungarian-permuted confusion matrix and ARI/NMI/Purity/Accuracy are appended to the output.")]
        public string GroundTruthColumn { get; set; } = "";

        [Category("Validation")]
        [Display(Name = "Bootstrap Stability")]
        [Description("Assess cluster stability via bootstrap resampling (Jaccard index)")]
        public bool ComputeStability { get; set; } = false;

        [Category("Diagnostics")]
        [Display(Name = "Mahalanobis Distance")]
        [Description("Use Mahalanobis distance for outlier detection and per-observation distance")]
        public bool UseMahalanobis { get; set; } = false;

        [Category("Diagnostics")]
        [Display(Name = "Convergence Diagnostics")]
        [Description("Track WSS and assignment changes per iteration")]
        public bool ShowConvergenceDiagnostics { get; set; } = false;

        [Category("Output")]
        [Display(Name = "K-Medoids (PAM)")]
        [Description("Run PAM algorithm and compare with K-Means")]
        public bool RunKMedoids { get; set; } = false;

        [Category("Output")]
        [Display(Name = "Within-Cluster Correlations")]
        [Description("Correlation matrices per cluster")]
        public bool ShowWithinClusterCorrelations { get; set; } = false;

        [Category("Output")]
        [Display(Name = "Silhouette Plot Data")]
        [Description("Sorted silhouette values for silhouette plot export")]
        public bool ShowSilhouettePlotData { get; set; } = false;

        [Category("Output")]
        [Display(Name = "Diagnostic Plot Data")]
        [Description("Export distance vs. silhouette data for diagnostic plots")]
        public bool ShowDiagnosticPlotData { get; set; } = false;

        [Category("Output")]
        [Display(Name = "R/Python Code")]
        [Description("Generate kmeans()/sklearn reproduction code")]
        public bool ShowReproductionCode { get; set; } = false;

        // --- Output Options ---

        /// <summary>
        /// Dedicated output options for the K-Means clustering output.
        /// </summary>
        public KMeansClusteringOutputOptions OutputOptions { get; set; } = new();

        /// <summary>
        /// Writes the fifteen output-related toggles into OutputOptions and returns that same
        /// object, not a copy. Settings such as ComputeElbow, DetectOutliers or MaxKToTest are not
        /// transferred.
        /// </summary>
        public IPresentationOptions ExportOptions()
        {
            // Standardize goes across too, so the output side knows whether features were
            // standardised.
            OutputOptions.Standardize = Standardize;
            OutputOptions.ShowConvergenceDiagnostics = ShowConvergenceDiagnostics;
            OutputOptions.ComputeStability = ComputeStability;
            OutputOptions.ShowSeparationMatrix = ShowSeparationMatrix;
            OutputOptions.ComputeFeatureImportance = ComputeFeatureImportance;
            OutputOptions.UseMahalanobis = UseMahalanobis;
            OutputOptions.ShowWithinClusterCorrelations = ShowWithinClusterCorrelations;
            OutputOptions.ShowSilhouettePlotData = ShowSilhouettePlotData;
            OutputOptions.ShowExtendedProfiles = ShowExtendedProfiles;
            OutputOptions.RunKMedoids = RunKMedoids;
            OutputOptions.ShowDiagnosticPlotData = ShowDiagnosticPlotData;
            OutputOptions.ShowAPAFormat = ShowAPAFormat;
            OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
            OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
            OutputOptions.ShowReproductionCode = ShowReproductionCode;
            // The returned object is the live OutputOptions instance, so later edits made through
            // either reference are seen by both.
            return OutputOptions;
        }

        /// <summary>
        /// Reverse of ExportOptions: accepts the options object and pulls the same fifteen values
        /// back into this parameter.
        /// </summary>
        public void ImportOptions(IPresentationOptions options)
        {
            // Any other IPresentationOptions type is ignored silently and leaves every property
            // unchanged.
            if (options is not KMeansClusteringOutputOptions kmo) return;

            // Adopts the caller's instance by reference. A later ExportOptions call therefore
            // overwrites that same object with this parameter's values.
            OutputOptions = kmo;
            Standardize = kmo.Standardize;

            // Propagate analysis checkbox toggles back so GUI↔wizard↔script round
            // trip across all dialogs/scheduler paths.
            ShowConvergenceDiagnostics = kmo.ShowConvergenceDiagnostics;
            ComputeStability = kmo.ComputeStability;
            ShowSeparationMatrix = kmo.ShowSeparationMatrix;
            ComputeFeatureImportance = kmo.ComputeFeatureImportance;
            UseMahalanobis = kmo.UseMahalanobis;
            ShowWithinClusterCorrelations = kmo.ShowWithinClusterCorrelations;
            ShowSilhouettePlotData = kmo.ShowSilhouettePlotData;
            ShowExtendedProfiles = kmo.ShowExtendedProfiles;
            RunKMedoids = kmo.RunKMedoids;
            ShowDiagnosticPlotData = kmo.ShowDiagnosticPlotData;
            ShowAPAFormat = kmo.ShowAPAFormat;
            ShowAssumptionSummary = kmo.ShowAssumptionSummary;
            ShowOmnibusSummary = kmo.ShowOmnibusSummary;
            ShowReproductionCode = kmo.ShowReproductionCode;
        }
    }
}
