using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.DescriptiveStatistics;

/// <summary>
/// Result container for one descriptive statistics run. Nullable members stay null when their
/// option was off or not computed.
/// </summary>
public class DescriptiveStatisticsResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.DescriptiveStatistics;

    public string GroupColumnName { get; set; } = null!;

    public List<string> ValidationWarnings { get; set; } = [];

    // Single unified list of individual results.
    // No group column → one entry per variable (ColumnName, GroupName=null).
    // With group column → one entry per variable+group pair (ColumnName, GroupName=groupValue).
    public List<DescriptiveStatisticsResultEntry> ResultEntries { get; set; } = [];

    // Names of all numeric data columns that were analyzed (for table rows).
    public List<string> DataColumnNames { get; set; } = [];

    // Group values; empty when there is no group column.
    public List<string> Groups { get; set; } = [];

    // For Categorical/Boolean columns. Populated when CategoricalDataColumnNames used.
    public List<DescriptiveCategoricalEntry> CategoricalResultEntries { get; set; } = [];

    // Cross-tab results (Pearson χ², Cramér's V, Fisher's exact, residuals)
    public List<DescriptiveCrossTab> CrossTabResults { get; set; } = [];

    // Pairwise group comparisons (Cohen's d) — populated when group variable present
    public List<GroupComparisonEntry> GroupComparisons { get; set; } = [];

    // Levene's test per variable — populated when group variable present
    public List<LeveneTestEntry> LeveneTests { get; set; } = [];

    // Raw data (excluded from JSON to keep file size manageable for large datasets)
    [JsonIgnore]
    public Dictionary<string, double[]> RawData { get; set; } = [];  // columnName → values

    // Correlation matrix (Pearson)
    public double[,]? CorrelationMatrix { get; set; }

    // Spearman correlation matrix
    public double[,]? SpearmanMatrix { get; set; }

    // P-values for correlation pairs
    public double[,]? CorrelationPValues { get; set; }

    // Missing diagnostics
    public List<(string Column, int Missing, int Total, double PercentMissing)>? MissingDiagnostics { get; set; }

    // All-complete-cases N
    public int ListwiseN { get; set; }

    // Assumption summary (traffic-light per variable)
    public List<(string Variable, string Normal, string Outliers)>? AssumptionSummary { get; set; }

    // Omnibus summary (compact one-row-per-variable)
    public List<(string Variable, string Group, int N, double Mean, double SD, double Median, double IQR, (double MeanLo, double MeanHi, int NBoot) BootstrapCiMean)>? OmnibusSummary { get; set; }

    // R/Python reproduction code
    public string? RCode { get; set; }
    public string? PythonCode { get; set; }
}

public class DescriptiveStatisticsResultEntry
{
    // Identity
    public string ColumnName { get; set; } = null!;
    /// <summary>
    /// A null value marks an ungrouped entry, not a missing group label.
    /// </summary>
    public string? GroupName { get; set; }  // null when no group column

    // Central tendency
    public int N { get; set; }
    public int NMissing { get; set; }
    public int NTotal { get; set; }
    public double Mean { get; set; }
    public double TrimmedMean5 { get; set; }
    public double TrimmedMean10 { get; set; }
    public double WinsorizedMean5 { get; set; }
    public double WinsorizedMean10 { get; set; }
    public double InterquartileMean { get; set; }
    public double GeometricMean { get; set; }
    public double GeometricSD { get; set; }
    // CI for the geometric mean.
    public double GeometricMeanCILower { get; set; }
    public double GeometricMeanCIUpper { get; set; }
    public double HarmonicMean { get; set; }
    public double Median { get; set; }
    public double Mode { get; set; }
    public bool ModeExists { get; set; }

