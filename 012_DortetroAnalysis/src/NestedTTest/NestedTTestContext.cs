/*
 * Holds shared state as plain settable properties: group labels and sizes, per-cluster statistics,
 * sums of squares, degrees of freedom, mean squares, variance components, estimates, test
 * statistics and effect sizes, and raw observation arrays. It has no logic, so the order of
 * filling values rests with callers.
 */
using System.Collections.Generic;

namespace Dortetro.Analysis.NestedTTest;

public class NestedTTestContext
{
    /// <summary>
    /// No constructor or initializer sets the collections or strings here, so each starts as null
    /// until assigned, whatever its nullable annotation.
    /// </summary>
    public List<string> GroupNames { get; set; }
    public string G1 { get; set; }
    public string G2 { get; set; }
    public int K1 { get; set; }
    public int K2 { get; set; }
    public int K { get; set; }
    public int N { get; set; }
    public int G { get; set; }
    public int TotalN1 { get; set; }
    public int TotalN2 { get; set; }

    // Cluster stats per group
    public Dictionary<string, List<ClusterStats>> StatsByGroup { get; set; }
    public List<ClusterStats> AllStats { get; set; }
    public List<ClusterInfo> ClusterInfos { get; set; }
    public List<double> ClusterMeans1 { get; set; }
    public List<double> ClusterMeans2 { get; set; }

    // ANOVA values
    public double SSGroups { get; set; }
    public double SSClusters { get; set; }
    public double SSW { get; set; }
    public int DfGroups { get; set; }
    public int DfClusters { get; set; }
    public int DfWithin { get; set; }
    public double MSGroups { get; set; }
    public double MSClusters { get; set; }
    public double MSWithin { get; set; }

    // Variance components
    public double SigmaE2 { get; set; }
    public double SigmaB2 { get; set; }

    // GLS
    public double GlsMean1 { get; set; }
    public double GlsMean2 { get; set; }
    public double MeanDiff { get; set; }
    public double SEDiff { get; set; }
    public double TStat { get; set; }
    /// <summary>
    /// Being double, this degrees-of-freedom value can hold a fractional figure, unlike the integer
    /// DfWithin and its companions.
    /// </summary>
    public double DfVal { get; set; }
    public double PValue { get; set; }
    public double DfContainment { get; set; }
    public double CIAlpha { get; set; }
    public double TCrit { get; set; }
    public double PooledSD { get; set; }
    public double CohensD { get; set; }
    public double HedgesG { get; set; }
    public double ICC { get; set; }

    // Data storage
    public double[]? Y { get; set; }
    public string[]? Groups { get; set; }
    public string[]? Clusters { get; set; }
    public int NObs { get; set; }
}
