/*
 * Collects the output of a linear-regression run: one entry per group, validation warnings, pooled
 * cluster-robust coefficient statistics and pairwise group comparisons. It only carries data, and
 * its constructor sets the analysis type and an empty group list.
 */
using System.Collections.Generic;
using Dortetro.Main;
using Dortetro.Main.Interfaces;
using Dortetro.Analysis.Enums;

namespace Dortetro.Analysis.Regression;

public class LinearRegressionResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; }
    public List<LinearRegressionResultEntry> GroupResults { get; set; }
    public List<string> ValidationWarnings { get; set; } = new();

    // Cluster-robust SE data
    public double[]? PooledClusterCoefficients { get; set; }
    public double[]? PooledClusterRobustSE { get; set; }
    public double[]? PooledClusterRobustT { get; set; }
    public double[]? PooledClusterRobustP { get; set; }
    /// <summary>
    /// Number of clusters behind the pooled statistics; the pooled arrays have no initializer and
    /// stay null until assigned.
    /// </summary>
    public int PooledClusterCount { get; set; }

    // Group comparison
    public List<PairwiseGroupTestResult> PairwiseResults { get; set; } = new();
    public List<ParameterComparisonSummary> ParameterComparisonSummaries { get; set; } = new();

    public LinearRegressionResult()
    {
        AnalysisType = AllAnalysisTypes.LinearRegression;
        GroupResults = new List<LinearRegressionResultEntry>();
    }
}
