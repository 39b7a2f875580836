/*
 * Carries the outcome of one hierarchical clustering run: the linkage tree, per-row cluster
 * assignments and counts, the core validation indices, and a series of optional sections for
 * extended indices, k sweeps, diagnostics, comparison tables and generated text. Optional parts
 * default to null, NaN or 0 and keep that value unless something assigns them, so readers must
 * check them before use. The constructor only fixes the analysis type.
 */
using Dortetro.Analysis.ClusterValidation;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.HierarchicalClustering;

public class HierarchicalClusteringResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; }
    /// <summary>
    /// Null until cluster validation output is attached; the same holds for the sweep list below.
    /// </summary>
    public ClusterValidationResult? ClusterValidation { get; set; }
    public List<ClusterValidationSweepEntry>? ClusterValidationSweep { get; set; }

    // ── Hierarchical tree ──
    public double[][] LinkageMatrix { get; set; } = null!;
    /// <summary>
    /// Like the other null! arrays in this block, it holds null until assigned, despite its
    /// non-nullable type.
    /// </summary>
    public int[] Assignments { get; set; } = null!;
    public int NumberOfClusters { get; set; }
    public int[] ClusterCounts { get; set; } = null!;
    public string[] Labels { get; set; } = null!;
    public string[] ColumnNames { get; set; } = null!;

    // ── Validation indices (mandatory) ──
    public double CopheneticCorrelation { get; set; }
    public double AgglomerativeCoefficient { get; set; }
    public double SilhouetteScore { get; set; }
    public double[]? SilhouetteValues { get; set; } = null;
    public double[]? MergeDistances { get; set; } = null;
    /// <summary>
    /// Non-nullable by type but null until set, unlike the nullable arrays beside it.
    /// </summary>
    public double[][] RawData { get; set; } = null!;

    // ── Validation indices (extended) ──
    public List<string> ValidationWarnings { get; set; } = new();
    /// <summary>
    /// The default is NaN rather than 0, so an index that was never set cannot be mistaken for a
    /// real zero; the two indices below follow the same rule.
    /// </summary>
    public double CalinskiHarabaszIndex { get; set; } = double.NaN;
    public double DaviesBouldinIndex { get; set; } = double.NaN;
    public double DunnIndex { get; set; } = double.NaN;

    // ── Silhouette per k ──
    public double[]? SilhouettePerK { get; set; } = null;
    /// <summary>
    /// Stays 0 until a value is assigned; no real cluster count is 0, so it reads as unset.
    /// </summary>
    public int SilhouetteOptimalK { get; set; } = 0;

    // ── Gap Statistic ──
    public double[]? GapValues { get; set; } = null;
    public double[]? GapSE { get; set; } = null;
    /// <summary>
    /// Follows the same 0-until-set convention as SilhouetteOptimalK.
    /// </summary>
    public int GapOptimalK { get; set; } = 0;

    // ── Bootstrap Stability (Jaccard) ──
    public double[]? BootstrapJaccard { get; set; } = null;
    /// <summary>
    /// NaN until set, like the extended indices above.
    /// </summary>
    public double MeanJaccardStability { get; set; } = double.NaN;

    // ── Cluster separation matrix ──
    public double[,]? SeparationMatrix { get; set; } = null;

    // ── Inconsistency coefficients ──
    public List<(double height, double consistency, int n, double depth)>? InconsistencyCoefficients { get; set; } = null;
    /// <summary>
    /// NaN until set, so it cannot be confused with a cut at height zero.
    /// </summary>
    public double OptimalCutHeight { get; set; } = double.NaN;

    // ── Linkage comparison ──
    public List<(string method, double cophCorr)>? LinkageComparison { get; set; } = null;
    public string? RecommendedLinkage { get; set; } = null;

    // ── Extended cluster profiles ──
    public List<List<(double mean, double sd, double median, double iqr, double skewness, double cohensD)>>? ExtendedProfiles { get; set; } = null;

    // ── Feature importance (permutation-based) ──
    public double[]? FeatureImportance { get; set; } = null;

    // ── Within-cluster correlation matrices ──
    public List<double[,]>? WithinClusterCorrelations { get; set; } = null;

    // ── Silhouette plot data ──
    public List<(int clusterId, double silhouette)>? SilhouettePlotData { get; set; } = null;

    // ── Distance to centroid ──
    public double[]? DistanceToCentroid { get; set; } = null;

    // ── Mahalanobis distances ──
    public double[]? MahalanobisDistances { get; set; } = null;

    // ── Optimal cut k ──
    public int OptimalCutK { get; set; } = 0;

    // ── APA text ──
    public string? APAText { get; set; } = null;

    // ── Assumption summary table ──
    public List<(string Check, string Judgement, string Detail)>? AssumptionSummary { get; set; } = null;

    // ── Omnibus summary ──
    public List<(string Statistic, string Value, string Interpretation)>? OmnibusSummary { get; set; } = null;

    // ── Diagnostic plot data ──
    public List<(double distance, double silhouette, int cluster)>? DiagnosticPlotData { get; set; } = null;

    // ── Reproduction code ──
    public string? RCode { get; set; } = null;
    public string? PythonCode { get; set; } = null;

    public HierarchicalClusteringResult()
    {
        // Set here so a new result reports HierarchicalClustering; the public setter can still
        // change it afterwards.
        AnalysisType = AllAnalysisTypes.HierarchicalClustering;
    }
}
