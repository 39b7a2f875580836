/*
 * Holds the outcome of one K-Means run, from centroids and per-observation assignments through
 * sums of squares, validation indices, PCA projections and optional K-Medoids, diagnostic, summary
 * and code-generation outputs. Almost every member is a public get/set auto-property. Most array,
 * list and string members are nullable and start as null, so readers must check each before use.
 * The constructor only stamps the analysis type.
 */
using Dortetro.Analysis.ClusterValidation;
using Dortetro.Analysis.Enums;

namespace Dortetro.Analysis.KMeansClustering
{
    public class KMeansClusteringResult : Dortetro.Main.Interfaces.IAnalysisResult
    {
        public AllAnalysisTypes AnalysisType { get; set; }
        public ClusterValidationResult? ClusterValidation { get; set; }
        public double[][]? Centroids { get; set; }
        public int[]? Assignments { get; set; }
        public double[]? DistanceToCentroid { get; set; }
        public int[]? ClusterCounts { get; set; }
        public double[]? WithinClusterSS { get; set; }
        /// <summary>
        /// TotalWithinSS, TotalSS, BetweenClusterSS and BetweenTotalRatio are plain doubles, so
        /// they read 0 until the analysis assigns them.
        /// </summary>
        public double TotalWithinSS { get; set; }
        public double TotalSS { get; set; }
        public double BetweenClusterSS { get; set; }
        public double BetweenTotalRatio { get; set; }
        public int IterationsRun { get; set; }
        public string[]? ColumnNames { get; set; }
        public double[]? GapValues { get; set; }
        public double[]? GapSE { get; set; }
        public int GapOptimalK { get; set; }
        public double[]? CalinskiHarabaszValues { get; set; }
        public int CalinskiOptimalK { get; set; }
        public double DaviesBouldinIndex { get; set; }
        public double DunnIndex { get; set; }
        public double SilhouetteScore { get; set; }
        public double[]? SilhouetteValues { get; set; }
        public double[]? BootstrapJaccard { get; set; }
        public double MeanJaccardStability { get; set; }

        public double[]? WSSPerK { get; set; }
        public double[]? SilhouettePerK { get; set; }
        public double[,]? PCAScores { get; set; }
        public double[,]? PCACentroids { get; set; }
        public double[]? PCAExplainedVariance { get; set; }
        public double[][]? PlotData { get; set; }
        public int NumFeatures { get; set; }
        /// <summary>
        /// The optimal-k fields start at 0, which no valid cluster count takes, so 0 shows that a
        /// value was never assigned.
        /// </summary>
        public int ConsensusOptimalK { get; set; } = 0;
        public int SilhouetteOptimalK { get; set; } = 0;
        public double[][]? MedoidCentroids { get; set; }
        public int[]? MedoidAssignments { get; set; }
        /// <summary>
        /// The medoid cost and silhouette start as NaN, so comparisons against them are false until
        /// they are set.
        /// </summary>
        public double MedoidTotalCost { get; set; } = double.NaN;
        public double MedoidSilhouetteScore { get; set; } = double.NaN;
        public double[,]? SeparationMatrix { get; set; }
        public double[]? FeatureImportance { get; set; }
        /// <summary>
        /// Integer matrix, unlike the double-valued separation and PCA matrices around it.
        /// </summary>
        public int[,]? TransitionMatrix { get; set; }

        public double[]? MahalanobisDistances { get; set; }
        public double[,]? PCALoadings { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so warnings can be appended without a null
        /// check.
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = [];

        /// <summary>
        /// AnalysisType is stamped here, but its public setter allows it to be overwritten later.
        /// </summary>
        public KMeansClusteringResult()
        {
            AnalysisType = AllAnalysisTypes.KMeansClustering;
        }

        public int ElbowOptimalK { get; set; } = 0;
        public List<double[,]>? WithinClusterCorrelations { get; set; }
        public List<double>? ConvergenceHistory { get; set; }
        public List<int>? AssignmentChangesPerIteration { get; set; }
        /// <summary>
        /// Tuples name their parts, so entries can be read as Cluster and SilhouetteValue rather
        /// than Item1 and Item2.
        /// </summary>
        public List<(int Cluster, double SilhouetteValue)>? SilhouettePlotData { get; set; }
        /// <summary>
        /// Nested lists of named six-value tuples: mean, SD, median, IQR, skewness and Cohen's d.
        /// </summary>
        public List<List<(double Mean, double SD, double Median, double IQR, double Skewness, double CohenD)>>? ExtendedProfiles { get; set; }
        public string? APAText { get; set; }
        public List<(string Item, string Status, string Result)>? AssumptionSummary { get; set; }
        public List<(string Index, string Value, string Interpretation)>? OmnibusSummary { get; set; }
        public List<(double Distance, double Silhouette, int Cluster)>? DiagnosticPlotData { get; set; }
        /// <summary>
        /// RCode and PythonCode stay null unless reproduction code is produced.
        /// </summary>
        public string? RCode { get; set; }
        public string? PythonCode { get; set; }
    }
}
