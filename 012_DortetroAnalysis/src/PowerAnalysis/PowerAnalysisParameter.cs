/*
 * Holds the inputs for a power analysis as plain properties. Each property's initialiser gives it
 * a starting value. Attributes from System.ComponentModel and DataAnnotations supply display
 * names, categories, descriptions and read-only or hidden flags that a property editor can read.
 * Ten output flags exist twice, here and on the OutputOptions object. ExportOptions pushes those
 * ten flags into that object, and ImportOptions adopts a given object and pulls its flags back.
 * Until ExportOptions runs, the options object keeps whatever flag values it last received.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.PowerAnalysis
{
    /// <summary>
    /// Power Analysis input parameters (standalone analysis - no dataset required)
    /// </summary>
    public partial class PowerAnalysisParameter : ObservableObject, IAnalysisParameter, Output.Options.IPresentationOptionsSource
    {
        /// <summary>
        /// ReadOnly(true) lets an editor show this value without allowing edits, but code can still
        /// assign it. There is no initialiser, so it is null until set.
        /// </summary>
        [ReadOnly(true)]
        public string TableName { get; set; }

        /// <summary>
        /// Browsable(false) hides this list from property editors. It has no initialiser, so it
        /// stays null unless a caller assigns one.
        /// </summary>
        [Browsable(false)]
        public List<string> ColumnReferences { get; set; }

        /// <summary>
        /// Fixed to PowerAnalysis by the initialiser and marked read-only, so editors show it but
        /// do not offer it for change.
        /// </summary>
        [ReadOnly(true)]
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.PowerAnalysis;

        /// <summary>
        /// Has no initialiser of its own; the constructor is the only place in this type that sets
        /// it.
        /// </summary>
        public uint RoundTo { get; set; }

        // ── Test type selector ─────────────────────────────────────────────────

        [Display(Name = "Test Type")]
        public PowerTestType TestType { get; set; } = PowerTestType.TwoSampleT;

        // ── Input parameters ───────────────────────────────────────────────────

        [Display(Name = "Effect Size (Cohen's d / f / w / r)")]
        public double EffectSize { get; set; } = 0.5;

        /// <summary>
        /// The starting value is 0.05. The Compromise ratio and NComparisons are described in terms
        /// of this value.
        /// </summary>
        [Display(Name = "Alpha (significance level)")]
        public double Alpha { get; set; } = 0.05;

        /// <summary>
        /// Held as a fraction, so the starting value 0.8 means 80 percent.
        /// </summary>
        [Display(Name = "Power (1−β)")]
        public double Power { get; set; } = 0.8;

        /// <summary>
        /// Per group, as the display name says. The starting value is 30.
        /// </summary>
        [Display(Name = "Sample Size per Group (n)")]
        public int SampleSize { get; set; } = 30;

        /// <summary>
        /// Has no initialiser, so it starts as the PowerSolveFor member whose underlying value is
        /// zero.
        /// </summary>
        [Display(Name = "Solve For")]
        public PowerSolveFor SolveFor { get; set; }

        // ── Extra parameters ───────────────────────────────────────────────────

        [Display(Name = "Number of Groups (ANOVA)")]
        public int NGroups { get; set; } = 3;

        /// <summary>
        /// The starting value is 2. NTestedPredictors and NTotalPredictors further down are
        /// separate properties with their own starting values, 1 and 5.
        /// </summary>
        [Display(Name = "Number of Predictors (Regression)")]
        public int NPredictors { get; set; } = 2;

        /// <summary>
        /// The starting value is 1.
        /// </summary>
        [Display(Name = "Degrees of Freedom (Chi²)")]
        public int DfChiSquared { get; set; } = 1;

        /// <summary>
        /// Starts true. No other property in this type reads it.
        /// </summary>
        [Display(Name = "Two-Tailed")]
        public bool TwoTailed { get; set; } = true;

        // ── β/α ratio for compromise analysis ──────────────────────────
        [Category("Compromise")]
        [Display(Name = "β/α Ratio"), Description("Ratio of Type II to Type I error probability. β = ratio × α. G*Power default = 1.")]
        public double BetaAlphaRatio { get; set; } = 1.0;

        // ── Repeated Measures ANOVA parameters ──────────────────────────
        [Display(Name = "Number of Measurements (RM)"), Description("Number of repeated measurements per subject")]
        public int NMeasurements { get; set; } = 3;

        /// <summary>
        /// The display name describes this as a correlation between 0 and 1. The starting value is
        /// 0.5; nothing in this type clamps it.
        /// </summary>
        [Display(Name = "Correlation between Measurements (RM)"), Description("Average correlation between repeated measurements (0-1)")]
        public double RMCorrelation { get; set; } = 0.5;

        /// <summary>
        /// The starting value 1.0 is the value the description ties to sphericity being met.
        /// </summary>
        [Display(Name = "Sphericity Epsilon (RM)"), Description("Greenhouse-Geisser epsilon (1.0 = sphericity met)")]
        public double RMEpsilon { get; set; } = 1.0;

        // ── Logistic Regression parameters ──────────────────────────────
        [Display(Name = "Odds Ratio (Logistic)"), Description("Expected Odds Ratio for logistic regression")]
        public double OddsRatio { get; set; } = 2.0;

        /// <summary>
        /// A baseline probability. The starting value is 0.5, and this type does not check the 0 to
        /// 1 range given in the description.
        /// </summary>
        [Display(Name = "Event Rate (P0)"), Description("Baseline probability of the event (0-1)")]
        public double EventRate { get; set; } = 0.5;

        // ── Survival (Log-Rank) parameters ──────────────────────────────
        [Display(Name = "Hazard Ratio (Survival)"), Description("Expected Hazard Ratio for survival analysis")]
        public double HazardRatio { get; set; } = 2.0;

        /// <summary>
        /// The starting value is 0.5, the same as EventRate, but the two are separate properties.
        /// </summary>
        [Display(Name = "Proportion Event (Survival)"), Description("Expected proportion experiencing the event")]
        public double EventProportion { get; set; } = 0.5;

        // ── McNemar Test parameters ──────────────────────────────
        [Display(Name = "Discordant Proportion (McNemar)"), Description("Expected proportion of discordant pairs")]
        public double DiscordantProportion { get; set; } = 0.30;

        // ── Equivalence (TOST) parameters ───────────────────────────────
        [Display(Name = "Equivalence Margin (TOST)"), Description("Margin δ for equivalence testing")]
        public double EquivalenceMargin { get; set; } = 0.5;

        // ── Sample size table options ───────────────────────────────────
        [Display(Name = "Generate Sample Size Table"), Description("Show N required for Power 0.80, 0.90, 0.95 at different effect sizes")]
        public bool GenerateSampleSizeTable { get; set; } = true;

        // ── Proportion test parameters ──────────────────────────────────
        [Category("Proportion Test")]
        [Display(Name = "Proportion 1 (P₁)"), Description("Baseline proportion for proportion test")]
        public double ProportionP1 { get; set; } = 0.50;

        /// <summary>
        /// With the starting values P1 = 0.50 and P2 = 0.65, the two proportions differ by 0.15.
        /// </summary>
        [Category("Proportion Test")]
        [Display(Name = "Proportion 2 (P₂)"), Description("Alternative proportion for proportion test")]
        public double ProportionP2 { get; set; } = 0.65;

        // ── Poisson rate parameters ─────────────────────────────────────
        [Category("Poisson Rate")]
        [Display(Name = "Rate Ratio"), Description("Expected rate ratio (λ₁/λ₂) for Poisson test")]
        public double RateRatio { get; set; } = 2.0;

        /// <summary>
        /// The starting value is 1.0, the same as ExposureTime.
        /// </summary>
        [Category("Poisson Rate")]
        [Display(Name = "Baseline Rate"), Description("Baseline Poisson rate (events per unit time)")]
        public double BaselineRate { get; set; } = 1.0;

        /// <summary>
        /// The starting value is 1.0.
        /// </summary>
        [Category("Poisson Rate")]
        [Display(Name = "Exposure Time"), Description("Follow-up time per subject")]
        public double ExposureTime { get; set; } = 1.0;

        // ── ICC parameters ──────────────────────────────────────────────
        [Category("ICC")]
        [Display(Name = "Expected ICC"), Description("Expected intraclass correlation coefficient")]
        public double ExpectedICC { get; set; } = 0.70;

        /// <summary>
        /// Starts at 0.40, below the ExpectedICC starting value of 0.70, so the default case
        /// compares 0.70 against 0.40.
        /// </summary>
        [Category("ICC")]
        [Display(Name = "ICC₀ (null hypothesis)"), Description("Null hypothesis ICC value")]
        public double ICC0 { get; set; } = 0.40;

        /// <summary>
        /// The starting value is 3, the same as NGroups and NMeasurements, but each is a separate
        /// property.
        /// </summary>
        [Category("ICC")]
        [Display(Name = "Number of Raters"), Description("Number of raters/measurements per subject")]
        public int NRaters { get; set; } = 3;

        // ── Non-Inferiority margin ──────────────────────────────────────
        [Category("Non-Inferiority")]
        [Display(Name = "Non-Inferiority Margin (Δ)"), Description("Non-inferiority margin in SD units")]
        public double NIMargin { get; set; } = 0.5;

        /// <summary>
        /// Has no initialiser, so it starts at 0.0.
        /// </summary>
        [Category("Non-Inferiority")]
        [Display(Name = "Expected Difference"), Description("Expected true difference between groups")]
        public double ExpectedDifference { get; set; }

        // ── Two-Way ANOVA parameters ────────────────────────────────────
        [Category("Two-Way ANOVA")]
        [Display(Name = "Number of Rows (factor A levels)"), Description("Number of levels of factor A")]
        public int NRows { get; set; } = 2;

        /// <summary>
        /// With both NRows and NCols at 2 by default, the layout starts as 2 × 2.
        /// </summary>
        [Category("Two-Way ANOVA")]
        [Display(Name = "Number of Columns (factor B levels)"), Description("Number of levels of factor B")]
        public int NCols { get; set; } = 2;

        // ── MANOVA ──────────────────────────────────────────────────────
        [Category("MANOVA")]
        [Display(Name = "Number of Response Variables"), Description("Number of dependent variables in MANOVA")]
        public int NResponseVars { get; set; } = 2;

        // ── ANCOVA ──────────────────────────────────────────────────────
        [Category("ANCOVA")]
        [Display(Name = "Number of Covariates"), Description("Number of covariates in ANCOVA")]
        public int NCovariates { get; set; } = 1;

        // ── Multiple Regression R² ──────────────────────────────────────
        [Category("Multiple Regression")]
        [Display(Name = "Number of Tested Predictors"), Description("Number of predictors tested in the R² increase model")]
        public int NTestedPredictors { get; set; } = 1;

        /// <summary>
        /// The starting value is 5, while NTestedPredictors starts at 1.
        /// </summary>
        [Category("Multiple Regression")]
        [Display(Name = "Total Number of Predictors"), Description("Total number of predictors in the full model")]
        public int NTotalPredictors { get; set; } = 5;

        // ── Multinomial parameters ──────────────────────────────────────
        [Category("Multinomial")]
        [Display(Name = "Number of Categories"), Description("Number of categories for multinomial goodness of fit")]
        public int NCategories { get; set; } = 4;

        // ── Generic t/z with arbitrary noncentrality ────────────────────
        [Category("Generic Test")]
        [Display(Name = "Noncentrality Parameter"), Description("Direct noncentrality parameter for generic tests")]
        public double Noncentrality { get; set; } = 1.0;

        /// <summary>
        /// With GenericDf1 = 1 and GenericDf2 = 50 by default, the generic test starts with 1 and
        /// 50 degrees of freedom.
        /// </summary>
        [Category("Generic Test")]
        [Display(Name = "Numerator df"), Description("Numerator degrees of freedom for generic tests")]
        public int GenericDf1 { get; set; } = 1;

        /// <summary>
        /// The starting value is 50.
        /// </summary>
        [Category("Generic Test")]
        [Display(Name = "Denominator df"), Description("Denominator degrees of freedom for generic tests")]
        public int GenericDf2 { get; set; } = 50;

        // ── Dependent Correlations ──────────────────────────────────────
        [Category("Dependent Correlations")]
        [Display(Name = "Correlation r₁₂"), Description("Correlation between variables 1 and 2")]
        public double CorrelationR12 { get; set; } = 0.50;

        /// <summary>
        /// The three correlations r₁₂, r₁₃ and r₂₃ start at 0.50, 0.30 and 0.40. They are
        /// independent properties, and this type does not check them against each other.
        /// </summary>
        [Category("Dependent Correlations")]
        [Display(Name = "Correlation r₁₃"), Description("Correlation between variables 1 and 3")]
        public double CorrelationR13 { get; set; } = 0.30;

        /// <summary>
        /// The starting value is 0.40.
        /// </summary>
        [Category("Dependent Correlations")]
        [Display(Name = "Correlation r₂₃"), Description("Correlation between variables 2 and 3")]
        public double CorrelationR23 { get; set; } = 0.40;

        // ── Crossover design ────────────────────────────────────────────
        [Category("Crossover")]
        [Display(Name = "Period Correlation"), Description("Correlation between crossover periods")]
        public double PeriodCorrelation { get; set; } = 0.5;

        /// <summary>
        /// Has no initialiser, so it starts at 0.0.
        /// </summary>
        [Category("Crossover")]
        [Display(Name = "Carryover Effect"), Description("Expected carryover effect size")]
        public double CarryoverEffect { get; set; }

        // ── Extension features ────────────────────────────────────────────
        [Category("Features")]
        [Display(Name = "Prior Mean (ES)"), Description("Prior mean for effect size (Bayesian assurance)")]
        public double PriorMeanES { get; set; } = 0.5;

        /// <summary>
        /// Pairs with PriorMeanES. The starting prior is a mean of 0.5 and an SD of 0.15.
        /// </summary>
        [Category("Features")]
        [Display(Name = "Prior SD (ES)"), Description("Prior SD for effect size (Bayesian assurance)")]
        public double PriorSDES { get; set; } = 0.15;

        /// <summary>
        /// One of the ten flags that ExportOptions and ImportOptions copy to and from
        /// OutputOptions.
        /// </summary>
        [Category("Features")]
        [Display(Name = "Sensitivity Curve"), Description("Generate sensitivity curve (ES vs Power at fixed N)")]
        public bool GenerateSensitivityCurve { get; set; } = true;

        /// <summary>
        /// The starting value is 0.2. ComputePrecisionBasedN starts false.
        /// </summary>
        [Category("Features")]
        [Display(Name = "Desired CI Half-Width"), Description("Target confidence interval half-width")]
        public double DesiredCIHalfWidth { get; set; } = 0.2;

        /// <summary>
        /// The description defines this as n₂/n₁. For example, 2.0 with n₁ = 30 describes n₂ = 60,
        /// and the starting value 1.0 gives equal groups.
        /// </summary>
        [Category("Features")]
        [Display(Name = "Allocation Ratio"), Description("n₂/n₁ allocation ratio (1.0 = equal groups)")]
        public double AllocationRatio { get; set; } = 1.0;

        /// <summary>
        /// This flag and the three other Output flags nearby are among the ten that ExportOptions
        /// and ImportOptions synchronise.
        /// </summary>
        [Category("Output")]
        [Display(Name = "Effect Size Conversions"), Description("Show equivalent effect sizes across metrics")]
        public bool ShowEffectSizeConversions { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Cross-Test Comparison"), Description("Compare required N across alternative test types")]
        public bool ShowCrossTestComparison { get; set; } = true;

        [Category("Output")]
        [Display(Name = "G*Power Notation"), Description("Show equivalent G*Power specification")]
        public bool ShowGPowerNotation { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Assumption Summary"), Description("Traffic-light assumption checks")]
        public bool ShowAssumptionSummary { get; set; } = true;

        // ── Compute switches ────────────────────────────────────────────
        [Category("Features")]
        [Display(Name = "Bayesian Assurance"), Description("Compute Bayesian assurance (expected power over prior ES)")]
        public bool ComputeBayesianAssurance { get; set; } = false;

        [Category("Features")]
        [Display(Name = "Precision-Based N"), Description("Compute N for desired CI half-width precision")]
        public bool ComputePrecisionBasedN { get; set; } = false;

        /// <summary>
        /// The starting value 0.0 means no dropout. The display name labels the value in percent.
        /// </summary>
        [Category("Features")]
        [Display(Name = "Dropout Rate (%)"), Description("Expected dropout rate for sample size inflation")]
        public double DropoutRate { get; set; } = 0.0;

        /// <summary>
        /// The starting value is 0, which the description defines as no correction.
        /// </summary>
        [Category("Features")]
        [Display(Name = "Number of Comparisons"), Description("Number of comparisons for Bonferroni/Šidák correction (0 = none)")]
        public int NComparisons { get; set; } = 0;

        /// <summary>
        /// Starts false. It is one of the ten flags synchronised with OutputOptions.
        /// </summary>
        [Category("Output")]
        [Display(Name = "Reproduction Code"), Description("Show R and Python code to reproduce analysis")]
        public bool ShowReproductionCode { get; set; } = false;

        /// <summary>
        /// Starts false, and it is the only Simulation Validation property that ExportOptions and
        /// ImportOptions copy. The four settings below stay only on this instance.
        /// </summary>
        [Category("Simulation Validation")]
        [Display(Name = "Validate via Simulation"), Description("Run Monte Carlo simulation to validate analytical power")]
        public bool ValidateViaSimulation { get; set; } = false;

        /// <summary>
        /// The starting value is 5000. The description gives a 1000 to 50000 range, but nothing in
        /// this type enforces it.
        /// </summary>
        [Category("Simulation Validation")]
        [Display(Name = "Number of Simulations"), Description("Number of Monte Carlo simulations for validation (1000–50000)")]
        public int ValidationSimulations { get; set; } = 5000;

        /// <summary>
        /// The starting value is 42, not the 0 that the display name reserves for a random seed, so
        /// the default setting is reproducible.
        /// </summary>
        [Category("Simulation Validation")]
        [Display(Name = "Simulation Seed (0 = random)"), Description("Random seed for reproducible simulation validation")]
        public int ValidationSeed { get; set; } = 42;

        /// <summary>
        /// Starts true. ExportOptions does not copy it into OutputOptions.
        /// </summary>
        [Category("Simulation Validation")]
        [Display(Name = "Simulate Type I Error"), Description("Also simulate false positive rate (ES = 0)")]
        public bool ValidationTypeIError { get; set; } = true;

        /// <summary>
        /// Starts false. ExportOptions does not copy it into OutputOptions.
        /// </summary>
        [Category("Simulation Validation")]
        [Display(Name = "Compare Alt. Tests"), Description("Also compare Welch t / Mann-Whitney power in simulation")]
        public bool ValidationCompareTests { get; set; } = false;

        // ── Output Options ─────────────────────────────────────────────────────

        /// <summary>
        /// Stored ViewModel options — must survive workspace save/load.
        /// </summary>
        public PowerAnalysisOutputOptions OutputOptions { get; set; } = new PowerAnalysisOutputOptions();

        /// <summary>
        /// RoundTo defaults to 4 when no argument is given.
        /// </summary>
        public PowerAnalysisParameter(uint roundTo = 4)
        {
            // Every other property relies on its initialiser; RoundTo is the only one the
            // constructor sets.
            RoundTo = roundTo;
        }

        /// <inheritdoc/>
        public IPresentationOptions ExportOptions()
        {
            // Each line overwrites the matching flag on the stored OutputOptions instance. This
            // mutates the existing object rather than building a new one.
            OutputOptions.GenerateSampleSizeTable = GenerateSampleSizeTable;
            OutputOptions.ComputeBayesianAssurance = ComputeBayesianAssurance;
            OutputOptions.GenerateSensitivityCurve = GenerateSensitivityCurve;
            OutputOptions.ComputePrecisionBasedN = ComputePrecisionBasedN;
            OutputOptions.ShowEffectSizeConversions = ShowEffectSizeConversions;
            OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
            OutputOptions.ShowCrossTestComparison = ShowCrossTestComparison;
            OutputOptions.ShowGPowerNotation = ShowGPowerNotation;
            OutputOptions.ShowReproductionCode = ShowReproductionCode;
            OutputOptions.ValidateViaSimulation = ValidateViaSimulation;
            // Returns the same object this instance keeps. Later changes to it through the
            // returned reference are also seen through OutputOptions.
            return OutputOptions;
        }

        /// <inheritdoc/>
        public void ImportOptions(IPresentationOptions options)
        {
            // Any other IPresentationOptions type, or null, is ignored, and this instance keeps
            // its current options and flags.
            if (options is not PowerAnalysisOutputOptions paOpts) return;
            // The given object is adopted as the stored instance, not copied. The caller and this
            // parameter then share it.
            OutputOptions = paOpts;

            // Reads the flags from paOpts after adopting it, so these properties match the
            // imported object. It is the reverse of the copies in ExportOptions.
            GenerateSampleSizeTable = paOpts.GenerateSampleSizeTable;
            ComputeBayesianAssurance = paOpts.ComputeBayesianAssurance;
            GenerateSensitivityCurve = paOpts.GenerateSensitivityCurve;
            ComputePrecisionBasedN = paOpts.ComputePrecisionBasedN;
            ShowEffectSizeConversions = paOpts.ShowEffectSizeConversions;
            ShowAssumptionSummary = paOpts.ShowAssumptionSummary;
            ShowCrossTestComparison = paOpts.ShowCrossTestComparison;
            ShowGPowerNotation = paOpts.ShowGPowerNotation;
            ShowReproductionCode = paOpts.ShowReproductionCode;
            ValidateViaSimulation = paOpts.ValidateViaSimulation;
        }
    }
}
