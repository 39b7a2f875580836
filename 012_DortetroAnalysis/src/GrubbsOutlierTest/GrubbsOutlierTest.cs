/*
 * Holds the settings, result containers and simulated critical values for an outlier analysis that
 * runs on one or more numeric columns. The parameter class carries the chosen columns, the raw
 * data arrays, the detection method and feature toggles. Its ExportOptions and ImportOptions
 * methods copy a fixed set of toggles to and from a separate output-options object. The result
 * classes are plain property bags: GrubbsOutlierTestResult holds overall, multivariate and
 * regression-influence results plus one GrubbsColumnResult per column, and each column result
 * holds its own iteration list and optional diagnostics. TietjenMooreCriticalValues simulates
 * standard-normal samples, computes E_k for each, and caches one quantile per (n, k, alpha).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using Dortetro.Output.Options;
using Dortetro.Main.Interfaces;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;

namespace Dortetro.Analysis.GrubbsOutlierTest;

#region Parameter
#nullable disable
/// <summary>
/// Properties marked Browsable(false) are hidden from property-grid editors and hold column names
/// and data arrays. The remaining properties, grouped by Category, are the user-facing settings.
/// </summary>
public class GrubbsOutlierTestParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.GrubbsOutlierTest;
    public string TableName { get; set; }
    /// <summary>
    /// Set by the constructor, which defaults it to 4.
    /// </summary>
    public uint RoundTo { get; set; }
    public List<string> ColumnReferences { get; set; }
    /// <summary>
    /// Tagged as the wizard's Y slot at order 0. It starts as an empty list rather than null, so
    /// callers can add to it without checking.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(Dortetro.Analysis.Wizard.WizardSlot.Y, order: 0)]
    public List<string> DataColumnNames { get; set; } = new List<string>();
    [Browsable(false)]
    public string DataColumnName { get; set; }
    [Browsable(false)]
    public double[] DataValues { get; set; }
    [Browsable(false)]
    public List<double[]> DataValuesList { get; set; } = new List<double[]>();
    [Browsable(false)]
    public double[][] MahalanobisMatrix { get; set; }
    [Browsable(false)]
    public List<int> MahalanobisRowIndices { get; set; } = new List<int>();
    /// <summary>
    /// The significance level, defaulting to 0.05.
    /// </summary>
    public double Alpha { get; set; } = 0.05;

    // ── Outlier detection method ──
    [Category("Outlier Detection")]
    [DisplayName("Method")]
    [Description("Grubbs (iterative), ROUT (FDR-based), Dixon Q (small n), Gen. ESD (multiple), Hampel (MAD), IQR (boxplot)")]
    public OutlierMethod Method { get; set; }

    /// <summary>
    /// Defaults to at most 5 candidates. Like HampelK, IQRMultiplier and ROUTQ, it is not part of
    /// the ExportOptions/ImportOptions exchange.
    /// </summary>
    [Category("Outlier Detection")]
    [DisplayName("Max Outliers (ESD)")]
    [Description("Maximum number of outliers to test for Generalized ESD method")]
    public int MaxOutliersESD { get; set; } = 5;

    [Category("Outlier Detection")]
    [DisplayName("Hampel k")]
    [Description("Threshold multiplier for Hampel filter (default 3.0 = 3×MAD)")]
    public double HampelK { get; set; } = 3.0;

    [Category("Outlier Detection")]
    [DisplayName("IQR Multiplier")]
    [Description("Multiplier for IQR fences (1.5 = mild, 3.0 = extreme)")]
    public double IQRMultiplier { get; set; } = 1.5;

    [Category("Outlier Detection")]
    [DisplayName("ROUT Q (%)")]
    [Description("False Discovery Rate for ROUT method (1.0 = 1%)")]
    public double ROUTQ { get; set; } = 1.0;

    // ── Secondary detection options ──
    [Category("Options")]
    [DisplayName("Compare All Methods")]
    [Description("Run all 6 methods and show comparison table")]
    public bool RunAllMethods { get; set; } = false;

    [Category("Options")]
    [DisplayName("Normality Tests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    [Category("Features")]
    [DisplayName("Tietjen-Moore Test")]
    [Description("Simultaneous test for k outliers (detects masking)")]
    public bool RunTietjenMoore { get; set; } = false;

    [Category("Features")]
    [DisplayName("Modified Z-Score (Iglewicz-Hoaglin)")]
    [Description("MAD-based z-scores with threshold 3.5")]
    public bool RunModifiedZScore { get; set; } = true;

    [Category("Features")]
    [DisplayName("Chauvenet's Criterion")]
    [Description("Probability-based outlier rejection")]
    public bool RunChauvenet { get; set; } = false;

    /// <summary>
    /// This and the following three multivariate toggles are not copied by ExportOptions or
    /// ImportOptions, so they travel only with this parameter object.
    /// </summary>
    [Category("Features")]
    [DisplayName("Mahalanobis Distance")]
    [Description("Multivariate outlier detection (needs ≥2 columns)")]
    public bool RunMahalanobis { get; set; } = false;

    [Category("Features")]
    [DisplayName("Robust Multivariate (MCD)")]
    [Description("Estimate the multivariate centre/covariance with the Minimum Covariance Determinant so masked outliers are not hidden by a covariance the outliers themselves inflate (needs Mahalanobis Distance and ≥2 columns).")]
    public bool UseRobustMahalanobis { get; set; } = false;

    [Category("Features")]
    [DisplayName("Bivariate Outliers")]
    [Description("Pairwise 2-variable Mahalanobis outlier detection for every column pair (needs ≥2 columns).")]
    public bool RunBivariateOutliers { get; set; } = false;

    [Category("Features")]
    [DisplayName("Cook's Distance (Regression Influence)")]
    [Description("Regress the last selected column on the others and flag rows whose Cook's distance exceeds 4/n — influential points that bend the joint trend even when no single column is extreme (needs ≥2 columns).")]
    public bool RunCooksDistance { get; set; } = false;

    [Category("Features")]
    [DisplayName("Masking/Swamping Diagnostics")]
    [Description("Detect if outliers mask or swamp each other")]
    public bool RunMaskingDiag { get; set; } = false;

    /// <summary>
    /// Defaults to 1000 resamples. Unlike RunBootstrapOutlier, it is not copied into the output
    /// options.
    /// </summary>
    [Category("Features")]
    [DisplayName("Bootstrap Iterations")]
    public int BootstrapCount { get; set; } = 1000;

    [Category("Features")]
    [DisplayName("Bootstrap Outlier Detection")]
    [Description("Bootstrap CI-based outlier detection")]
    public bool RunBootstrapOutlier { get; set; } = false;

    [Category("Output")]
    [DisplayName("Impact Analysis")]
    [Description("Before/after statistics comparison")]
    public bool ShowImpactAnalysis { get; set; } = true;

    [Category("Output")]
    [DisplayName("Normality Comparison")]
    [Description("Shapiro-Wilk before and after outlier removal")]
    public bool ShowNormalityComparison { get; set; } = true;

    [Category("Output")]
    [DisplayName("Robust Descriptive Statistics")]
    [Description("Trimmed mean, Winsorized mean, Huber M-estimator")]
    public bool ShowRobustDescriptives { get; set; } = true;

    [Category("Output")]
    [DisplayName("Consensus Table")]
    [Description("How many methods flag each data point")]
    public bool ShowConsensusTable { get; set; } = false;

    [Category("Output")]
    [DisplayName("Assumption Summary")]
    [Description("Traffic-light assumption checks")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output")]
    [DisplayName("Reproduction Code")]
    [Description("R and Python code to reproduce analysis")]
    public bool ShowReproductionCode { get; set; } = false;

    [Category("Output")]
    [DisplayName("Stack output vertically")]
    [Description("When multiple variables are tested, stack their result sections vertically instead of side by side (one column per variable).")]
    public bool StackOutputVertically { get; set; } = false;

    /// <summary>
    /// Starts as a fresh instance. ImportOptions can replace it with the caller's own object.
    /// </summary>
    public GrubbsOutlierTestOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// RoundTo is the only value the constructor sets. Every other property keeps its initializer.
    /// </summary>
    public GrubbsOutlierTestParameter(uint roundTo = 4) => RoundTo = roundTo;

    /// <summary>
    /// Writes exactly twelve toggles into the existing OutputOptions instance and returns that same
    /// instance, so the caller receives the live object rather than a snapshot. Method, Alpha, the
    /// numeric thresholds, BootstrapCount, PerformNormalDistributionTests, StackOutputVertically
    /// and the multivariate toggles are not written.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.RunAllMethods = RunAllMethods;
        OutputOptions.RunTietjenMoore = RunTietjenMoore;
        OutputOptions.RunModifiedZScore = RunModifiedZScore;
        OutputOptions.RunChauvenet = RunChauvenet;
        OutputOptions.RunMaskingDiag = RunMaskingDiag;
        OutputOptions.RunBootstrapOutlier = RunBootstrapOutlier;
        OutputOptions.ShowImpactAnalysis = ShowImpactAnalysis;
        OutputOptions.ShowNormalityComparison = ShowNormalityComparison;
        OutputOptions.ShowRobustDescriptives = ShowRobustDescriptives;
        OutputOptions.ShowConsensusTable = ShowConsensusTable;
        OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        return OutputOptions;
    }
    public void ImportOptions(IPresentationOptions options)
    {
        // A null argument or one of any other options type fails the pattern match and leaves
        // every property unchanged.
        if (options is not GrubbsOutlierTestOutputOptions o) return;
        // The passed object itself is adopted, so later ExportOptions calls write back into it.
        // The twelve copies below mirror the twelve assignments in ExportOptions and must stay in
        // step with them.
        OutputOptions = o;
        RunAllMethods            = o.RunAllMethods;
        RunTietjenMoore          = o.RunTietjenMoore;
        RunModifiedZScore        = o.RunModifiedZScore;
        RunChauvenet             = o.RunChauvenet;
        RunMaskingDiag           = o.RunMaskingDiag;
        RunBootstrapOutlier      = o.RunBootstrapOutlier;
        ShowImpactAnalysis       = o.ShowImpactAnalysis;
        ShowNormalityComparison  = o.ShowNormalityComparison;
        ShowRobustDescriptives   = o.ShowRobustDescriptives;
        ShowConsensusTable       = o.ShowConsensusTable;
        ShowAssumptionSummary    = o.ShowAssumptionSummary;
        ShowReproductionCode     = o.ShowReproductionCode;
    }
}
#nullable restore
#endregion

#region Results
/// <summary>
/// Overall result for one run. The single-series lists sit beside ColumnResults, which holds one
/// entry per tested column.
/// </summary>
public class GrubbsOutlierTestResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.GrubbsOutlierTest;
    public List<string> ValidationWarnings { get; set; } = new();
    public int N { get; set; }
    public List<GrubbsIteration> Iterations { get; set; } = new();
    public List<int> OutlierIndices { get; set; } = new();
    public List<double> OutlierValues { get; set; } = new();
    /// <summary>
    /// Derived from OutlierValues alone; OutlierIndices is not consulted, so the count only matches
    /// the indices when both lists are filled together.
    /// </summary>
    public int OutlierCount => OutlierValues.Count;
    public List<GrubbsColumnResult> ColumnResults { get; set; } = new();
    /// <summary>
    /// Defaults to "Grubbs" until a run overwrites it.
    /// </summary>
    public string MethodUsed { get; set; } = "Grubbs";

    // ── Mahalanobis (multivariate) ──
    /// <summary>Number of columns used in the Mahalanobis analysis. 0 if not run.</summary>
    public int MahalanobisColumnCount { get; set; }
    public List<MahalanobisEntry> MahalanobisEntries { get; set; } = new();
    /// <summary>
    /// Stays NaN unless a Mahalanobis run assigns a threshold. CooksThreshold uses the same
    /// convention.
    /// </summary>
    public double MahalanobisThreshold { get; set; } = double.NaN;
    public List<string> MahalanobisColumnNames { get; set; } = new();
    /// <summary>True when the Mahalanobis centre/covariance were estimated with the robust
    /// Minimum Covariance Determinant estimator, so masked outliers cannot inflate the covariance
    /// they are judged against.</summary>
    public bool MahalanobisIsRobust { get; set; }

    /// <summary>Pairwise 2-variable Mahalanobis results (populated when RunBivariateOutliers is true).</summary>
    public List<BivariateOutlierPair> BivariatePairs { get; set; } = new();

    // ── Cook's Distance (regression influence) ──
    public List<CooksEntry> CooksEntries { get; set; } = new();
    public double CooksThreshold { get; set; } = double.NaN;
    /// <summary>The response column (last selected) the predictors were regressed onto.</summary>
    public string CooksResponseColumn { get; set; } = string.Empty;
    /// <summary>
    /// Predictor names for the Cook's regression. It starts empty, as does CooksResponseColumn.
    /// </summary>
    public List<string> CooksPredictorColumns { get; set; } = new();
}

/// <summary>
/// Per-column result. Its list-valued diagnostics are optional and are only present when set.
/// </summary>
public class GrubbsColumnResult
{
    public string ColumnName { get; set; }
    public int N { get; set; }
    public List<GrubbsIteration> Iterations { get; set; } = new();
    public List<int> OutlierIndices { get; set; } = new();
    public List<double> OutlierValues { get; set; } = new();
    /// <summary>
    /// Unlike the overall result, this count is a settable property and is not tied to the length
    /// of OutlierValues.
    /// </summary>
    public int OutlierCount { get; set; }
    public string TestDetails { get; set; }
    public string MethodName { get; set; } = "Grubbs";

    /// <summary>Row indices in the original input table that were flagged as outliers.</summary>
    public List<int> OutlierRowIndices { get; set; } = new();

    /// <summary>Method comparison results: method name → number of outliers flagged.</summary>
    public Dictionary<string, int> MethodComparison { get; set; }
    /// <summary>
    /// The Tietjen-Moore fields hold the tested k, the statistic and the critical value, with both
    /// numbers defaulting to NaN. TietjenMooreSignificant defaults to false.
    /// </summary>
    public int TietjenMooreK { get; set; }
    public double TietjenMooreStat { get; set; } = double.NaN;
    public double TietjenMooreCritical { get; set; } = double.NaN;
    public bool TietjenMooreSignificant { get; set; }
    /// <summary>
    /// These diagnostic lists and MethodComparison have no initializer and are null until assigned,
    /// so readers must null-check them, unlike Iterations and the outlier lists, which start empty.
    /// </summary>
    public List<ModifiedZEntry> ModifiedZScores { get; set; }
    public List<ChauvenetEntry> ChauvenetOutliers { get; set; }
    public List<MaskingDiagEntry> MaskingDiagnostics { get; set; }
    public List<ConsensusEntry> ConsensusScores { get; set; }
    public List<int> BootstrapOutlierIndices { get; set; }
    public List<double> BootstrapOutlierValues { get; set; }
    /// <summary>
    /// Both bounds stay NaN unless bootstrap bounds are stored.
    /// </summary>
    public double BootstrapLowerBound { get; set; } = double.NaN;
    public double BootstrapUpperBound { get; set; } = double.NaN;
    public ImpactStats BeforeStats { get; set; }
    public ImpactStats AfterStats { get; set; }
    /// <summary>
    /// The Shapiro W and p fields for before and after removal all default to NaN, marking values
    /// not computed.
    /// </summary>
    public double ShapiroBefore_W { get; set; } = double.NaN;
    public double ShapiroBefore_P { get; set; } = double.NaN;
    public double ShapiroAfter_W { get; set; } = double.NaN;
    public double ShapiroAfter_P { get; set; } = double.NaN;
    public double OutlierProportion { get; set; } = double.NaN;
    public double OutlierProportionCILower { get; set; } = double.NaN;
    public double OutlierProportionCIUpper { get; set; } = double.NaN;
    public string DixonVariant { get; set; }
    public double TrimmedMean5 { get; set; } = double.NaN;
    public double TrimmedMean10 { get; set; } = double.NaN;
    public double TrimmedMean20 { get; set; } = double.NaN;
    public double WinsorizedMean { get; set; } = double.NaN;
    public double HuberM { get; set; } = double.NaN;
    /// <summary>
    /// Each entry is a (Check, Status, Explanation) triple, null until assigned.
    /// </summary>
    public List<(string Check, string Status, string Explanation)> AssumptionSummary { get; set; }
    public string APAText { get; set; }
    /// <summary>Data vector after outlier removal (for normality comparison after cleaning).</summary>
    public double[] CleanData { get; set; }
    public string RCode { get; set; }
    public string PythonCode { get; set; }
    public string InterpretationText { get; set; }
}

/// <summary>
/// Records one test step: the suspected value, its OriginalIndex, the statistic against its
/// critical value, and the mean, standard deviation and sample size used at that step.
/// </summary>
public class GrubbsIteration
{
    public int Iteration { get; set; }
    public double SuspectedValue { get; set; }
    public int OriginalIndex { get; set; }
    public double GrubbsStatistic { get; set; }
    public double CriticalValue { get; set; }
    public double Mean { get; set; }
    public double StdDev { get; set; }
    public int SampleSize { get; set; }
    public bool IsOutlier { get; set; }
    /// <summary>
    /// Defaults to NaN, so a step without a p-value is distinguishable from p = 0.
    /// </summary>
    public double PValue { get; set; } = double.NaN;
}

/// <summary>One pairwise bivariate (2-variable) Mahalanobis outlier test.</summary>
public class BivariateOutlierPair
{
    public string ColumnX { get; set; }
    public string ColumnY { get; set; }
    /// <summary>Critical distance for the pair.</summary>
    public double Threshold { get; set; }
    public int OutlierCount { get; set; }
    public List<MahalanobisEntry> Entries { get; set; } = new();
}

/// <summary>One row's Cook's-distance / regression influence result.</summary>
public class CooksEntry
{
    /// <summary>
    /// Row position of the observation this influence value belongs to.
    /// </summary>
    public int Index { get; set; }
    public double Leverage { get; set; }
    public double CooksD { get; set; }
    public bool IsOutlier { get; set; }
}

public class ModifiedZEntry
{
    public int Index { get; set; }
    public double Value { get; set; }
    public double ModifiedZ { get; set; }
    public bool IsOutlier { get; set; }
}

public class ChauvenetEntry
{
    public int Index { get; set; }
    public double Value { get; set; }
    public double Probability { get; set; }
    public double Threshold { get; set; }
    public bool IsOutlier { get; set; }
}

public class MaskingDiagEntry
{
    public int OutlierIndex { get; set; }
    public double OutlierValue { get; set; }
    public int RevealedCount { get; set; }
    public string Note { get; set; }
}

public class ConsensusEntry
{
    public int Index { get; set; }
    public double Value { get; set; }
    public int Score { get; set; }
    public string Methods { get; set; }
}

public class ImpactStats
{
    public int N { get; set; }
    public double Mean { get; set; }
    public double SD { get; set; }
    public double SE { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    public double Median { get; set; }
    public double IQR { get; set; }
}

/// <summary>Single row in the Mahalanobis 2-way table.</summary>
public class MahalanobisEntry
{
    public int Index { get; set; }
    public double Distance { get; set; }
    public double PValue { get; set; }
    public bool IsOutlier { get; set; }
}
#endregion

#region Tietjen-Moore Critical Values
/// <summary>
/// Tietjen-Moore simultaneous test for k outliers in a normal sample.
/// Critical values are derived via Monte-Carlo simulation under H₀ (normality)
/// with 10,000 replications and cached per (n, k, α).
/// </summary>
internal static class TietjenMooreCriticalValues
{
    /// <summary>
    /// Shared across threads and keyed by the exact (n, k, alpha) triple. Because alpha is a
    /// double, 0.05 and a value that differs from it by rounding are cached as separate entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(int n, int k, double alpha), double> Cache
        = new();
    /// <summary>
    /// Number of simulated samples per critical value. A finer alpha needs more replications to
    /// resolve its quantile.
    /// </summary>
    private const int SimulationCount = 10_000;

    /// <summary>
    /// Tietjen-Moore critical value for n total observations, k removed, α significance level.
    /// Values are computed by Monte-Carlo simulation under normality.
    /// </summary>
    public static double Get(int n, int k, double alpha)
    {
        var key = (n, k, alpha);
        // Under concurrent first requests, GetOrAdd may run Simulate more than once for the same
        // key but stores one result. The fixed seed makes every such run return the same number.
        return Cache.GetOrAdd(key, key => Simulate(key.n, key.k, key.alpha));
    }

    private static double Simulate(int n, int k, double alpha)
    {
        // A new generator with fixed seed 42 is created on every call, so a given (n, k, alpha)
        // always yields the same critical value. Passing false disables its thread safety, which
        // is acceptable because the generator is local to the call.
        var rng = new MathNet.Numerics.Random.MersenneTwister(42, false);
        // One buffer is reused for every replication. The Normal.Samples call overwrites it in
        // place with standard-normal draws each time round.
        var samples = new double[n];
        var lhsValues = new double[SimulationCount];

        for (int sim = 0; sim < SimulationCount; sim++)
        {
            MathNet.Numerics.Distributions.Normal.Samples(rng, samples, 0, 1);
            lhsValues[sim] = ComputeEk(samples, k);
        }

        // After sorting in ascending order, the entry at the alpha fraction from the bottom is the
        // lower-tail quantile. A small E_k means removing k points removed much of the spread.
        Array.Sort(lhsValues);
        // For example, alpha = 0.05 gives (int)(0.05 × 10000) = 500, which is the 501st smallest
        // value. The clamp maps alpha ≤ 0 to the minimum and alpha ≥ 1 to the maximum.
        int idx = Math.Min(SimulationCount - 1, Math.Max(0, (int)(alpha * SimulationCount)));
        return lhsValues[idx];
    }

    /// <summary>
    /// Computes E_k = Σ_{i=1}^{n-k}(x_i - x̄')² / Σ_{j=1}^{n}(x_j - x̄)²
    /// where x' are the n-k points closest to the grand mean x̄.
    /// </summary>
    internal static double ComputeEk(double[] data, int k)
    {
        // An empty array makes Average throw. Callers need 0 ≤ k < n for a meaningful ratio.
        int n = data.Length;
        double mean = data.Average();

        // Total sum of squares around the grand mean, used as the denominator.
        double total = data.Sum(v => (v - mean) * (v - mean));
        // Constant or near-constant data gives a zero denominator, so NaN is returned instead of
        // dividing.
        if (total < 1e-15) return double.NaN;

        // Sort by |deviation from mean| ascending
        double[] sorted = data.OrderBy(v => Math.Abs(v - mean)).ToArray();
        // The k points farthest from the grand mean in either direction are dropped. Ties keep
        // their input order because OrderBy is stable.
        int keep = n - k;

        // Re-center on the mean of the n-k points closest to the grand mean.
        double newMean = 0;
        for (int i = 0; i < keep; i++)
            newMean += sorted[i];
        // With keep = 0 this is 0/0 and gives NaN, but numer stays 0 and the method returns 0.
        newMean /= keep;

        double numer = 0;
        for (int i = 0; i < keep; i++)
            numer += (sorted[i] - newMean) * (sorted[i] - newMean);

        // Worked example: data {1, 2, 3, 10} gives mean 4 and total 9 + 4 + 1 + 36 = 50. With k =
        // 1, the point 10 is dropped, the kept points {3, 2, 1} have mean 2, numer = 1 + 0 + 1 =
        // 2, and E_1 = 2 / 50 = 0.04.
        return numer / total;
    }
}
#endregion
