/*
 * Holds the settings for a Poisson regression run: read-only identity fields, column choices for
 * the Y, X and group wizard slots, model options, and diagnostic and output toggles, most of which
 * default to on. Both constructors set the analysis type and take the rounding from the current
 * preferences. The second constructor also copies the list of numeric columns. ExportOptions and
 * ImportOptions move presentation settings through OutputOptions, keeping ShowResidualPlotData in
 * step between this parameter and that object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Regression;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.PoissonRegression
{
    public class PoissonRegressionParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
    {
        /// <summary>
        /// Kept for the lifetime of the object, but within this class it is read only once, in the
        /// constructor, to take the decimal places.
        /// </summary>
        private readonly PreferencesService _preferencesService;

        /// <summary>
        /// Shown in the property grid but not editable; the constructor sets it to
        /// PoissonRegression.
        /// </summary>
        [ReadOnly(true)]
        public AllAnalysisTypes AnalysisType { get; set; }

        [ReadOnly(true)]
        public string TableName { get; set; }

        [Browsable(false)]
        public List<string> ColumnReferences { get; set; }
        /// <summary>
        /// Decimal places for output, copied from preferences at construction as a plain value, so
        /// later preference changes do not reach an existing instance.
        /// </summary>
        public uint RoundTo { get; set; }

        /// <summary>
        /// Shares the Y wizard slot with AllYNames, which is hidden from the grid and carries Order
        /// = 1.
        /// </summary>
        [Display(Name = "Y (Count)")]
        [TypeConverter(typeof(PossibleNamesConverter))]
        [WizardSlot(WizardSlot.Y)]
        public string YName { get; set; }
        /// <summary>
        /// The second constructor fills this with a copy of the caller's list, so later edits to
        /// that list do not show here; it stays null when only the first constructor runs.
        /// </summary>
        [Browsable(false)]
        public List<string> PossibleNames { get; set; }

        /// <summary>
        /// The hidden list properties start empty rather than null, so callers can add to them
        /// without a null check.
        /// </summary>
        [Browsable(false)]
        [WizardSlot(WizardSlot.Y, Order = 1)]
        public List<string> AllYNames { get; set; } = [];

        [Browsable(false)]
        [WizardSlot(WizardSlot.X)]
        public List<string> XNames { get; set; } = [];

        [Browsable(false)]
        public List<string> ExpandedXNames { get; set; } = [];

        [Browsable(false)]
        public List<XYTuple> XYTuples { get; set; } = [];

        [Browsable(false)]
        [WizardSlot(WizardSlot.Group)]
        public string GroupColumnName { get; set; }

        [Browsable(false)]
        public List<string> Groups { get; set; } = [];

        [Display(Name = "Categorical Coding")]
        public CategoricalCoding CategoricalCodingType { get; set; }

        [Display(Name = "Method")]
        public PoissonMethod Method { get; set; }

        [Display(Name = "Offset Column")]
        [TypeConverter(typeof(PossibleNamesConverter))]
        public string OffsetColumn { get; set; }

        [Display(Name = "Interaction Order")]
        public int InteractionOrder { get; set; }

        /// <summary>
        /// Nullable and null by default, unlike the list properties, which start empty.
        /// </summary>
        [Browsable(false)]
        public double[]? OffsetValues { get; set; }

        /// <summary>
        /// Keyed first by column name, then by an int to a string; null by default.
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, Dictionary<int, string>>? IgnoredRowsByColumn { get; set; }

        /// <summary>
        /// A fraction, while ConfidenceLevel below is in percent; the two are separate settings and
        /// neither is derived from the other here.
        /// </summary>
        [Display(Name = "Alpha")]
        public double Alpha { get; set; } = 0.05;

        /// <summary>
        /// Free text rather than an enum, so only the description lists the expected values None,
        /// Forward, Backward and Stepwise.
        /// </summary>
        [Category("Model Selection")]
        [Display(Name = "Auto Model Selection")]
        [Description("None, Forward, Backward, Stepwise (by AIC)")]
        public string AutoSelection { get; set; } = "None";

        [Category("Confidence")]
        [Display(Name = "Confidence Level (%)")]
        [Description("Confidence level for CI (90, 95, or 99)")]
        public double ConfidenceLevel { get; set; } = 95;

        [Category("Diagnostics")]
        [Display(Name = "Overdispersion Test")]
        [Description("Cameron-Trivedi test for overdispersion (Var > Mean)")]
        public bool PerformOverdispersionTest { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Vuong Test (ZIP)")]
        [Description("Compare ZIP vs standard Poisson (is zero-inflation needed?)")]
        public bool PerformVuongTest { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Zero Count Check")]
        [Description("Compare observed vs expected zeros")]
        public bool ShowZeroCount { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Normality Tests")]
        [Description("Normality tests on deviance residuals")]
        public bool PerformNormalDistributionTests { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "VIF / Multicollinearity")]
        [Description("Variance Inflation Factors for predictors")]
        public bool ComputeVIF { get; set; } = true;

        /// <summary>
        /// Off by default; KFolds below holds the fold count, 5 unless changed.
        /// </summary>
        [Category("Diagnostics")]
        [Display(Name = "K-Fold Cross-Validation")]
        [Description("CV-Deviance and CV-MAE")]
        public bool PerformCrossValidation { get; set; }

        [Category("Diagnostics")]
        [Display(Name = "K (Folds)")]
        [Description("Number of folds for cross-validation")]
        public int KFolds { get; set; } = 5;

        [Category("Output")]
        [Display(Name = "IRR with CI")]
        [Description("Incidence Rate Ratios with confidence intervals")]
        public bool ShowIRR { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Goodness of Fit")]
        [Description("Deviance and Pearson goodness-of-fit statistics")]
        public bool ShowGoodnessOfFit { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Post-hoc Power")]
        [Description("Observed power for the model")]
        public bool PerformPowerAnalysis { get; set; } = true;

        [Category("Output")]
        [Display(Name = "APA Format")]
        [Description("APA-formatted IRR results")]
        public bool ShowAPAFormat { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Model Comparison")]
        [Description("Compare Poisson vs QuasiPoisson vs NegBin vs ZIP by AIC")]
        public bool ShowModelComparison { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Assumption Summary")]
        [Description("Traffic-light: Overdispersion, Zero-Inflation, VIF, Residuals")]
        public bool ShowAssumptionSummary { get; set; } = true;

        /// <summary>
        /// Off by default, and the only toggle that ExportOptions copies into OutputOptions and
        /// ImportOptions copies back.
        /// </summary>
        [Category("Output")]
        [Display(Name = "Residual Plot Data")]
        [Description("Deviance/Pearson residual vs fitted and Q-Q plot data")]
        public bool ShowResidualPlotData { get; set; }

        [Category("Output")]
        [Display(Name = "Omnibus Summary")]
        [Description("All diagnostic tests in one table")]
        public bool ShowOmnibusSummary { get; set; } = true;

        [Category("Output")]
        [Display(Name = "R/Python Code")]
        [Description("Generate glm()/GLM() reproduction code")]
        public bool ShowReproductionCode { get; set; }

        /// <summary>
        /// Starts as a fresh instance; ImportOptions may replace it with the caller's object.
        /// </summary>
        public PoissonRegressionOutputOptions OutputOptions { get; set; } = new();

        public PoissonRegressionParameter(PreferencesService preferencesService)
        {
            _preferencesService = preferencesService;
            AnalysisType = AllAnalysisTypes.PoissonRegression;
            Alpha = 0.05;
            // Reads DecimalPlaces once and casts it to uint.
            RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
        }

        /// <summary>
        /// Chains to the first constructor, so AnalysisType, Alpha and RoundTo are set before
        /// PossibleNames is copied.
        /// </summary>
        public PoissonRegressionParameter(PreferencesService preferencesService, List<string> numericColumnNames)
            : this(preferencesService)
        {
            PossibleNames = new List<string>(numericColumnNames);
        }

        public IPresentationOptions ExportOptions()
        {
            // Pushes the current toggle into OutputOptions before returning it; the same instance
            // is returned, not a copy, so changes the caller makes land in this parameter's
            // OutputOptions.
            OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
            return OutputOptions;
        }

        public void ImportOptions(IPresentationOptions options)
        {
            // Any other options type, and a null argument, makes the method return and leaves this
            // parameter unchanged.
            if (options is not PoissonRegressionOutputOptions pro)
                return;
            // Takes the caller's object by reference, then copies its ShowResidualPlotData into
            // the grid-visible toggle, the reverse of ExportOptions.
            OutputOptions = pro;
            ShowResidualPlotData = pro.ShowResidualPlotData;
        }
    }
}
