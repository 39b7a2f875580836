/*
 * Holds the settings for one one-way analysis of variance run: column selection, assumption flags,
 * significance and confidence levels, post-hoc choices and output switches. Attributes group and
 * label them for a property grid. Two observable assumption flags drive the derived AnovaType
 * through generated change hooks, so toggling either one re-chooses between classic ANOVA, Welch
 * and Kruskal-Wallis and notifies listeners. The constructor reads the decimal-place preference
 * once. ExportOptions and ImportOptions move ten flags between this object and a
 * OneWayAnovaOutputOptions instance that both sides then share by reference.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.Recoding;
using Dortetro.Analysis.VarianceTests;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;

namespace Dortetro.Analysis.OneWayAnova
{
    public partial class OneWayAnovaParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
    {

        /// <summary>
        /// Read in the constructor to seed RoundTo, so the service passed in must be non-null
        /// there.
        /// </summary>
        private readonly PreferencesService _preferencesService;

        /// <summary>
        /// The source generator turns this field into an AssumeNormalDistribution property. When
        /// the value actually changes, its setter calls OnAssumeNormalDistributionChanged, which
        /// recomputes AnovaType.
        /// </summary>
        [ObservableProperty]
        private bool _assumeNormalDistribution;

        /// <summary>
        /// Same generated pattern as the flag above. This flag only affects the chosen test while
        /// normality is assumed; without normality, Kruskal-Wallis wins regardless.
        /// </summary>
        [ObservableProperty]
        private bool _assumeEqualVariances;

        [Display(Name = "AnalysisType", Description = "OneWay_Properties_Dlg_AnalysisType")]
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.OneWayAnova;

        [Browsable(false)]
        [WizardSlot(WizardSlot.Y)]
        public List<string> AllNumericNames { get; set; } = new List<string>();

        [Browsable(false)]
        [WizardSlot(WizardSlot.X)]
        public List<string> AllCategoricalNames { get; set; } = new List<string>();

        /// <summary>
        /// Expressed in percent (95.0), unlike Alpha and FDRDiscoveryLevel, which are fractions
        /// (0.05). Code that reads these values must not mix the two scales.
        /// </summary>
        [Category("Confidence")]
        [Display(Name = "Confidence Level (%)")]
        [Description("Confidence level for CI (90, 95, or 99)")]
        public double ConfidenceLevel { get; set; } = 95.0;

        [Category("Confidence")]
        [Display(Name = "CI for Effect Size")]
        [Description("Compute 90% CI for η² via noncentrality parameter")]
        public bool ComputeEffectSizeCI { get; set; } = true;

        [Category("Post-hoc")]
        [Display(Name = "Post-hoc Power Analysis")]
        [Description("Compute observed power for each effect")]
        public bool PerformPowerAnalysis { get; set; } = true;

        [Category("Post-hoc")]
        [Display(Name = "Dunnett Control Group")]
        [Description("Name of the control group for Dunnett's test (first group if empty)")]
        public string DunnettControlGroup { get; set; } = "";

        [Category("Output")]
        [Display(Name = "Compact Letter Display")]
        [Description("Show CLD grouping letters")]
        public bool ShowCLD { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Descriptive Statistics")]
        [Description("Show N, Mean, SD, SE, CI, Min, Max per group")]
        public bool ShowDescriptives { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Show All Effect Sizes")]
        [Description("Show η², ω², ε², Cohen's f (otherwise only η²)")]
        public bool ShowAllEffectSizes { get; set; } = true;

        [Category("Post-hoc")]
        [DisplayName("FDR Discovery Level (Q)")]
        public double FDRDiscoveryLevel { get; set; } = 0.05;

        [Category("Output")]
        [Display(Name = "Omnibus Summary")]
        [Description("Traffic-light summary of all assumption checks")]
        public bool ShowOmnibusSummary { get; set; } = true;

        [Category("Options")]
        [Display(Name = "Permutation Count")]
        [Description("Number of permutations (default 10000)")]
        public int PermutationN { get; set; } = 10000;

        [Browsable(false)]
        public List<PlannedContrast> PlannedContrasts { get; set; } = new List<PlannedContrast>();

        [Category("Post-hoc")]
        [Display(Name = "Show Adjusted P-Values")]
        [Description("Report adjusted p-values in post-hoc output")]
        public bool ShowAdjustedPValues { get; set; } = true;

        [Category("Output")]
        [Display(Name = "P-Value Decimal Digits")]
        [Description("Number of decimal digits for p-value output")]
        public int PValueDecimalDigitCount { get; set; } = 6;

        /// <summary>Cap bracket overlay at this many groups. The line count is k·(k−1)/2, so 8 groups = 28 brackets — unreadable. Suppressed plots show a hint instead.</summary>
        [Category("Post-hoc")]
        [Display(Name = "Max. groups for brackets")]
        [Description("Bracket overlay is suppressed when the means plot has more than this many groups (k·(k−1)/2 pairs grow quadratically — 8 groups = 28 brackets). A hint is shown on the plot when suppressed.")]
        public int BracketMaxGroups { get; set; } = 6;

        public List<PostHocKey> ExtraPostHoc { get; set; } = new List<PostHocKey>();

        [Category("Advanced")]
        [Display(Name = "Bootstrap Samples")]
        [Description("Number of bootstrap resamples")]
        public int BootstrapSamples { get; set; } = 2000;

        /// <summary>
        /// Percent per tail, so 20.0 trims 20% from each end, which removes 40% of a group's values
        /// in total.
        /// </summary>
        [Category("Advanced")]
        [Display(Name = "Trim Percentage")]
        [Description("Percentage to trim from each tail (default 20%)")]
        public double TrimPercentage { get; set; } = 20.0;

        /// <summary>
        /// Holds the instance that ExportOptions fills and returns. ImportOptions replaces it with
        /// the caller's object, so both sides work on one shared instance rather than a copy.
        /// </summary>
        public OneWayAnovaOutputOptions OutputOptions { get; set; } = new OneWayAnovaOutputOptions();

        /// <summary>
        /// The assignments below run in order, and the generated hooks fire on each real change.
        /// AssumeNormalDistribution going false→true calls CheckAnovaType while
        /// AssumeEqualVariances is still false, which gives WelchAnova. AssumeEqualVariances going
        /// false→true then recomputes to Anova, so a new instance starts with AnovaType Anova.
        /// </summary>
        public OneWayAnovaParameter(PreferencesService preferencesService)
        {
            _preferencesService = preferencesService;
            AnalysisType = AllAnalysisTypes.OneWayAnova;
            Alpha = 0.05;
            AssumeNormalDistribution = true;
            AssumeEqualVariances = true;
            PerformNormalDistributionTests = true;
            PerformVarianceTests = true;
            // Taken once at construction, so a later change to the DecimalPlaces preference does
            // not by itself reach an existing parameter object.
            RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
        }

        /// <summary>
        /// Maps the two assumption flags to a test type. Normality false gives Kruskal-Wallis
        /// whatever the variance flag says; normality with equal variances gives Anova; normality
        /// with unequal variances gives WelchAnova. The three conditions are mutually exclusive and
        /// cover all four flag combinations, so AnovaType is reassigned on every call.
        /// </summary>
        private void CheckAnovaType()
        {
            if(!AssumeNormalDistribution)
                AnovaType = OneWayAnovaTypes.KruskalWallisTest;

            if (AssumeNormalDistribution && AssumeEqualVariances)
                AnovaType = OneWayAnovaTypes.Anova;
            
            if (AssumeNormalDistribution && !AssumeEqualVariances)
                AnovaType = OneWayAnovaTypes.WelchAnova;

            // AnovaType is a plain auto-property without change notification, so this explicit
            // call is what lets bound views refresh the read-only value after either flag changes.
            OnPropertyChanged(nameof(AnovaType));
        }

        /// <summary>
        /// The value argument goes unused because CheckAnovaType reads both flags directly, which
        /// also keeps the two hooks interchangeable.
        /// </summary>
        partial void OnAssumeNormalDistributionChanged(bool value) => CheckAnovaType();

        partial void OnAssumeEqualVariancesChanged(bool value) => CheckAnovaType();

        // Data definition
        public string TableName { get; set; }
        public uint RoundTo { get; set; }
        public List<string> ColumnReferences { get; set; }
        [Browsable(false)]
        [WizardSlot(WizardSlot.Y)]
        public string NumericColumnName { get; set; }

        [Browsable(false)]
        [WizardSlot(WizardSlot.X)]
        public string CategoricalColumnName { get; set; }
        public double[] NumericVector { get; set; }
        public string[] Categories { get; set; }

        [Browsable(false)]
        public IReadOnlyList<string> GroupOrder { get; set; }

        [Browsable(false)]
        public CategoryRecoding CategoryRecoding { get; set; }

        /// <summary>
        /// Has no initializer; the constructor sets it to 0.05, a fraction rather than a percent.
        /// </summary>
        [Display(Name = "Alpha", Description = "OneWay_Properties_Dlg_Alpha")]
        public double Alpha { get; set; }
        public bool PerformNormalDistributionTests { get; set; }
        public bool PerformVarianceTests { get; set; }
        /// <summary>
        /// Neither an initializer nor the constructor sets this, so it starts at the enum's zero
        /// value.
        /// </summary>
        public FollowUpTestTypes PerformFollowUpTest { get; set; }
        [Category("Distribution")]
        [Display(Name = "Lognormal (Log10 Transform)")]
        [Description("Log10-transform data before ANOVA. Results reported as geometric mean ratios.")]
        public bool UseLogTransform { get; set; } = false;

        [Category("Post-hoc")]
        [Display(Name = "Trend Analysis")]
        [Description("Compute polynomial contrasts (Linear/Quadratic/Cubic) for ordinal factors")]
        public bool PerformTrendAnalysis { get; set; } = false;
        /// <summary>
        /// Derived rather than entered: the grid shows it read-only, and CheckAnovaType overwrites
        /// it whenever an assumption flag changes. A direct assignment therefore lasts only until
        /// the next flag change.
        /// </summary>
        [ReadOnly(true)]
        [Display(Name = "Anova Type")]
        public OneWayAnovaTypes AnovaType { get; set; }

        [Category("Post-hoc")]
        [DisplayName("Preferred Post-hoc Test")]
        [Description("Run only this specific post-hoc test (None = run all available)")]
        public PreferredPostHocTest PreferredPostHoc { get; set; } = PreferredPostHocTest.None;

        [Category("Post-hoc")]
        [DisplayName("FDR Correction")]
        [Description("False Discovery Rate correction for pairwise comparisons")]
        public FDRCorrectionType FDRCorrection { get; set; } = FDRCorrectionType.None;

        [Category("Options")]
        [DisplayName("Model Comparison (AIC)")]
        [Description("Compare Standard ANOVA, Welch, and Kruskal-Wallis by AIC")]
        public bool PerformModelComparisonAIC { get; set; } = false;

        [Category("Output")]
        [DisplayName("P-Value Style")]
        [Description("GP = stars (***), Numeric = exact values")]
        public PValueStyleType PValueStyle { get; set; } = PValueStyleType.GP;

        [Category("Output")]
        [Display(Name = "R/Python Code")]
        [Description("Generate R and Python code to reproduce the analysis")]
        public bool ShowReproductionCode { get; set; } = false;

        [Category("Options")]
        [Display(Name = "Bayesian F-Test (BF₁₀)")]
        [Description("Compute JZS Bayes Factor for ANOVA")]
        public bool PerformBayesian { get; set; } = false;

        [Category("Options")]
        [Display(Name = "Permutation F-Test")]
        [Description("Distribution-free F-test via permutations")]
        public bool PerformPermutationF { get; set; } = false;

        [Category("Post-hoc")]
        [Display(Name = "Swap Direction")]
        [Description("Swap group comparison direction in post-hoc tests")]
        public bool PostHocSwapDirection { get; set; } = false;

        [Category("Post-hoc")]
        [Display(Name = "Show Differences Plot")]
        [Description("Show mean differences plot for post-hoc comparisons")]
        public bool ShowPostHocDifferencesPlot { get; set; } = false;

        [Category("Post-hoc")]
        [Display(Name = "Show Confidence Intervals")]
        [Description("Show confidence interval plot for post-hoc comparisons")]
        public bool ShowPostHocCIPlot { get; set; } = false;

        [Category("Output")]
        [Display(Name = "Goodness of Fit")]
        [Description("Show goodness of fit statistics (R², AIC)")]
        public bool ShowGoodnessOfFit { get; set; } = false;

        [Category("Post-hoc")]
        [Display(Name = "Include non-significant pairs in brackets")]
        [Description("When enabled, every pairwise comparison gets a bracket on the means plot; non-significant pairs are labelled \"–\". Default off — only significant pairs are drawn.")]
        public bool IncludeNonSignificantBrackets { get; set; } = false;

        [Category("Diagnostics")]
        [Display(Name = "Outlier Detection (Cook's D)")]
        [Description("Flag influential observations using Cook's Distance")]
        public bool ComputeOutlierDetection { get; set; } = false;

        [Category("Advanced")]
        [Display(Name = "Bootstrap CI")]
        [Description("Compute bootstrap confidence intervals for group means (non-parametric)")]
        public bool ComputeBootstrapCI { get; set; } = false;

        [Category("Advanced")]
        [Display(Name = "Jonckheere-Terpstra Trend Test")]
        [Description("Test for monotonic trend across ordered groups (non-parametric)")]
        public bool PerformJonckheereTest { get; set; } = false;

        [Category("Post-hoc")]
        [Display(Name = "Steel-Dwass Test")]
        [Description("Non-parametric all-pairs comparison (robust alternative to Dunn's test)")]
        public bool PerformSteelDwassTest { get; set; } = false;

        [Category("Advanced")]
        [Display(Name = "Trimmed Means ANOVA")]
        [Description("Robust ANOVA using trimmed means (like Yuen's test for k>2 groups)")]
        public bool PerformTrimmedMeansAnova { get; set; } = false;

        [Category("Bayesian")]
        [Display(Name = "Bayesian Post-Hoc")]
        [Description("Compute Bayes Factor for each pairwise comparison")]
        public bool PerformBayesianPostHoc { get; set; } = false;

        [Category("Output")]
        [Display(Name = "Prediction Intervals")]
        [Description("Prediction interval for a new observation from each group")]
        public bool ShowPredictionIntervals { get; set; } = false;

        [Category("Post-hoc")]
        [Display(Name = "Dunnett T3 Test")]
        [Description("Pairwise comparisons robust to unequal variances and sample sizes (same as Games-Howell)")]
        public bool PerformDunnettT3 { get; set; } = false;

        /// <summary>
        /// Pushes ten of this object's settings onto OutputOptions and returns that same instance,
        /// not a copy. Settings such as ShowCLD, ShowDescriptives or the post-hoc choices are not
        /// transferred by this method.
        /// </summary>
        public IPresentationOptions ExportOptions()
        {
            OutputOptions.PerformNormalDistributionTests = PerformNormalDistributionTests;
            OutputOptions.PerformVarianceTests = PerformVarianceTests;
            OutputOptions.UseLogTransform = UseLogTransform;
            OutputOptions.ComputeEffectSizeCI = ComputeEffectSizeCI;
            OutputOptions.PerformPowerAnalysis = PerformPowerAnalysis;
            OutputOptions.PerformBayesian = PerformBayesian;
            OutputOptions.PerformModelComparisonAIC = PerformModelComparisonAIC;
            OutputOptions.PerformPermutationF = PerformPermutationF;
            OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
            OutputOptions.ShowReproductionCode = ShowReproductionCode;
            return OutputOptions;
        }

        /// <summary>
        /// Mirrors ExportOptions over the same ten flags. Any other options type, and null, fails
        /// the pattern match and returns with every setting unchanged.
        /// </summary>
        public void ImportOptions(IPresentationOptions options)
        {
            if (options is not OneWayAnovaOutputOptions o) return;
            // Adopts the caller's instance before copying values, so the next ExportOptions call
            // writes into that very object.
            OutputOptions = o;
            PerformNormalDistributionTests = o.PerformNormalDistributionTests;
            PerformVarianceTests = o.PerformVarianceTests;
            UseLogTransform = o.UseLogTransform;
            ComputeEffectSizeCI = o.ComputeEffectSizeCI;
            PerformPowerAnalysis = o.PerformPowerAnalysis;
            PerformBayesian = o.PerformBayesian;
            PerformModelComparisonAIC = o.PerformModelComparisonAIC;
            PerformPermutationF = o.PerformPermutationF;
            ShowOmnibusSummary = o.ShowOmnibusSummary;
            ShowReproductionCode = o.ShowReproductionCode;
        }
    }
}
