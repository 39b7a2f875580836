using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Main.Services;
using Dortetro.Output.Options;
using Dortetro.Preferences;

namespace Dortetro.Analysis.TTest;

public partial class TTestParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    private readonly INotificationService _notificationService;

    private readonly PreferencesService _preferencesService;

    public TTestParameter(INotificationService notificationService, PreferencesService preferencesService)
    {
        _notificationService = notificationService;
        _preferencesService = preferencesService;

        AnalysisType = AllAnalysisTypes.TTest;

        // Alpha and ConfidenceLevel are set independently; neither is derived from the other.
        Alpha = 0.05;
        HypothesisType = HypothesisType.TwoTailed;
        Paired = false;
        // Setting AssumeNormalDistribution and then AssumeEqualVariances fires their change
        // handlers, so TestType passes through Welch and ends as TTestUnpaired. Paired = false
        // fires nothing because the field is already false.
        AssumeNormalDistribution = true;
        AssumeEqualVariances = true;
        PerformFTest = true;
        PerformNormalDistributionTests = true;
        PerformVarianceTests = true;

        // Read once here, so later changes to the preference do not reach an existing instance.
        RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
    }

    /// <summary>
    /// Derives TestType from OneSample, Paired, AssumeNormalDistribution and AssumeEqualVariances.
    /// OneSample is checked first, so it wins over Paired. Each of those flags calls this from its
    /// change handler, so TestType always follows the latest flag change.
    /// </summary>
    private void CheckTTestType()
    {
        if (OneSample)
        {
            TestType = AssumeNormalDistribution ?  TTestTypes.OneSampleT : TTestTypes.WilcoxonSR;
            // Writes the backing field directly, which bypasses the Paired guard in the
            // PerformFTest setter. The unpaired branches leave the field alone, so an F-test
            // cleared here stays off after switching back to independent groups until it is set
            // again.
            _performFTest = false;
        }
        else if (Paired && AssumeNormalDistribution)
        {
            TestType = TTestTypes.TTestPaired;
            _performFTest = false;
        }
        else if (Paired && !AssumeNormalDistribution)
        {
            TestType = TTestTypes.WilcoxonSR;
            _performFTest = false;
        }
        else if (!Paired && !AssumeNormalDistribution)
        {
            // Mann-Whitney is chosen whatever AssumeEqualVariances holds; the variance flag only
            // decides between the two normal-data tests.
            TestType = TTestTypes.MannWhitney;
        }
        else if (!Paired && AssumeNormalDistribution && AssumeEqualVariances)
        {
            TestType = TTestTypes.TTestUnpaired;
        }
        else if (!Paired && AssumeNormalDistribution && !AssumeEqualVariances)
        {
            TestType = TTestTypes.Welch;
        }

        // TestType is a plain auto-property and _performFTest was written without SetProperty, so
        // both notifications are raised here by hand; otherwise bound views would keep stale
        // values.
        OnPropertyChanged(nameof(TestType));
        OnPropertyChanged(nameof(PerformFTest));
    }

    partial void OnPairedChanged(bool value)
    {
        CheckTTestType();
        // Clearing the stored plot choices on unpairing means both paired plots start hidden when
        // pairing is turned on again. The generated setter raises the ShowBeforeAfterPlot and
        // ShowDifferencePlot notifications after this handler, so writing the fields directly is
        // enough.
        if (!value)
        {
            _showBeforeAfterPlot = false;
            _showDifferencePlot = false;
        }
    }

    partial void OnAssumeNormalDistributionChanged(bool value)
    {
        CheckTTestType();
    }

    partial void OnAssumeEqualVariancesChanged(bool value)
    {
        CheckTTestType();
    }

    partial void OnOneSampleChanged(bool value)
    {
        CheckTTestType();
    }

    /// <summary>
    /// The plot properties are listed because their getters depend on Paired.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBeforeAfterPlot))]
    [NotifyPropertyChangedFor(nameof(ShowDifferencePlot))]
    private bool _paired;

    [ObservableProperty]
    private bool _assumeNormalDistribution;

    [ObservableProperty]
    private bool _assumeEqualVariances;

    /// <summary>
    /// A plain field rather than [ObservableProperty], because PerformFTest wraps it with a
    /// Paired-aware getter and setter and CheckTTestType writes it directly.
    /// </summary>
    private bool _performFTest;

    /// <summary>
    /// When set, this overrides Paired in the choice of TestType.
    /// </summary>
    [ObservableProperty] [property: Display(Name = "One-Sample Test")] private bool _oneSample;

    [ObservableProperty]
    [property: Display(Name = "Equivalence Test (TOST)")]
    private bool _performTOST;

    /// <inheritdoc cref="ITestParameter.TableName"/>
    public string TableName { get; set; }

    /// <inheritdoc cref="ITestParameter.RoundTo"/>
    public uint RoundTo { get; set; }

    /// <inheritdoc cref="ITestParameter.ColumnReferences"/>
    public List<string> ColumnReferences { get; set; }

    /// <summary>
    ///     First data set.
    /// </summary>
    [Browsable(false)]
    public double[] Data1 { get; set; }

    /// <summary>
    ///     Name of first data set.
    /// </summary>
    [WizardSlot(WizardSlot.Y, 0)]
    public string Data1Name { get; set; }

    /// <summary>
    ///     Second data set.
    /// </summary>
    [Browsable(false)]
    public double[] Data2 { get; set; }

    /// <summary>
    ///     Name of second data set.
    /// </summary>
    [WizardSlot(WizardSlot.X, 0)]
    public string Data2Name { get; set; }

    /// <summary>
    ///     Subject labels for each paired observation (can be numbers or names).
    /// </summary>
    [Browsable(false)]
    public string[] SubjectLabels { get; set; }

    /// <summary>
    ///     Name of the column containing subject labels for paired data.
    /// </summary>
    [WizardSlot(WizardSlot.Subject, 0)]
    public string SubjectColumnName { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is not null unless a caller replaces it.
    /// </summary>
    [Browsable(false)] [WizardSlot(WizardSlot.Y, 0)] public List<string> AllNumericNames { get; set; } = new();

    [Browsable(false)] [WizardSlot(WizardSlot.X, 0)] public List<string> AllCategoricalNames { get; set; } = new();

    [Browsable(false)] public string SelectedGroup1 { get; set; }

    [Browsable(false)] public string SelectedGroup2 { get; set; }

    /// <summary>
    /// Read-only in the grid because CheckTTestType overwrites it whenever one of the deciding
    /// flags changes.
    /// </summary>
    [ReadOnly(true)]
    [Display(Name = "t-Test Type")]
    public TTestTypes TestType { get; set; }

    public AllAnalysisTypes AnalysisType { get; set; }

    /// <summary>
    ///     Whether to display F-Test.
    /// </summary>
    public bool PerformFTest
    {
        // Reads false while Paired even if the field holds true, so exports and bindings never
        // show an F-test for paired data.
        get => !Paired && _performFTest;
        set
        {
            // Only true is rejected while paired; false is always stored.
            if (value && Paired)
            {
                return;
            }
            SetProperty(ref _performFTest, value);
        }
    }

    [Display(Name = "Reference Value (μ₀)")]
    public double ReferenceValue { get; set; }

    /// <summary>
    ///     Perform superiority test — one-sided test that group1 is greater than group2 + margin.
    /// </summary>
    [Category("Advanced Tests")]
    [Display(Name = "Superiority Test")]
    [Description("Test if Group 1 is superior to Group 2 by at least Δ (one-sided test with margin)")]
    public bool PerformSuperiorityTest { get; set; }

    /// <summary>
    ///     Perform non-inferiority test — one-sided test that group1 is not less than group2 - margin.
    /// </summary>
    [Category("Advanced Tests")]
    [Display(Name = "Non-Inferiority Test")]
    [Description("Test if Group 1 is not inferior to Group 2 by more than Δ (one-sided test with margin)")]
    public bool PerformNonInferiorityTest { get; set; }

    /// <summary>
    ///     Margin for superiority and non-inferiority tests.
    /// </summary>
    [Category("Advanced Tests")]
    [Display(Name = "Superiority/NI Margin (Δ)")]
    [Description("Clinical significance margin for superiority or non-inferiority testing")]
    public double SuperiorityMargin { get; set; }

    /// <summary>
    ///     Perform sequential analysis — show p-value and CI evolution with increasing N.
    /// </summary>
    [Category("Advanced Tests")]
    [Display(Name = "Sequential Analysis")]
    [Description("Show how p-value and CI evolve with increasing sample size")]
    public bool PerformSequentialAnalysis { get; set; }

    /// <summary>
    ///     Whether to display normal distribution tests..
    /// </summary>
    public bool PerformNormalDistributionTests { get; set; }

    /// <summary>
    ///     Whether to display variance tests.
    /// </summary>
    public bool PerformVarianceTests { get; set; }

    /// <summary>
    ///     Compute Bayes Factor BF₁₀ as alternative to p-value.
    /// </summary>
    [Display(Name = "Bayesian t-Test (BF₁₀)")]
    [Description("Compute Bayes Factor as alternative to p-value")]
    public bool PerformBayesian { get; set; }

    /// <summary>
    ///     Perform permutation test — distribution-free exact test.
    /// </summary>
    [Display(Name = "Permutation Test")]
    [Description("Distribution-free exact test")]
    public bool PerformPermutation { get; set; }

    /// <summary>
    ///     Number of permutations for permutation test.
    /// </summary>
    [Display(Name = "Permutation Count")]
    [Description("Number of permutations (default 10000)")]
    public int PermutationN { get; set; } = 10000;

    /// <summary>
    ///     Perform Yuen trimmed means test — robust against outliers.
    /// </summary>
    [Display(Name = "Yuen Trimmed Means")]
    [Description("Robust against outliers, uses trimmed means")]
    public bool PerformYuen { get; set; }

    /// <summary>
    ///     Trim percentage for Yuen test (0–20%).
    /// </summary>
    [Display(Name = "Trim Percentage (Yuen)")]
    [Description("Percentage to trim from each tail (default 20%)")]
    public double TrimPercentage { get; set; } = 20;

    /// <inheritdoc cref="ITestParameter.Alpha"/>
    public double Alpha { get; set; }

    /// <inheritdoc cref="ITestParameter.HypothesisType"/>
    public HypothesisType HypothesisType { get; set; }

    /// <summary>
    ///     TOST equivalence margin (±Δ).
    /// </summary>
    [Display(Name = "TOST Equivalence Margin (Δ)")]
    public double TOSTMargin { get; set; } = 1.0;

    /// <summary>
    ///     Ratio paired test — use log(ratio) instead of differences.
    ///     Useful when data are log-normally distributed.
    /// </summary>
    [Category("Test Options")]
    [DisplayName("Ratio Paired")]
    [Description("Use log(ratio) instead of differences for paired data")]
    public bool RatioPaired { get; set; }

    /// <summary>
    ///     Use Pratt's method for handling zero differences in Wilcoxon signed-rank test.
    ///     Pratt's method includes zeros in the ranking process rather than discarding them.
    /// </summary>
    [Category("Wilcoxon Options")]
    [Display(Name = "Pratt Method")]
    [Description("Use Pratt's method for handling zero differences (includes zeros in ranking)")]
    public bool UsePrattMethod { get; set; }

    /// <summary>
    ///     Compute AIC comparison between parametric and nonparametric model fit.
    /// </summary>
    [Category("Wilcoxon Options")]
    [Display(Name = "AIC Model Comparison")]
    [Description("Compare AIC of parametric (t-test) vs nonparametric (Wilcoxon) model")]
    public bool ComputeModelComparisonAIC { get; set; }

    /// <summary>
    ///     Swap the group comparison direction — compare Group2 vs Group1 instead of Group1 vs Group2.
    /// </summary>
    [Category("Wilcoxon Options")]
    [Display(Name = "Swap Direction")]
    [Description("Swap group comparison direction (Group2 − Group1 instead of Group1 − Group2)")]
    public bool SwapDirection { get; set; }

    /// <summary>
    ///     Compute Cook's Distance influence diagnostics for outlier detection.
    /// </summary>
    [Display(Name = "Influence Diagnostics")]
    [Description("Cook's Distance outlier detection")]
    public bool ShowInfluenceDiagnostics { get; set; }

    /// <summary>
    ///     Generate R and Python code to reproduce the analysis.
    /// </summary>
    [Display(Name = "R/Python Code")]
    [Description("Generate R and Python code to reproduce the analysis")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>
    ///     Show subject labels in the Before-After plot line annotations.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Subject Labels (Before-After)")]
    [Description("Annotate each subject's line with its label in the Before-After plot")]
    public bool ShowSubjectLabelsInBeforeAfterPlot { get => _showSubjectLabelsInBeforeAfterPlot; set => SetProperty(ref _showSubjectLabelsInBeforeAfterPlot, value); }
    [Category("Visualization")]
    [Display(Name = "Show Before-After Plot")]
    [Description("Connected dots for paired data (paired only)")]
    private bool _showSubjectLabelsInBeforeAfterPlot;

    /// <summary>
    ///     Show Before-After plot (connected dots for paired data).
    /// </summary>
    public bool ShowBeforeAfterPlot
    {
        // Reads false for unpaired data whatever choice is stored.
        get => Paired && _showBeforeAfterPlot;
        set
        {
            // Every write, false included, is dropped while unpaired, so the stored choice cannot
            // change until Paired is set.
            if (!Paired)
            {
                return;
            }
            SetProperty(ref _showBeforeAfterPlot, value);
        }
    }

    /// <summary>
    ///     Show Difference Plot (Bland-Altman style).
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Difference Plot")]
    [Description("Bland-Altman style difference vs mean plot (paired only)")]
    public bool ShowDifferencePlot
    {
        get => Paired && _showDifferencePlot;
        set
        {
            // Same rule as ShowBeforeAfterPlot: writes while unpaired are discarded.
            if (!Paired)
            {
                return;
            }
            SetProperty(ref _showDifferencePlot, value);
        }
    }

    /// <summary>
    ///     Compute confidence interval for the median of paired differences.
    ///     Uses rank-based interval derived from the Wilcoxon signed-rank test.
    /// </summary>
    [Category("Wilcoxon Options")]
    [Display(Name = "CI of Median of Differences")]
    [Description("Compute confidence interval for the median of paired differences")]
    public bool ComputeCIMedianOfDifferences { get; set; } = true;

    /// <summary>
    ///     Compute Hodges-Lehmann confidence interval for the difference between medians
    ///     of two independent groups (Mann-Whitney test).
    /// </summary>
    [Category("Wilcoxon Options")]
    [Display(Name = "CI of Difference Between Medians")]
    [Description("Hodges-Lehmann confidence interval for the difference between medians")]
    public bool ComputeCIDiffBetweenMedians { get; set; } = true;

    /// <summary>
    ///     Post-hoc power analysis — compute achieved power for the observed effect.
    /// </summary>
    [Display(Name = "Post-hoc Power Analysis")]
    [Description("Compute achieved power for the observed effect")]
    public bool PerformPowerAnalysis { get; set; } = true;

    /// <summary>
    ///     Confidence level for confidence intervals (e.g., 90, 95, 99).
    /// </summary>
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95;

    /// <summary>
    ///     Show descriptive statistics block in results.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Descriptive Statistics")]
    [Description("Show descriptive statistics (N, Mean, SD, Median, etc.) in results")]
    public bool ShowDescriptiveStatistics { get; set; } = true;

    /// <summary>
    ///     Show effect sizes block in results.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Effect Sizes")]
    [Description("Show effect sizes (Cohen's d, Hedges' g, r, etc.) in results")]
    public bool ShowEffectSizes { get; set; } = true;

    /// <summary>
    ///     Show confidence interval block in results.
    /// </summary>
    [Category("Output")]
    [Display(Name = "Confidence Interval")]
    [Description("Show confidence interval for the mean difference / median difference")]
    public bool ShowConfidenceInterval { get; set; } = true;

    /// <summary>
    ///     Show omnibus diagnostic summary at the top of results.
    /// </summary>
    [Display(Name = "Omnibus Summary")]
    [Description("Traffic-light summary of all assumption checks")]
    public bool ShowOmnibusSummary { get; set; } = true;

    /// <summary>
    ///     Show APA-formatted results string.
    /// </summary>
    [Display(Name = "APA Format")]
    [Description("Generate APA-formatted results string")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>
    ///     Show Q-Q plot in results.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show QQ-Plot")]
    [Description("Add Q-Q plot as child element")]
    public bool ShowQQPlot { get; set; } = true;

    /// <summary>
    ///     Show Box-Cox plot in results.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Box-Cox Plot")]
    [Description("Add Box-Cox transformation plot as child element")]
    public bool ShowBoxCoxPlot { get; set; } = true;

    /// <summary>
    ///     Show bar chart with means ± error bars and 95% CI.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Bar Chart")]
    [Description("Bar chart of group means with error bars and 95% CI")]
    public bool ShowBarChart { get; set; } = true;

    /// <summary>
    ///     Show group box plot comparison.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Group Box Plot")]
    [Description("Side-by-side box plots comparing groups")]
    public bool ShowGroupBoxPlot { get; set; } = true;

    /// <summary>
    ///     Show histogram with normal curve overlay per group.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Histogram")]
    [Description("Histogram per group with normal curve overlay")]
    public bool ShowHistogramNormal { get; set; } = true;

    /// <summary>
    ///     Show effect size plot (forest plot style).
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Effect Size Plot")]
    [Description("Forest-plot style effect size with CI")]
    public bool ShowEffectSizePlot { get; set; } = true;

    /// <summary>
    ///     Show mean difference plot with confidence interval.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Mean Difference Plot")]
    [Description("Mean difference with confidence interval")]
    public bool ShowMeanDifferencePlot { get; set; } = true;

    /// <summary>
    ///     Backing field for ShowBeforeAfterPlot.
    /// </summary>
    private bool _showBeforeAfterPlot = true;

    /// <summary>
    ///     Backing field for ShowDifferencePlot.
    /// </summary>
    private bool _showDifferencePlot = true;

    /// <summary>
    ///     Show ECDF plot per group.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show ECDF Plot")]
    [Description("Empirical cumulative distribution function per group")]
    public bool ShowECDFPlot { get; set; } = true;

    /// <summary>
    ///     Show rank distribution per group (for nonparametric tests).
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Rank Distribution")]
    [Description("Rank distribution histogram per group (nonparametric)")]
    public bool ShowRankDistribution { get; set; } = true;

    /// <summary>
    ///     Show Raincloud plot (violin + box + jitter).
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Raincloud Plot")]
    [Description("Violin + box + jitter combined plot")]
    public bool ShowRaincloudPlot { get; set; } = true;

    /// <summary>
    ///     Show power curve as function of sample size.
    /// </summary>
    [Category("Visualization")]
    [Display(Name = "Show Power Curve")]
    [Description("Post-hoc power as function of effect size")]
    public bool ShowPowerCurve { get; set; } = true;

    /// <summary>
    ///     Output option flags for the analysis result.
    /// </summary>
    public TTestOutputOptions OutputOptions { get; set; } = new TTestOutputOptions();

    IPresentationOptions IPresentationOptionsSource.ExportOptions()
    {
        return ToOutputOptions();
    }

    void IPresentationOptionsSource.ImportOptions(IPresentationOptions options)
    {
        // Options of any other type are ignored without notice, and all flags keep their values.
        if (options is TTestOutputOptions p) ApplyOutputOptions(p);
    }

    /// <summary>
    ///     Map the high-level t-test options to the reusable output contract.
    /// </summary>
    public TTestOutputOptions ToOutputOptions()
    {
        // Values are read through the Paired-aware getters. An unpaired parameter therefore
        // exports Hidden for both paired plots and false for PerformFTest, whatever is stored.
        // NormalityTests is always a fresh default, and only this subset of flags is carried; plot
        // flags such as ShowBarChart and ShowRaincloudPlot are not part of the contract.
        // ShowEstimationPlot falls back to true when OutputOptions is null.
        return new TTestOutputOptions
        {
            BeforeAfterPlot = ShowBeforeAfterPlot ? BlockVisibility.Visible : BlockVisibility.Hidden,
            DifferencePlot  = ShowDifferencePlot  ? BlockVisibility.Visible : BlockVisibility.Hidden,
            NormalityTests  = new NormalityTestsOutputOptions(),
            ShowEstimationPlot = OutputOptions?.ShowEstimationPlot ?? true,
            ShowQQPlot = ShowQQPlot,
            PerformFTest = PerformFTest,
            PerformTOST = PerformTOST,
            PerformNormalDistributionTests = PerformNormalDistributionTests,
            PerformVarianceTests = PerformVarianceTests,
            PerformBayesian = PerformBayesian,
            PerformPermutation = PerformPermutation,
            PerformYuen = PerformYuen,
            UsePrattMethod = UsePrattMethod,
            ComputeCIMedianOfDifferences = ComputeCIMedianOfDifferences,
            ComputeCIDiffBetweenMedians = ComputeCIDiffBetweenMedians,
            ComputeModelComparisonAIC = ComputeModelComparisonAIC,
            ShowInfluenceDiagnostics = ShowInfluenceDiagnostics,
            ShowOmnibusSummary = ShowOmnibusSummary,
            ShowAPAFormat = ShowAPAFormat,
            ShowReproductionCode = ShowReproductionCode
        };
    }

    /// <summary>
    ///     Apply reusable output options back onto the legacy t-test flags.
    /// </summary>
    public void ApplyOutputOptions(TTestOutputOptions options)
    {
        // A null argument leaves every flag unchanged.
        if (options is null)
        {
            return;
        }

        // Any visibility other than Hidden turns the plot on. These two setters and PerformFTest
        // depend on the current Paired value, and pairing itself is not carried by the options.
        // Apply them after Paired is set, or while unpaired the plot choices are dropped and an
        // F-test import of true is lost when paired.
        ShowBeforeAfterPlot = options.BeforeAfterPlot != BlockVisibility.Hidden;
        ShowDifferencePlot = options.DifferencePlot != BlockVisibility.Hidden;

        // Creates OutputOptions when it is null so the estimation-plot and Q-Q settings have
        // somewhere to go.
        var outputOptions = OutputOptions ?? (OutputOptions = new TTestOutputOptions());
        outputOptions.ShowEstimationPlot = options.ShowEstimationPlot;

        // The Q-Q choice is kept in two places, the nested options and ShowQQPlot, and both are
        // updated together.
        outputOptions.ShowQQPlot = options.ShowQQPlot;
        ShowQQPlot = options.ShowQQPlot;
        PerformFTest = options.PerformFTest;
        PerformTOST = options.PerformTOST;
        PerformNormalDistributionTests = options.PerformNormalDistributionTests;
        PerformVarianceTests = options.PerformVarianceTests;
        PerformBayesian = options.PerformBayesian;
        PerformPermutation = options.PerformPermutation;
        PerformYuen = options.PerformYuen;
        UsePrattMethod = options.UsePrattMethod;
        ComputeCIMedianOfDifferences = options.ComputeCIMedianOfDifferences;
        ComputeCIDiffBetweenMedians = options.ComputeCIDiffBetweenMedians;
        ComputeModelComparisonAIC = options.ComputeModelComparisonAIC;
        ShowInfluenceDiagnostics = options.ShowInfluenceDiagnostics;
        ShowOmnibusSummary = options.ShowOmnibusSummary;
        ShowAPAFormat = options.ShowAPAFormat;
        ShowReproductionCode = options.ShowReproductionCode;
    }
}
