/*
 * Collects the outputs of one analysis run as public get/set properties behind IAnalysisResult,
 * with no methods of its own: the code that computes the statistics fills an instance and the code
 * that reports them reads it back. Apart from one static logger shared by all instances, all state
 * is per instance. List and dictionary properties start as empty collections, so readers can
 * iterate them without null checks. Most optional scalar results start as NaN, while the core sums
 * of squares, degrees of freedom, mean squares and F values start at 0; strings start as null or
 * empty, and the prediction arrays start as null. Nothing here checks that related values agree or
 * that the per-group lists line up.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.NestedOneWayAnova;

public class NestedOneWayAnovaResult:IAnalysisResult
{
    /// <summary>
    /// Created once when the type is initialised and shared by every instance, so a result object
    /// carries no logger of its own.
    /// </summary>
    private static readonly ILogger<NestedOneWayAnovaResult> _logger =LogHost.For<NestedOneWayAnovaResult>();
    /// <summary>
    /// The default fills in the kind of analysis without the producer having to set it, but the
    /// property is still settable and can be overwritten.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; } =AllAnalysisTypes.NestedOneWayAnova;
    public string VariableName { get; set; }
    public string MethodLabel { get; set; }

    /// <summary>
    /// This is a standard Dictionary, so adding an existing PostHocKey through Add throws, while
    /// assigning through the indexer replaces the earlier table.
    /// </summary>
    public Dictionary<PostHocKey, PostHocTable> PostHocResults { get; set; } = new Dictionary<PostHocKey, PostHocTable>();

    public int G { get; set; }
    public int K { get; set; }
    public int N { get; set; }

    /// <summary>
    /// These per-group lists are independent. Nothing here keeps them the same length or in the
    /// same order, so reading them side by side by index relies on the producer filling them
    /// together.
    /// </summary>
    public List<string> GroupNames { get; set; } = new List<string>();
    public List<int> NClustersPerGroup { get; set; } = new List<int>();
    public List<int> NObsPerGroup { get; set; } = new List<int>();
    public List<double> GroupMeans { get; set; } = new List<double>();
    public List<double> GroupMeansSE { get; set; } = new List<double>();
    public List<double> GroupSD { get; set; } = new List<double>();

    /// <summary>
    /// These ANOVA-table values have no initializer and read as 0 until assigned, so unlike the
    /// NaN-defaulted fields, a 0 here cannot show whether the value was ever computed.
    /// </summary>
    public double SSGroups { get; set; }
    public double SSClusters { get; set; }
    public double SSWithin { get; set; }
    public double SSTotal { get; set; }

    public int DfGroups { get; set; }
    public int DfClusters { get; set; }
    public int DfWithin { get; set; }

    public double MSGroups { get; set; }
    public double MSClusters { get; set; }
    public double MSWithin { get; set; }

    public double FGroups { get; set; }
    public double PValueGroups { get; set; }
    public double FClusters { get; set; }
    public double PValueClusters { get; set; }

    /// <summary>
    /// UsedREML starts false while RemlCriterion starts as NaN, so a fresh instance reports no REML
    /// fit and no criterion.
    /// </summary>
    public bool UsedREML { get; set; }
    public double RemlCriterion { get; set; } = double.NaN;

    /// <summary>
    /// SigmaB, SigmaE and ICC default to 0, not NaN.
    /// </summary>
    public double SigmaB { get; set; }
    public double SigmaE { get; set; }
    public double ICC { get; set; }

    public double MeanClusterSize { get; set; }
    public double DesignEffect { get; set; }

    public double NestingChi2 { get; set; }
    public double NestingPValue { get; set; }

    public double F_REML { get; set; }
    public double PValue_REML { get; set; }
    public int Df1_REML { get; set; }
    public int Df2_REML { get; set; }

    public List<ClusterInfo> Clusters { get; set; } = new List<ClusterInfo>();
    public List<PairwiseResult> Pairwise { get; set; } = new List<PairwiseResult>();

    public double EtaSquared { get; set; }
    public double OmegaSquared { get; set; }
    public double MarginalR2 { get; set; }
    public double ConditionalR2 { get; set; }

    public double LeveneF { get; set; }
    public double LeveneP { get; set; }
    public double BrownForsytheF { get; set; }
    public double BrownForsytheP { get; set; }
    public double EtaSquaredCILower { get; set; } = double.NaN;
    public double EtaSquaredCIUpper { get; set; } = double.NaN;
    /// <summary>
    /// Tuple element names exist only at compile time. At run time, and to reflection or
    /// serializers, the fields are Item1, Item2 and Item3.
    /// </summary>
    public List<(string Group, double W, double P)> ShapiroWilkPerGroup { get; set; } = new List<(string, double, double)>();
    /// <summary>
    /// Both default to 0, so a PermutationCount of 0 is the only sign in this object that no
    /// permutations were recorded.
    /// </summary>
    public double PermutationPValue { get; set; }
    public int PermutationCount { get; set; }

    public double ResidualSkewness { get; set; }
    public double ResidualKurtosis { get; set; }
    public string MethodsSectionText { get; set; }

    // KZP-GAP-002: Post-hoc power of the omnibus test

    public double PostHocPowerOmnibus { get; set; } = double.NaN;

    // KZP-GAP-003: Leave-One-Cluster-Out sensitivity analysis

    public List<(string GroupExcluded, string GroupAffected, double FChange, double DfChange, double PChange)> LOCOResults { get; set; } = new List<(string, string, double, double, double)>();

    /// <summary>
    /// The size bounds default to 0 and the warning to null, so a null warning can mean either that
    /// there is no imbalance or that nothing was assessed.
    /// </summary>
    public int ClusterSizeMin { get; set; }
    public int ClusterSizeMax { get; set; }
    public string ClusterImbalanceWarning { get; set; }

    // KZP-GAP-004: Cluster-size imbalance characterization per group

    public double ClusterSizeCV { get; set; } = double.NaN;
    /// <summary>
    /// Holds one tuple per group. The overall ClusterSizeCV above is a separate NaN-defaulted
    /// value, and nothing here derives it from these rows.
    /// </summary>
    public List<(string Group, double WarningLevel, int ClusterCount, int NObs, double CV)> ClusterImbalancePerGroup { get; set; } = new List<(string, double, int, int, double)>();
    /// <summary>
    /// Starts as null, independently of BayesFactor10, so the text and the number can be set or
    /// left unset separately.
    /// </summary>
    public string BayesFactorInterpretation { get; set; }

    // KZP-GAP-005: Heteroscedastic within-cluster variance per group

    public List<(string Group, double Sigma2E)> HeteroscedasticSigmaE2 { get; set; } = new List<(string, double)>();
    /// <summary>
    /// Stays NaN until assigned. The per-group variances in the list above are not used to compute
    /// it here.
    /// </summary>
    public double HeteroscedasticVarianceRatio { get; set; } = double.NaN;

    // KZP-GAP-006: Winsorized nested F

    public double WinsorizedF { get; set; } = double.NaN;
    /// <summary>
    /// WinsorizedF and WinsorizedP both start as NaN and are stored separately.
    /// </summary>
    public double WinsorizedP { get; set; } = double.NaN;

    // KZP-GAP-007: Forest plot data per group

    public List<(string Group, string GroupLabel, double Mean, double CILower, double CIUpper, int NClusters)> ForestPlotData { get; set; } = new List<(string, string, double, double, double, int)>();

    // KZP-GAP-008: Bayesian Factor (BF10)

    public double BayesFactor10 { get; set; }     = double.NaN;

    // KZP-GAP-009: Influence diagnostics per cluster (Cook's D analogue)

    public List<(string Cluster, string Group, double CooksD, bool IsInfluential)> ClusterCooksDistance { get; set; } = new List<(string, string, double, bool)>();

    // KZP-GAP-013: Profile likelihood CI for σ_b² and ICC

    public double SigmaBProfileCILower { get; set; } = double.NaN;
    /// <summary>
    /// The profile-likelihood bounds for the between-cluster variance and for ICC all start as NaN.
    /// They are separate from the bootstrap ICC bounds further down.
    /// </summary>
    public double SigmaBProfileCIUpper { get; set; } = double.NaN;
    public double ICCProfileCILower { get; set; } = double.NaN;
    public double ICCProfileCIUpper { get; set; } = double.NaN;

    // KZP-GAP-014: Satterthwaite df₂ + Kenward-Roger F

    public double Df2_Satterthwaite { get; set; } = double.NaN;
    /// <summary>
    /// The Kenward-Roger F, p and df₂ are stored apart from F_REML and PValue_REML, so two sets of
    /// test values can coexist on one result.
    /// </summary>
    public double F_KR { get; set; } = double.NaN;
    public double PValue_KR { get; set; } = double.NaN;
    public double Df2_KR { get; set; } = double.NaN;
    /// <summary>
    /// Starts as null, unlike the covariate and factor names below, which start as an empty string.
    /// </summary>
    public string DfMethodUsed { get; set; }

    // KZP-GAP-015: EMMeans per group

    public List<(string Group, double EstimatedMean, double SE, double DfSat, double DfKR)> EMMeans { get; set; } = new List<(string, double, double, double, double)>();

    // KZP-GAP-016: Variance partition coefficients (VPC)

    public double VPC_Cluster { get; set; } = double.NaN;

    /// <summary>
    /// The three variance-partition shares are independent NaN-defaulted properties. Nothing here
    /// requires them to sum to one.
    /// </summary>
    public double VPC_Residual { get; set; } = double.NaN;

    public double VPC_Fixed { get; set; } = double.NaN;

    // KZP-GAP-017: Group contrasts

    public List<ContrastResult> ContrastResults { get; set; } = new List<ContrastResult>();

    // KZP-GAP-018: A priori nested power analysis

    public int RequiredClustersPerGroup { get; set; } = -1;

    /// <summary>
    /// RequiredClustersPerGroup starts at -1, a value no cluster count can take. This curve starts
    /// empty and holds one pair for each cluster count tried.
    /// </summary>
    public List<(int ClustersPerGroup, double Power)> APrioriPowerCurve { get; set; } = new List<(int, double)>();

    // KZP-GAP-020: Diagnostic plots data

    public List<(double Theoretical, double Sample)> QQPlotData { get; set; } = new List<(double, double)>();

    /// <summary>
    /// Holds one pair per point, in whatever order the producer adds them.
    /// </summary>
    public List<(double Fitted, double Residual)> ResidualVsFitted { get; set; } = new List<(double, double)>();

    // KZP-GAP-023: Model fit criteria

    public double AIC { get; set; } = double.NaN;
    /// <summary>
    /// AIC and BIC start as NaN, as do the separate null-model and nested or non-nested values
    /// below.
    /// </summary>
    public double BIC { get; set; } = double.NaN;

    // KZP-GAP-024: Cluster-level BLUPs (Best Linear Unbiased Predictors)

    public List<(string Cluster, string Group, double BLUP, double GrandMean)> ClusterBLUPs { get; set; } = new List<(string, string, double, double)>();

    // KZP-GAP-025: Q-Q plot of random effects

    public List<(double Theoretical, double Sample)> QQPlotRandomEffects { get; set; } = new List<(double, double)>();

    // KZP-GAP-026: Prediction intervals for new observations from existing clusters

    public List<(string Cluster, string Group, double MeanEstimate, double CILower, double CIUpper, int NObs)> PredictionIntervalData { get; set; } = new List<(string, string, double, double, double, int)>();

    // KZP-GAP-027: Sandwich estimator for pairwise comparisons

    public List<(string Comparison, double Estimate, double SE, double PValue)> SandwichPairwise { get; set; } = new List<(string, double, double, double)>();

    // KZP-GAP-028: Non-parametric multilevel bootstrap CI

    public List<(string Param, double Lower, double Upper)> MultilevelBootstrapCI { get; set; } = new List<(string, double, double)>();

    // KZP-GAP-029: Bartlett test for cluster-size group difference

    public double BartlettClusterChi2 { get; set; } = double.NaN;

    /// <summary>
    /// The chi-square and its p-value are both NaN until assigned.
    /// </summary>
    public double BartlettClusterP { get; set; } = double.NaN;

    // KZP-GAP-030: Power for pairwise contrasts

    public List<(string Comparison, double Power)> ContrastPower { get; set; } = new List<(string, double)>();

    /// <summary>
    /// Starts empty. Producers append one message per issue, so duplicates are kept if the same
    /// text is added twice.
    /// </summary>
    public List<string> ValidationWarnings { get; set; } = new List<string>();

    /// <summary>
    /// Bootstrap bounds for ICC, kept apart from the profile-likelihood ICC bounds.
    /// </summary>
    public double ICCBootstrapCILower { get; set; } = double.NaN;
    public double ICCBootstrapCIUpper { get; set; } = double.NaN;


    /// <summary>
    /// Both code strings start as null.
    /// </summary>
    public string RCode { get; set; }
    public string PythonCode { get; set; }
    /// <summary>
    /// Unlike the list properties, these arrays have no initializer, so readers must handle null.
    /// </summary>
    public double[] MarginalPredictions { get; set; }
    public double[] ConditionalPredictions { get; set; }
    /// <summary>
    /// A ValueTuple with more than seven elements stores the eighth onward in a nested tuple
    /// reached through Rest. Reflection or serializers therefore see Rest, not TOSTUpper or
    /// Equivalent.
    /// </summary>
    public List<(string Group1, string Group2, double Estimate, double SE, double T, double PValue, double CILower, double CIUpper, double TOSTLower, double TOSTUpper, bool Equivalent)> EMMPairwise { get; set; } = new List<(string, string, double, double, double, double, double, double, double, double, bool)>();


    // Drop-in GAP-001: Null baseline model fit statistics

    public double NullAIC { get; set; } = double.NaN;
    /// <summary>
    /// Baseline-model statistics, stored apart from the main AIC, BIC and RemlCriterion.
    /// </summary>
    public double NullBIC { get; set; } = double.NaN;
    public double NullRemlCriterion { get; set; } = double.NaN;

    // Drop-in GAP-002: LRT nested model comparison (null vs nested full model)

    public double ModelCompLRT_Chi2 { get; set; } = double.NaN;
    /// <summary>
    /// Both values start as NaN.
    /// </summary>
    public double ModelCompLRT_P { get; set; } = double.NaN;

    // Drop-in GAP-003: Per-group extended descriptives (min, max, Q1, Q3)

    public List<(string Group, double Min, double Max, double Q1, double Q3)> GroupDescriptivesExtended { get; set; } = new List<(string, double, double, double, double)>();

    // Drop-in GAP-004: Standardized residuals (Predicted, StdResidual, PooledSD, CooksD)

    public List<(double Predicted, double StdResidual, double PooledSD, double CooksD)> StandardizedResiduals { get; set; } = new List<(double, double, double, double)>();

    // Drop-in GAP-005: Effective N per group

    public List<(string Group, double NEff, double MeanClusterSize)> EffectiveNPerGroup { get; set; } = new List<(string, double, double)>();

    // Drop-in GAP-006: Caterpillar plot data (MAP estimate + CI per cluster)

    public List<(string Cluster, string Group, double MAP, double CILower, double CIUpper)> CaterpillarPlotData { get; set; } = new List<(string, string, double, double, double)>();

    // Drop-in GAP-007: Dunnett's test for group mean comparisons versus reference group

    public List<PairwiseResult> DunnettComparisons { get; set; } = new List<PairwiseResult>();

    // Drop-in GAP-009: Omnibus test summary rows

    public List<(string Statistic, double Value, double PValue, string Notes)> OmnibusSummary { get; set; } = new List<(string, double, double, string)>();

    // Drop-in GAP-010: Information criteria for nested and non-nested models

    public double NestedModelAIC { get; set; } = double.NaN;
    /// <summary>
    /// Four separate NaN-defaulted criteria for comparing nested and non-nested fits.
    /// </summary>
    public double NestedModelBIC { get; set; } = double.NaN;
    public double NonNestedAIC { get; set; } = double.NaN;
    public double NonNestedBIC { get; set; } = double.NaN;

    // GAP-011: Bootstrap inference for the group effect

    public double BootstrapPValue { get; set; } = double.NaN;
    /// <summary>
    /// The group-effect bootstrap bounds start as NaN, as does the bootstrap p-value.
    /// </summary>
    public double BootstrapCILower_Group { get; set; } = double.NaN;
    public double BootstrapCIUpper_Group { get; set; } = double.NaN;

    // GAP-012: Post-hoc power for nested group mean comparisons

    public double PostHocPower { get; set; } = double.NaN;
    // Covariate effect (Gap-201)
    public double CovariateSlope { get; set; } = double.NaN;
    public double CovariateSE { get; set; } = double.NaN;
    public double CovariateT { get; set; } = double.NaN;
    public double CovariatePValue { get; set; } = double.NaN;
    /// <summary>
    /// Defaults to an empty string rather than null, so it can be concatenated or compared without
    /// a null check.
    /// </summary>
    public string CovariateName { get; set; } = "";
    // Random slopes variance (Gap-202)
    public double RandomSlopeVariance { get; set; } = double.NaN;
    /// <summary>
    /// SD and variance are stored separately, and nothing here keeps RandomSlopeSD equal to the
    /// square root of RandomSlopeVariance.
    /// </summary>
    public double RandomSlopeSD { get; set; } = double.NaN;
    public double MeanSlope { get; set; } = double.NaN;
    // Crossed random effects (Gap-203)
    public double CrossedVariance { get; set; } = double.NaN;
    public double CrossedSD { get; set; } = double.NaN;
    /// <summary>
    /// Empty by default, like the other factor names in the covariate and variance-decomposition
    /// sections.
    /// </summary>
    public string CrossedFactorName { get; set; } = "";
    public double ICC_Cluster { get; set; } = double.NaN;
    public double ICC_Crossed { get; set; } = double.NaN;
    // 3-level variance decomposition (Gap-204)
    public double Level3Variance { get; set; } = double.NaN;
    public double Level3SD { get; set; } = double.NaN;
    public string Level3FactorName { get; set; } = "";
    /// <summary>
    /// Stored independently of ICC and ICC_Cluster, so each ICC variant must be filled on its own.
    /// </summary>
    public double ICC_Level2 { get; set; } = double.NaN;
    public double ICC_Level3 { get; set; } = double.NaN;

}
