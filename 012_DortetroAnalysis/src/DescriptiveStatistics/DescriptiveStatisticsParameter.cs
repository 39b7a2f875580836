/*
 * Holds the settings and input data for one descriptive-statistics run: the table and column
 * selections, the extracted numeric and categorical values, the optional group column, and a long
 * set of switches and numeric settings that pick which statistics, tests and output sections are
 * produced. Most options carry Category, Display and Description attributes so an attribute-driven
 * editor can group and label them, while Browsable(false) hides the internal ones. Presentation
 * settings live in a separate OutputOptions object, which ExportOptions and ImportOptions pass out
 * and in. The properties are plain auto-properties, so changing one raises no change notification
 * by itself.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Recoding;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Dortetro.Analysis.Wizard;

namespace Dortetro.Analysis.DescriptiveStatistics;
public class DescriptiveStatisticsParameter : ObservableObject, IAnalysisParameter, ISupportsCombinedPivot, IPresentationOptionsSource
{
    /// <summary>
    /// Returns the current OutputOptions typed as the interface; ImportOptions below is its
    /// counterpart.
    /// </summary>
    public IPresentationOptions ExportOptions() => OutputOptions;

    public void ImportOptions(IPresentationOptions options)
    {
        // Only a DescriptiveStatisticsOutputOptions is accepted; null or any other options type
        // fails the pattern match, and the existing options stay unchanged.
        if (options is DescriptiveStatisticsOutputOptions opts) OutputOptions = opts;
    }

    /// <summary>
    /// null! only silences the nullable warning. TableName and the other null!-initialised members
    /// hold null until a caller assigns them, so they must be set before use.
    /// </summary>
    public string TableName { get; set; } = null!;
    /// <summary>
    /// Unsigned, so a negative rounding count cannot be stored.
    /// </summary>
    public uint RoundTo { get; set; }

    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.DescriptiveStatistics;

    public List<string> ColumnReferences { get; set; } = null!;

    [WizardSlot(WizardSlot.Group)]
    public string GroupColumnName { get; set; } = null!;

    [WizardSlot(WizardSlot.Y)]
    public ReadOnlyCollection<string> DataColumnNames { get; set; } = null!;
    /// <summary>
    /// DataColumns, ColumnShifts and the categorical dictionary start empty instead of null, so
    /// they can be read or filled without a null check.
    /// </summary>
    public List<List<double>> DataColumns { get; set; } = [];
    public Dictionary<string, double> ColumnShifts { get; set; } = [];
    public List<string> GroupColumn { get; set; } = null!;
    public CategoryRecoding CategoryRecoding { get; set; } = null!;

    [WizardSlot(WizardSlot.Y)]
    public ReadOnlyCollection<string> CategoricalDataColumnNames { get; set; } = null!;
    /// <summary>
    /// Keyed by column name, and each entry holds that column's values as strings.
    /// </summary>
    public Dictionary<string, List<string>> CategoricalDataColumns { get; set; } = [];

    [Display(Name = "Alpha")]
    public double Alpha { get; set; } = 0.05;

    /// <summary>
    /// μ₀ for the one-sample tests. The result stores t = (x̄ − μ₀) / (s / √n) with df = n − 1. For
    /// example, a mean of 12, μ₀ of 10, s of 4 and n of 16 gives t = 2 / (4 / 4) = 2 with 15 df.
    /// </summary>
    [Display(Name = "Reference Value (μ₀)")]
    [System.ComponentModel.Description("H₀ value for one-sample t-test and Wilcoxon test.")]
    public double ReferenceValue { get; set; } = 0;

    /// <summary>
    /// Off by default. When no bootstrap runs, the result entry's bootstrap CI fields keep their
    /// NaN defaults.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Bootstrap Confidence Intervals")]
    [System.ComponentModel.Description("BCa bootstrap CIs for mean and median (B = BootstrapCount)")]
    public bool ComputeBootstrapCIs { get; set; } = false;

    /// <summary>
    /// The equivalence margin is EquivalenceBound SD units around μ₀. With the default 0.5 and an
    /// SD of 4, the test checks the mean against μ₀ ± 2.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Equivalence Test (TOST)")]
    [System.ComponentModel.Description("Two one-sided tests for equivalence to μ₀")]
    public bool ComputeEquivalenceTest { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Sort Categorical Bars by Frequency")]
    [Description("Sort the bars in the categorical distribution mini-plot by frequency (descending). Off = data order (the order levels first appear in the column).")]
    public bool SortCategoricalByFrequency { get; set; } = false;

    /// <summary>
    /// Belongs to the combined-pivot interface this class implements. It is hidden from the editor
    /// and off by default.
    /// </summary>
    [Browsable(false)]
    public bool UseCombinedPivot { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Stem-and-Leaf Plot")]
    [Description("Text-based stem-and-leaf plot per variable")]
    public bool ShowStemAndLeaf { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Correlation Matrix")]
    [Description("Pearson + Spearman correlation matrix (multi-variable)")]
    public bool ShowCorrelationMatrix { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Z-Scores & Percentile Ranks")]
    [Description("Per-observation z-scores and percentile ranks")]
    public bool ShowZScores { get; set; } = false;

    [Category("Output")]
    [Display(Name = "R/Python Reproduction Code")]
    [Description("Generate R and Python code to reproduce analysis")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>
    /// Geometric mean, CV and Sum are the only Calc toggles that start off; every other Calc
    /// statistic starts on.
    /// </summary>
    [Category("Calc")]
    [Display(Name = "Show Geometric Mean")]
    [Description("Include geometric mean in output")]
    public bool ShowGeometricMean { get; set; } = false;

    [Category("Calc")]
    [Display(Name = "Show CV")]
    [Description("Include coefficient of variation")]
    public bool ShowCV { get; set; } = false;

    [Category("Calc")]
    [Display(Name = "Show Sum")]
    [Description("Include sum in output")]
    public bool ShowSum { get; set; } = false;

    // Visibility flags
    [Display(Name = "Show Location")]
    public bool ShowLocation { get; set; } = true;
    [Display(Name = "Show Dispersion")]
    public bool ShowDispersion { get; set; } = true;
    [Display(Name = "Show Quantiles")]
    public bool ShowQuantiles { get; set; } = true;
    [Display(Name = "Show Shape")]
    public bool ShowShape { get; set; } = true;
    [Display(Name = "Show Normality Tests")]
    public bool ShowNormalityTests { get; set; } = true;
    [Display(Name = "Show One-Sample Tests")]
    public bool ShowOneSampleTests { get; set; } = true;
    [Display(Name = "Show Robust Statistics")]
    public bool ShowRobust { get; set; } = true;
    [Display(Name = "Show Outlier Counts")]
    public bool ShowOutliers { get; set; } = true;

    /// <summary>
    /// Given as a percentage, so 95 means a 95% interval, not 0.95. Nothing here limits it to the
    /// three listed values.
    /// </summary>
    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95;

    // Test flags
    [Category("One-Sample Tests")]
    [Display(Name = "One-Sample t-Test")]
    [Description("Compare mean against reference value μ₀")]
    public bool PerformOneSampleT { get; set; } = true;

    /// <summary>
    /// The result entry defines W as the sum of the ranks of the positive differences x − μ₀. For
    /// example, differences 1, −2 and 3 rank 1, 2 and 3 by absolute size, which gives W = 1 + 3 =
    /// 4.
    /// </summary>
    [Category("One-Sample Tests")]
    [Display(Name = "Wilcoxon Signed-Rank")]
    [Description("Non-parametric one-sample test against μ₀")]
    public bool PerformWilcoxon { get; set; } = true;

    /// <summary>
    /// Each normality test has a matching Performed flag in the result entry, which tells a reader
    /// whether the W, A², D or K² value was filled.
    /// </summary>
    [Category("Normality")]
    [Display(Name = "Shapiro-Wilk")]
    public bool PerformShapiroWilk { get; set; } = true;
    [Category("Normality")]
    [Display(Name = "Anderson-Darling")]
    public bool PerformAndersonDarling { get; set; } = true;
    [Category("Normality")]
    [Display(Name = "KS / Lilliefors")]
    public bool PerformKS { get; set; } = true;
    [Category("Normality")]
    [Display(Name = "D'Agostino-Pearson")]
    public bool PerformDAgostino { get; set; } = true;

    // Frequency-table options
    [Category("Frequency")]
    [Display(Name = "Number of Bins")]
    [Description("Number of bins for frequency distribution (0 = auto via Sturges/FD)")]
    public int NumberOfBins { get; set; } = 0;

    /// <summary>
    /// Zero for either the bin count or the bin width means automatic; both default to zero.
    /// </summary>
    [Category("Frequency")]
    [Display(Name = "Bin Width")]
    [Description("Fixed bin width (0 = auto)")]
    public double BinWidth { get; set; } = 0;

    /// <summary>
    /// A plain string rather than an enum, so nothing in this class checks that it names one of the
    /// listed distributions.
    /// </summary>
    [Category("Frequency")]
    [Display(Name = "Distribution Type")]
    [Description("Type of distribution to fit: Normal, LogNormal, Poisson, None")]
    public string DistributionType { get; set; } = "Normal";

    [Category("Frequency")]
    [Display(Name = "Show Cumulative")]
    [Description("Show cumulative frequency/percentage")]
    public bool ShowCumulative { get; set; } = true;

    /// <summary>
    /// The two Grouped options need a group column. The result describes GroupComparisons and
    /// LeveneTests as populated only when a group variable is present.
    /// </summary>
    [Category("Grouped")]
    [Display(Name = "Group Comparisons (Cohen's d)")]
    [Description("Pairwise Cohen's d between all groups")]
    public bool ShowGroupComparisons { get; set; } = true;

    [Category("Grouped")]
    [Display(Name = "Levene Test")]
    [Description("Test variance equality across groups")]
    public bool ShowLeveneTest { get; set; } = true;

    // Validation tab options
    [Category("Validation")]
    [Display(Name = "Bootstrap Count")]
    [Description("Number of bootstrap resamples (requires Bootstrap CIs)")]
    public int BootstrapCount { get; set; } = 1000;

    /// <summary>
    /// Read only together with ComputeEquivalenceTest; see the margin example on that flag.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Equivalence Bound (SD units)")]
    [Description("Δ for TOST in SD units (requires Equivalence Test)")]
    public double EquivalenceBound { get; set; } = 0.5;

    // Group layout: side-by-side (default) or stacked vertically
    [Category("Output")]
    [Display(Name = "Groups Side-by-Side")]
    [Description("When a group variable is present, show group results as columns next to each other (side-by-side). Uncheck to stack groups vertically.")]
    public bool GroupLayoutSideBySide { get; set; } = true;

    /// <summary>
    /// Hidden like NormalizedVariables below, so neither appears among the editable options.
    /// </summary>
    [Browsable(false)]
    public bool UseStandaloneDistributionPlot { get; set; } = true;

    [Browsable(false)]
    public List<string> NormalizedVariables { get; set; } = [];

    /// <summary>
    /// Following the described format, a mean of 12.3, an SD of 4.1 and an N of 16 produce the
    /// string 12.3 ± 4.1 (16).
    /// </summary>
    [Category("Output")]
    [Display(Name = "Summary Strings")]
    [Description("'Mean ± SD (N)' and 'Median [Q1–Q3]' for copy-paste")]
    public bool ShowSummaryStrings { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("APA-formatted descriptives per variable")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>
    /// Variables with more than 20 distinct values get no automatic frequency table, even when this
    /// switch is on.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Frequency Table")]
    [Description("Auto frequency table for variables with ≤ 20 unique values")]
    public bool ShowFrequencyTable { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light summary: normality, outliers, N adequacy")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("Compact one-row-per-variable summary table")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Diagnostic Plot Data")]
    [Description("Q-Q, histogram, boxplot data for external plotting")]
    public bool ShowDiagnosticPlotData { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Missing Data Diagnostics")]
    [Description("Per-variable missing counts and patterns")]
    public bool ShowMissingDiagnostics { get; set; } = true;

    // ----- Calc tab toggles (individual statistics, all on by default) -----
    [Category("Calc")]
    [Display(Name = "Show Mean")]
    [Description("Include mean in output")]
    public bool ShowMean { get; set; } = true;

    [Category("Calc")]
    [Display(Name = "Show Median")]
    [Description("Include median in output")]
    public bool ShowMedian { get; set; } = true;

    [Category("Calc")]
    [Display(Name = "Show SD")]
    [Description("Include standard deviation in output")]
    public bool ShowSD { get; set; } = true;

    [Category("Calc")]
    [Display(Name = "Show SEM")]
    [Description("Include standard error of the mean in output")]
    public bool ShowSEM { get; set; } = true;

    [Category("Calc")]
    [Display(Name = "Show CI of Mean")]
    [Description("Include confidence interval of the mean")]
    public bool ShowCIMean { get; set; } = true;

    [Category("Calc")]
    [Display(Name = "Show Range")]
    [Description("Include min-max range in output")]
    public bool ShowRange { get; set; } = true;

    [Category("Calc")]
    [Display(Name = "Show Skewness")]
    [Description("Include skewness")]
    public bool ShowSkewness { get; set; } = true;

    [Category("Calc")]
    [Display(Name = "Show Kurtosis")]
    [Description("Include kurtosis")]
    public bool ShowKurtosis { get; set; } = true;

    /// <summary>
    /// This is the last Calc toggle. The hidden dictionaries after it hold per-column total and
    /// missing counts, keyed by column name and starting empty.
    /// </summary>
    [Category("Calc")]
    [Display(Name = "Show N")]
    [Description("Include count in output")]
    public bool ShowN { get; set; } = true;

    // Total observations per analyzed column.
    [Browsable(false)]
    public Dictionary<string, int> TotalObservations { get; set; } = [];

    // Missing count per variable.
    [Browsable(false)]
    public Dictionary<string, int> MissingValues { get; set; } = [];

    // Output options
    public DescriptiveStatisticsOutputOptions OutputOptions { get; set; } = new();
}