    // Dispersion
    public double SD { get; set; }
    public double SEM { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    public double MAD { get; set; }
    public double BiweightMidvariance { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Range { get; set; }
    public double CoefficientOfVariation { get; set; }

    // Quantiles
    public double P5 { get; set; }
    public double P10 { get; set; }
    public double FirstQuartile { get; set; }
    public double ThirdQuartile { get; set; }
    public double P90 { get; set; }
    public double P95 { get; set; }
    public double IQR { get; set; }

    // Shape
    public double Skewness { get; set; }
    public double Kurtosis { get; set; }
    public double Sum { get; set; }

    // Outlier counts
    public int OutliersMild { get; set; }
    public int OutliersExtreme { get; set; }

    // Normality tests
    public double ShapiroWilkW { get; set; }
    public double ShapiroWilkPValue { get; set; }
    public bool ShapiroWilkPerformed { get; set; }

    public double AndersonDarlingA2 { get; set; }
    public double AndersonDarlingPValue { get; set; }
    public bool AndersonDarlingPerformed { get; set; }

    public double KolmogorovSmirnovD { get; set; }
    public double KolmogorovSmirnovPValue { get; set; }
    public bool KolmogorovSmirnovPerformed { get; set; }

    public double DAgostinoPearsonK2 { get; set; }
    public double DAgostinoPearsonPValue { get; set; }
    public bool DAgostinoPearsonPerformed { get; set; }

    // One-sample tests (vs H₀: μ = μ₀)
    // OneSampleT: one-sample t = (x̄ − μ₀) / (s / √n), df = n − 1.
    public double ReferenceValue { get; set; }
    public double OneSampleT { get; set; }
    public double OneSampleTPValue { get; set; }
    /// <summary>
    /// df = n − 1. For example, n = 20 gives df = 19.
    /// </summary>
    public int OneSampleTDf { get; set; }
    /// <summary>
    /// For example, x̄ = 12, μ₀ = 10 and s = 4 give d = 0.5. The sign shows the direction relative
    /// to μ₀.
    /// </summary>
    public double CohensD { get; set; }          // (x̄ − μ₀) / s
    // WilcoxonW: Wilcoxon signed-rank W = sum of positive ranks of (x − μ₀).
    public double WilcoxonW { get; set; }
    public double WilcoxonPValue { get; set; }

    // Computed strings for copy-paste
    public string SummaryMeanSD { get; set; } = null!;   // "Mean ± SD (N)"
    public string SummaryMedianIQR { get; set; } = null!; // "Median [Q1–Q3]"

    public double HedgesG { get; set; }                   // small-sample bias-corrected Cohen's d
    public string? TOSTConclusion { get; set; }

    // Per-observation z-scores and percentile ranks (only when ShowZScores is true)
    public double[]? ZScores { get; set; }
    public double[]? PercentileRanks { get; set; }

    // Whether Shapiro-Wilk used a subsample
    public bool ShapiroWilkSubsampled { get; set; }

    // Automatic frequency table: (value, count, percentage, cumulative%)
    public List<(double Value, int Count, double Percentage, double Cumulative)>? FrequencyTable { get; set; }

    // Q-Q plot data: (theoretical, sample) pairs
    public List<(double Theoretical, double Sample)>? QQData { get; set; }

    // Histogram bin data: (binStart, count, bin observation indices into RawValues/RawRowIndices)
    public List<(double BinStart, int Count, int[] Indices)>? HistogramBins { get; set; }

    // Raw (filtered) values for this column/group, in original row order, and the parallel
    // original row indices.
    public List<double>? RawValues { get; set; }
    /// <summary>
    /// Parallel to RawValues: the same length and the same order.
    /// </summary>
    public List<int>? RawRowIndices { get; set; }

    // Box plot data: (Min, Q1, Median, Q3, Max)
    public (double Min, double Q1, double Median, double Q3, double Max) BoxPlotData { get; set; }

    // Text summary for copy-paste reporting
    public string? InterpretationText { get; set; }

    // Validation diagnostics (NaN when not computed)
    // Bootstrap CIs for mean and median.
    public double BootstrapCIMeanLo { get; set; } = double.NaN;
    /// <summary>
    /// NaN means not computed. Test with double.IsNaN, because NaN == NaN is false.
    /// </summary>
    public double BootstrapCIMeanHi { get; set; } = double.NaN;
    public double BootstrapCIMedianLo { get; set; } = double.NaN;
    public double BootstrapCIMedianHi { get; set; } = double.NaN;
    // CI for the effect size. One-sample only.
    public double CohensDCILo { get; set; } = double.NaN;
    public double CohensDCIHi { get; set; } = double.NaN;
    // TOST p against ±EquivalenceBound SD units. One-sample only.
    public double TOSTp { get; set; } = double.NaN;
    // Distribution-free median CI.
    public double MedianCILo { get; set; } = double.NaN;
    public double MedianCIHi { get; set; } = double.NaN;
    // Huber M-estimate location and its standard error.
    public double HuberM { get; set; } = double.NaN;
    public double HuberSE { get; set; } = double.NaN;
}

public class GroupComparisonEntry
{
    public string Group1 { get; set; } = null!;
    public string Group2 { get; set; } = null!;
    public double CohensD { get; set; }
    public string ColumnName { get; set; } = null!;
    // Effect-size CIs (NaN when not computed).
    public double CohensDCILo { get; set; } = double.NaN;
    public double CohensDCIHi { get; set; } = double.NaN;
    // Welch's unequal-variance two-sample t-test between Group1 and Group2 for the column.
    public double WelchT { get; set; }
    public double WelchP { get; set; }
    /// <summary>
    /// A double, because Welch–Satterthwaite df is generally not an integer. Levene's df below are
    /// whole numbers.
    /// </summary>
    public double WelchDf { get; set; }
    // Rank-based effect sizes (NaN when not computed).
    public double RankBiserial { get; set; } = double.NaN;
    public double CliffsDelta { get; set; } = double.NaN;
}

public class LeveneTestEntry
{
    public string ColumnName { get; set; } = null!;
    public double FStatistic { get; set; }
    public double PValue { get; set; }
    public int Df1 { get; set; }
    /// <summary>
    /// Df1 and Df2 are the numerator and denominator degrees of freedom of the F statistic.
    /// </summary>
    public int Df2 { get; set; }
}
