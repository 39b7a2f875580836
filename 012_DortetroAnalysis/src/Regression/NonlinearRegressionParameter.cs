/*
 * Holds every setting for one nonlinear regression run: which table, columns, XY pairs, groups and
 * ignored rows to use, how to fit, and which confidence, diagnostic and output results to produce.
 * As an observable object it raises change notifications from a few setters: choosing X or Y swaps
 * the two roles, and choosing a function family preselects its first parameter for group
 * comparison. Instances come from the preferences-aware constructors or, for saved templates, from
 * the private JSON constructor through the template JSON methods. CopyForModelComparison derives a
 * lean copy that shares the data lists, while ExportOptions and ImportOptions exchange the
 * presentation options object and keep two flags held on both sides in step.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Regression.FunctionFamilies;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Implements the analysis-parameter and presentation-source interfaces, so one object carries both
/// the run configuration and the output options that ExportOptions and ImportOptions hand back and
/// forth.
/// </summary>
public class NonlinearRegressionParameter:ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Writer settings for templates: indented output, cycles ignored rather than thrown on, and
    /// null properties left out. A property omitted as null is absent on reload, so the private
    /// JSON constructor and the property initializers decide its value then.
    /// </summary>
    private static readonly JsonSerializerOptions TemplateJsonOptions = new()
    {
        WriteIndented = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Read only by the public constructor (for the decimal places) and passed on by
    /// CopyForModelComparison; an instance built from JSON holds null here.
    /// </summary>
    private readonly PreferencesService _preferencesService;

    /// <summary>
    /// Backing field for FunctionFamily, so the setter can run its side effect after storing the
    /// value.
    /// </summary>
    [Browsable(false)] private FunctionFamily? functionFamily;
    /// <summary>
    /// Backing fields for the X and Y names; the setters of each property write to the other field
    /// as well, and CopyForModelComparison assigns these fields directly so the swapping setters
    /// never run.
    /// </summary>
    private string? xName;
    private string? yName;
    /// <summary>
    /// Both constructors set this to NonlinearRegression, and CopyForModelComparison carries it
    /// over unchanged.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; }
    /// <summary>
    /// Marked null! because no constructor assigns it; it must be set before the parameter is used.
    /// </summary>
    public string TableName { get; set; } = null!;
    /// <summary>
    /// Not assigned by any constructor; CopyForModelComparison passes on the same list instance
    /// rather than a copy.
    /// </summary>
    public List<string> ColumnReferences { get; set; } = null!;

    [Browsable(false)]
    public FunctionFamily? FunctionFamily
    {
        get => functionFamily;
        // Storing a family that has parameter names overwrites any earlier group-comparison choice
        // with the first name. A null family, or one with an empty or null name list, leaves the
        // previous choice in place.
        set
        {
            functionFamily = value;
            if (functionFamily?.ParameterNames is { Count: > 0 })
            {
                GroupComparisonParameterName = functionFamily.ParameterNames.First();
                // Only the dependent property is announced here; the setter raises no notification
                // for FunctionFamily itself.
                OnPropertyChanged(nameof(GroupComparisonParameterName));
            }
        }
    }

    /// <summary>
    /// Not assigned by any constructor; CopyForModelComparison shares the same list instance with
    /// the copy.
    /// </summary>
    public List<XYTuple> XYTuples { get; set; } = null!;

    /// <summary>
    /// Starts as an empty list in every constructor, so callers can add to it without a null check.
    /// </summary>
    [Browsable(false)] public List<XYTuple> IncompleteTuples { get; set; } = null!;
    [TypeConverter(typeof(PossibleNamesConverter))]
    [WizardSlot(WizardSlot.X)]
    public string? XName
    {
        get => xName;
        // Setting X moves the old X into Y, so choosing the column that is currently Y swaps the
        // two. Example: X="Dose", Y="Response", set XName="Response", giving X="Response" and
        // Y="Dose". If the new value is a third column, the old Y is dropped and replaced by the
        // old X. When X was null or empty, Y is left as it was.
        set
        {
            // Assigning the current value does nothing, so no swap happens and no notification is
            // raised.
            if (xName != value)
            {
                if (!string.IsNullOrEmpty(xName)) 
                    yName = xName;
                xName = value;
                // Y is the value that changed as a side effect, so that is the name announced;
                // views bound to Y see the swapped column.
                OnPropertyChanged(nameof(YName));
            }
        }
    }

    [TypeConverter(typeof(PossibleNamesConverter))]
    [WizardSlot(WizardSlot.Y)]
    public string? YName
    {
        get => yName;
        // Mirror of the XName setter: the old Y moves into X before Y takes the new value, and
        // only XName is announced.
        set
        {
            if (yName != value)
            {
                if (!string.IsNullOrEmpty(yName))
                    xName = yName;
                yName = value;
                OnPropertyChanged(nameof(XName));
            }
        }
    }
    /// <summary>
    /// Its presence decides CanCompareGroups, which is true for any value that is not null, empty
    /// or whitespace.
    /// </summary>
    [WizardSlot(WizardSlot.Group)]
    public string? GroupColumnName { get; set; }
    /// <summary>
    /// Starts empty in every constructor and is shared by reference with the copy from
    /// CopyForModelComparison.
    /// </summary>
    public List<string> Groups { get; set; } = null!;
    /// <summary>
    /// One inner list of row indexes per column; not assigned by the constructors, and passed on to
    /// the model-comparison copy as the same instance.
    /// </summary>
    public List<List<int>> IgnoredRowsByColumn { get; set; } = null!;

    /// <summary>
    /// Set to 0.05 by both constructors. It is stored apart from ConfidenceLevel, so changing one
    /// does not change the other.
    /// </summary>
    [Category("Advanced")] public double Alpha { get; set; }
    public bool PerformNormalDistributionTests { get; set; }
    /// <summary>
    /// The public constructor reads the default from the preferences' DecimalPlaces; the JSON
    /// constructor does not set it, so it stays 0 unless the template supplies a value.
    /// </summary>
    [Category("Advanced")]
    public uint RoundTo { get; set; }

    // --- Analysis Method ---
    [Category("Method")][Display(Name = "Auto Model Selection")][Description("Fit all 25+ models and rank by AIC")]
    public bool AutoModelSelection { get; set; }
    [Category("Method")][Display(Name = "Robust (Huber IRLS)")][Description("Downweight outliers using Huber M-estimation")]
    public bool UseRobust { get; set; }
    [Category("Method")][Display(Name = "Bayesian (MCMC)")][Description("Posterior via Metropolis-Hastings MCMC sampling")]
    public bool UseBayesian { get; set; }
    /// <summary>
    /// Left at the type default of 0 by both constructors, which by its description selects the
    /// penalty strength by cross-validation; CopyForModelComparison also forces 0.
    /// </summary>
    [Category("Method")][Display(Name = "Regularization Lambda")][Description("Penalty strength (0 = auto via cross-validation)")]
    public double RegularizationLambda { get; set; }
    [Category("Method")][Display(Name = "Separable NLS")][Description("Use Variable Projection for models with mixed linear/nonlinear parameters (faster convergence)")]
    public bool UseSeparableNLS { get; set; }
    [Category("Method")][Display(Name = "Batch Mode")][Description("Apply same model to all Y columns independently")]
    public bool BatchMode { get; set; }

    // --- Confidence ---
    [Category("Confidence")][Display(Name = "Profile Likelihood CI")][Description("CI via likelihood profile (more accurate than Wald for small n)")]
    public bool ComputeProfileCI { get; set; }
    [Category("Confidence")][Display(Name = "Bootstrap CI")][Description("BCa bootstrap confidence intervals")]
    public bool ComputeBootstrapCI { get; set; }

    // --- Diagnostics ---
    [Category("Diagnostics")][Display(Name = "K-Fold Cross-Validation")][Description("CV-RMSE for model comparison")]
    public bool PerformCrossValidation { get; set; }
    [Category("Diagnostics")][Display(Name = "Replicates Test")][Description("F-test comparing replicate variance to lack-of-fit variance")]
    public bool PerformReplicatesTest { get; set; }
    [Category("Diagnostics")][Display(Name = "Parameter Dependency")][Description("Collinearity diagnostics for parameter estimates")]
    public bool ShowParameterDependency { get; set; }
    [Category("Diagnostics")][Display(Name = "Parameter Skewness")][Description("Hougaard skewness measure for nonlinearity of parameters")]
    public bool ShowParameterSkewness { get; set; }

    // --- Output ---
    [Category("Output")][Display(Name = "LaTeX Equation")][Description("Show fitted equation in LaTeX notation")]
    public bool ShowLatexEquation { get; set; }

    // --- Optimizer ---

    [Category("Method")][Display(Name = "Multi-Start Count")][Description("Number of random restarts for Levenberg-Marquardt (0 = single start)")]
    public int MultiStartCount { get; set; }
    [Category("Method")][Display(Name = "Global Optimization")][Description("Use Differential Evolution for global search (slower but finds global minimum)")]
    public bool UseGlobalOptimization { get; set; }

    // --- Diagnostics ---

    [Category("Diagnostics")][Display(Name = "Sandwich HC3 SE")][Description("Heteroscedasticity-consistent standard errors")]
    public bool ComputeRobustSE { get; set; }
    [Category("Diagnostics")][Display(Name = "Extended Influence Diagnostics")][Description("Leverage, Studentized Residuals, DFFITS, Influential observation flagging")]
    public bool ComputeInfluenceDiagnostics { get; set; }
    [Category("Output")][Display(Name = "ED50/IC50/EC50")][Description("Extract half-maximal effective dose from sigmoidal models")]
    public bool ComputeED50 { get; set; }
    [Category("Output")][Display(Name = "Simultaneous Prediction Bands")][Description("Working-Hotelling prediction bands")]
    public bool ComputePredictionBands { get; set; }
    [Category("Output")][Display(Name = "Show Residual Table")][Description("Display residual table in the main results worksheet")]
    public bool ShowResidualTable { get; set; }
    [Category("Output")][Display(Name = "R/Python Code")][Description("Generate R and Python code to reproduce the analysis")]
    public bool ShowReproductionCode { get; set; }

    // --- Compare Models ---

    public FunctionFamily? CompareFunctionFamily { get; set; }
    public bool CompareModelUseAicc { get; set; }

    // --- Group Comparison ---

    [Browsable(false)]
    public bool CanCompareGroups => !string.IsNullOrWhiteSpace(GroupColumnName);

    /// <summary>
    /// The FunctionFamily setter fills this with the family's first parameter name, and a later
    /// manual choice stays until the family is replaced again.
    /// </summary>
    [TypeConverter(typeof(GroupComparisonParameterConverter))]
    public string? GroupComparisonParameterName { get; set; }

    /// <summary>
    /// The three-argument constructor keeps at most the first two candidate names; the other
    /// constructors leave it null.
    /// </summary>
    [Browsable(false)] public List<string>? PossibleNames { get; set; }

    /// <summary>
    /// Main constructor: sets the analysis type, the empty lists, Alpha, normality tests on, and
    /// the rounding taken from the current preferences. Property initializers further down, such as
    /// WeightStructure and the true-by-default switches, run before this body.
    /// </summary>
    public NonlinearRegressionParameter(PreferencesService preferencesService)
    {
        _preferencesService = preferencesService;
        AnalysisType = AllAnalysisTypes.NonlinearRegression;
        Groups = [];
        Alpha = 0.05;
        PerformNormalDistributionTests = true;
        // The cast to uint assumes DecimalPlaces is not negative; a negative value would wrap to a
        // very large rounding count.
        RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
        IncompleteTuples = [];
    }

    /// <summary>
    /// Used when loading a saved template. Values not present in the JSON keep these defaults.
    /// </summary>
    [JsonConstructor]
    private NonlinearRegressionParameter()
    {
        // JSON instances have no preferences service. Unlike the public constructor this body
        // leaves RoundTo at 0, so a template without RoundTo loads with 0.
        _preferencesService = null!;
        AnalysisType = AllAnalysisTypes.NonlinearRegression;
        Groups = [];
        Alpha = 0.05;
        PerformNormalDistributionTests = true;
        IncompleteTuples = [];
    }

    /// <summary>
    /// Chains to the main constructor, so all its defaults apply before the candidate names are
    /// trimmed.
    /// </summary>
    public NonlinearRegressionParameter(PreferencesService preferencesService, List<string> possibleNames) : this(preferencesService)
    {
        // Take(2) tolerates shorter lists: one name gives a one-item list and an empty list gives
        // an empty one.
        PossibleNames = possibleNames.Take(2).ToList();
    }

    /// <summary>
    /// Builds the settings for fitting an alternative model on the same data. It keeps the data
    /// selection, the fit limits, the confidence level, the X range, the CI format, replicate
    /// handling and constraints, and switches off nearly every extra analysis and report so that
    /// only the core fit runs.
    /// </summary>
    public NonlinearRegressionParameter CopyForModelComparison()
    {
        // Goes through the public constructor with the stored service, so RoundTo is first taken
        // from preferences and then overwritten by the initializer. The lists are assigned by
        // reference and shared with this instance. Properties not listed, such as FunctionFamily,
        // Optimizer, the start-value collections and the MCMC and profile settings, keep the
        // defaults of a new instance, and OutputOptions becomes a new object with the two listed
        // flags turned off.
        return new NonlinearRegressionParameter(_preferencesService)
        {
            AnalysisType = AnalysisType,
            TableName = TableName,
            ColumnReferences = ColumnReferences,
            XYTuples = XYTuples,
            xName = XName,
            yName = YName,
            GroupColumnName = GroupColumnName,
            Groups = Groups,
            Alpha = Alpha,
            IncompleteTuples = IncompleteTuples,
            IgnoredRowsByColumn = IgnoredRowsByColumn,
            PerformNormalDistributionTests = false,
            RoundTo = RoundTo,
            CompareGroups = false,
            PossibleNames = PossibleNames,
            MaxIterations = MaxIterations,
            Tolerance = Tolerance,
            ConfidenceLevel = ConfidenceLevel,
            AutoModelSelection = false,
            UseRobust = false,
            WeightStructure = "Uniform",
            WeightColumnName = "",
            UseBayesian = false,
            ComputeProfileCI = false,
            ComputeBootstrapCI = false,
            PerformCrossValidation = false,
            PerformLackOfFit = false,
            PerformRunsTest = false,
            ShowParameterCorrelation = false,
            ShowAPAFormat = false,
            ShowEquation = false,
            ShowAssumptionSummary = false,
            ShowModelComparison = false,
            MultiStartCount = 0,
            ComputeRobustSE = false,
            PerformDurbinWatson = false,
            ComputeInfluenceDiagnostics = false,
            ComputeAkaikeWeights = false,
            ComputeED50 = false,
            ShowResidualPlotData = false,
            ComputePredictionBands = false,
            ShowValidationWarnings = false,
            ShowOmnibusSummary = false,
            ShowResidualTable = false,
            ShowReproductionCode = false,
            PerformReplicatesTest = false,
            PerformHomoscedasticityTest = false,
            ShowParameterDependency = false,
            ShowParameterSkewness = false,
            ShowStandardErrors = ShowStandardErrors,
            InterpolateUnknowns = false,
            XRangeMin = XRangeMin,
            XRangeMax = XRangeMax,
            ComputePairwiseTests = false,
            SharedParameterNames = "",
            ShowLatexEquation = false,
            UseGlobalOptimization = false,
            UseSeparableNLS = false,
            ComputeConfidenceRegions = false,
            ComputeLOOInfluence = false,
            DerivedParameterExpressions = "",
            ComputeEC50RatioTest = false,
            ComputeRelativePotency = false,
            PerformSchildAnalysis = false,
            UseMixedEffects = false,
            Regularization = "None",
            RegularizationLambda = 0,
            CensoringSpec = "",
            BatchMode = false,
            CustomEquation = "",
            CompareModelName = "",
            CompareFunctionFamily = null,
            ExcludedPointIndices = "",
            ShowAdjustedR2 = false,
            ShowAICc = false,
            ShowR2 = false,
            ShowRMSE = false,
            ShowSyx = false,
            ShowSS = false,
            ShowDF = false,
            CalcCI = false,
            CIOutputFormat = CIOutputFormat,
            AmbiguityTestMethod = "NONE",
            HandleReplicatesAs = HandleReplicatesAs,
            ConstrainParams = ConstrainParams,
            InterpolationPoints = 0,
            InterpolationXMin = double.NaN,
            InterpolationXMax = double.NaN,
            InterpolationCI = false,
            InterpolationLogScale = false,
            OutputOptions = new NonlinearRegressionOutputOptions
            {
                ShowReplicateMeans = false,
                ShowInteractionPlot = false
            }
        };
    }

    /// <summary>
    /// Serializes this parameter's configuration to a JSON string suitable for saving as a user template.
    /// </summary>
    public string ToTemplateJson() => JsonSerializer.Serialize(this, TemplateJsonOptions);

    /// <summary>
    /// Deserializes a template JSON string back into a parameter configuration.
    /// </summary>
    public static NonlinearRegressionParameter? FromTemplateJson(string json) =>
        JsonSerializer.Deserialize<NonlinearRegressionParameter>(json);

    // ==================== Advanced NLS Settings ====================

    [Category("Confidence")][Display(Name = "Confidence Regions")][Description("Compute 2D confidence regions for parameter pairs")]
    public bool ComputeConfidenceRegions { get; set; }
    [Category("Diagnostics")][Display(Name = "Leave-One-Out Analysis")][Description("Compute parameter change when each observation is removed")]
    public bool ComputeLOOInfluence { get; set; }
    [Category("Dose-Response")][Display(Name = "EC50 Ratio Test")][Description("Test if EC50 differs between groups (requires logEC50 parameter)")]
    public bool ComputeEC50RatioTest { get; set; }
    [Category("Dose-Response")][Display(Name = "Relative Potency")][Description("Compute relative potency between groups with Fieller CI")]
    public bool ComputeRelativePotency { get; set; }
    [Category("Dose-Response")][Display(Name = "Schild Analysis")][Description("Automatic Schild plot regression for pA2 determination (requires Gaddum/Schild model)")]
    public bool PerformSchildAnalysis { get; set; }
    [Category("Mixed Effects")][Display(Name = "Mixed Effects Model")][Description("Fit nonlinear mixed-effects model with random effects for grouped data (experimental)")]
    public bool UseMixedEffects { get; set; }

    /// <summary>
    /// Copied unchanged into the model-comparison copy, unlike most switches in that method.
    /// </summary>
    [Category("Model")][Display(Name = "Constrain Parameters")][Description("Whether to apply parameter constraints during fitting")]
    public bool ConstrainParams { get; set; }

    /// <summary>
    /// Zero is the default. The model-comparison copy also sets 0 and resets both interpolation
    /// bounds to NaN.
    /// </summary>
    [Category("Interpolation")][Display(Name = "Interpolation Points")][Description("Number of X points for interpolated curve (0 = auto)")]
    public int InterpolationPoints { get; set; }
    [Category("Interpolation")][Display(Name = "Interpolation CI")][Description("Show confidence interval on interpolated curve")]
    public bool InterpolationCI { get; set; }
    [Category("Interpolation")][Display(Name = "Interpolation Log Scale")][Description("Use logarithmic spacing for interpolation X values")]
    public bool InterpolationLogScale { get; set; }
    /// <summary>
    /// Hidden from the property grid and initialised to an empty collection, so it is never null
    /// after construction unless a caller or JSON assigns null.
    /// </summary>
    [Browsable(false)]
    public System.Collections.ObjectModel.ObservableCollection<FunctionFamilies.ParameterStartValue> ParameterStartValues { get; set; } = [];

    /// <summary>
    /// Free-text setting; the default is "Uniform", which CopyForModelComparison also forces, along
    /// with an empty weight column.
    /// </summary>
    [Category("Method")][Display(Name = "Weighted NLS")][Description("Weight structure: Uniform, 1/ŷ, 1/ŷ², Custom")]
    public string WeightStructure { get; set; } = "Uniform";
    [Category("Method")][Display(Name = "Weight Column")][Description("Name of a column containing observation weights (leave empty for none)")]
    public string WeightColumnName { get; set; } = "";

    /// <summary>
    /// Default MCMC budget is 10000 iterations with 2000 burn-in, which by the descriptions leaves
    /// up to 8000 retained draws when auto-tuning does not stop earlier.
    /// </summary>
    [Category("Method")][Display(Name = "MCMC: Max Iterations")][Description("Maximum MCMC iterations (including burn-in)")]
    public int MCMCMaxIterations { get; set; } = 10000;
    [Category("Method")][Display(Name = "MCMC: Burn-In")][Description("Number of burn-in iterations to discard")]
    public int MCMCBurnIn { get; set; } = 2000;
    [Category("Method")][Display(Name = "MCMC: Auto-Tune (Rhat)")][Description("Stop early when all parameters have Rhat < target")]
    public bool MCMCAutoTune { get; set; } = true;
    [Category("Method")][Display(Name = "MCMC: Target Rhat")][Description("Target Rhat for auto-tuning convergence")]
    public double MCMCTargetRhat { get; set; } = 1.05;

    /// <summary>
    /// Fit limits: 1000 iterations and a tolerance of 1e-12. Both are copied unchanged into the
    /// model-comparison copy.
    /// </summary>
    [Category("Method")][Display(Name = "Max Iterations")][Description("Maximum Levenberg-Marquardt iterations")]
    public int MaxIterations { get; set; } = 1000;
    [Category("Method")][Display(Name = "Convergence Tolerance")][Description("Convergence criterion for parameter change")]
    public double Tolerance { get; set; } = 1e-12;
    [Category("Method")][Display(Name = "Regularization")][Description("None, Ridge (L2), or Lasso (L1) penalty on parameter magnitudes")]
    public string Regularization { get; set; } = "None";

    [Category("Method")][Display(Name = "Optimizer")][Description("Levenberg-Marquardt (default), or Gauss-Newton with Trust-Region for ill-conditioned problems")]
    public string Optimizer { get; set; } = "Levenberg-Marquardt";

    [Category("Method")][Display(Name = "Censored Observations")][Description("Handle left/right censored observations (detection limits). Format: 'lower=LOD_value' or 'upper=UOD_value'")]
    public string CensoringSpec { get; set; } = "";

    [Category("Method")][Display(Name = "Custom Equation")][Description("User-defined equation (use parameter names and 'x' for independent variable)")]
    public string CustomEquation { get; set; } = "";
    /// <summary>
    /// NaN on either bound means that side is not filtered; the model-comparison copy keeps both
    /// bounds so the alternative model sees the same X window.
    /// </summary>
    [Category("Method")][Display(Name = "X Range Minimum")][Description("Only fit data with X ≥ this value (NaN = no filter)")]
    public double XRangeMin { get; set; } = double.NaN;
    [Category("Method")][Display(Name = "X Range Maximum")][Description("Only fit data with X ≤ this value (NaN = no filter)")]
    public double XRangeMax { get; set; } = double.NaN;
    /// <summary>
    /// Kept as raw text, and the copy for model comparison clears it to an empty string.
    /// </summary>
    [Category("Method")][Display(Name = "Excluded Points")][Description("Comma-separated row indices to exclude from fitting (1-based)")]
    public string ExcludedPointIndices { get; set; } = "";

    /// <summary>
    /// Stored as a percentage (95), not a fraction like Alpha.
    /// </summary>
    [Category("Confidence")][Display(Name = "Confidence Level (%)")][Description("Confidence level for CI and bands (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95;
    [Category("Confidence")][Display(Name = "Confidence Band Type")][Description("Pointwise, Simultaneous (Working-Hotelling), or Both")]
    public string ConfidenceBandType { get; set; } = "Pointwise";
    /// <summary>
    /// Profile-CI search defaults: Brent and bisection each use 0.01 tolerance and 50 iterations.
    /// The inner fit tolerance is described as a multiplier of Tolerance, so with the defaults it
    /// is 10 × 1e-12 = 1e-11, and the search spans 6 standard errors on each side.
    /// </summary>
    [Category("Confidence")][Display(Name = "Profile: Brent Tolerance")][Description("Root-finding tolerance for profile CI boundary search")]
    public double ProfileBrentTolerance { get; set; } = 0.01;
    [Category("Confidence")][Display(Name = "Profile: Brent Max Iterations")][Description("Maximum iterations for Brent root-finding")]
    public int ProfileBrentMaxIterations { get; set; } = 50;
    [Category("Confidence")][Display(Name = "Profile: Bisection Tolerance")][Description("Relative tolerance for bisection fallback")]
    public double ProfileBisectionTolerance { get; set; } = 0.01;
    [Category("Confidence")][Display(Name = "Profile: Bisection Max Iterations")][Description("Maximum iterations for bisection fallback")]
    public int ProfileBisectionMaxIterations { get; set; } = 50;
    [Category("Confidence")][Display(Name = "Profile: Inner LM Tolerance")][Description("Tolerance multiplier for inner Levenberg-Marquardt optimization (× base tolerance)")]
    public double ProfileInnerLMToleranceMultiplier { get; set; } = 10.0;
    [Category("Confidence")][Display(Name = "Profile: Inner LM Max Iterations")][Description("Maximum iterations for inner Levenberg-Marquardt optimization")]
    public int ProfileInnerLMMaxIterations { get; set; } = 200;
    [Category("Confidence")][Display(Name = "Profile: Search Range (× SE)")][Description("Search range as multiple of standard error for profile CI")]
    public double ProfileSearchRangeSE { get; set; } = 6.0;
    [Category("Confidence")][Display(Name = "Bootstrap Samples")][Description("Number of bootstrap resamples")]
    public int BootstrapSamples { get; set; } = 2000;

    /// <summary>
    /// Five folds by default; it only matters when PerformCrossValidation is on.
    /// </summary>
    [Category("Diagnostics")][Display(Name = "K (Folds)")][Description("Number of folds")]
    public int KFolds { get; set; } = 5;
    /// <summary>
    /// The diagnostic and output switches from here on default to true through their initializers,
    /// so templates that omit them load as on, while CopyForModelComparison sets most of them to
    /// false.
    /// </summary>
    [Category("Diagnostics")][Display(Name = "Lack-of-Fit Test")][Description("Test model adequacy (requires replicates)")]
    public bool PerformLackOfFit { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Runs Test")][Description("Test for systematic patterns in residuals")]
    public bool PerformRunsTest { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Homoscedasticity Test")][Description("Breusch-Pagan test for constant variance of residuals")]
    public bool PerformHomoscedasticityTest { get; set; } = true;

    [Category("Output")][Display(Name = "Parameter Correlation Matrix")][Description("Show correlations between parameter estimates")]
    public bool ShowParameterCorrelation { get; set; } = true;
    [Category("Output")][Display(Name = "APA Format")][Description("APA-formatted result summary")]
    public bool ShowAPAFormat { get; set; } = true;
    [Category("Output")][Display(Name = "Equation as Text")][Description("Copyable fitted equation with parameter values")]
    public bool ShowEquation { get; set; } = true;
    [Category("Output")][Display(Name = "Assumption Summary")][Description("Traffic-light summary of convergence, normality, runs test")]
    public bool ShowAssumptionSummary { get; set; } = true;
    [Category("Output")][Display(Name = "Model Comparison Table")][Description("Compare all fitted models by AIC/BIC/R²")]
    public bool ShowModelComparison { get; set; } = true;

    [Category("Method")][Display(Name = "DE: Population Size")][Description("Population size for Differential Evolution")]
    public int DEPopulationSize { get; set; } = 50;
    [Category("Method")][Display(Name = "DE: Max Generations")][Description("Maximum generations for Differential Evolution")]
    public int DEMaxGenerations { get; set; } = 200;
    [Category("Diagnostics")][Display(Name = "Durbin-Watson Test")][Description("Test for autocorrelation in residuals")]
    public bool PerformDurbinWatson { get; set; } = true;
    [Category("Output")][Display(Name = "Akaike Weights")][Description("Compute Akaike weights for model comparison (requires Auto Model Selection)")]
    public bool ComputeAkaikeWeights { get; set; } = true;
    [Category("Output")][Display(Name = "Residual Plot Data")][Description("Export Q-Q plot and Residual-vs-Fitted data")]
    public bool ShowResidualPlotData { get; set; } = true;
    [Category("Output")][Display(Name = "Validation Warnings")][Description("Automated warnings for convergence, collinearity, outliers")]
    public bool ShowValidationWarnings { get; set; } = true;
    [Category("Output")][Display(Name = "Omnibus Summary")][Description("All diagnostic tests in one summary table")]
    public bool ShowOmnibusSummary { get; set; } = true;
    [Category("Output")][Display(Name = "Compare with Alternative Model")][Description("Name of an alternative FunctionFamily to fit and compare (leave empty for none)")]
    public string CompareModelName { get; set; } = "";
    /// <summary>
    /// Has no Browsable attribute, unlike ParameterStartValues; starts as an empty collection and
    /// is not carried into the model-comparison copy.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FunctionFamilies.ParameterStartValue> CompareParameterStartValues { get; set; } = [];
    [Category("Output")][Display(Name = "Show Standard Errors")][Description("Display SE alongside parameter estimates")]
    public bool ShowStandardErrors { get; set; } = true;
    [Category("Output")][Display(Name = "Interpolate Unknowns")][Description("Predict Y for X values where Y is missing, and X for Y values where X is missing")]
    public bool InterpolateUnknowns { get; set; } = true;
    /// <summary>
    /// Defaults to true, yet the model-comparison copy sets it to false so the alternative fit is
    /// never split by group.
    /// </summary>
    public bool CompareGroups { get; set; } = true;
    /// <summary>
    /// Carries both Browsable(false) and category/display attributes; the Browsable flag keeps it
    /// out of a standard property grid.
    /// </summary>
    [Browsable(false)]
    [Category("Group Comparison")][Display(Name = "Shared Parameters")][Description("Comma-separated parameter names shared across all groups (e.g., 'Slope, nH')")]
    public string SharedParameterNames { get; set; } = "";
    [Category("Group Comparison")][Display(Name = "Pairwise Parameter Tests")][Description("Test each parameter for equality between all group pairs (Bonferroni-corrected)")]
    public bool ComputePairwiseTests { get; set; } = true;
    [Category("Output")][Display(Name = "Derived Parameters")][Description("Compute SE/CI for derived parameters (e.g., EC50 from logEC50). Format: Name=Expression, e.g., EC50=10^logEC50")]
    public string DerivedParameterExpressions { get; set; } = "";
    /// <summary>
    /// Not listed in CopyForModelComparison, so the copy keeps this empty default.
    /// </summary>
    [Category("Mixed Effects")][Display(Name = "Random Effects")][Description("Comma-separated parameter names that should have random effects (e.g., 'Vmax, Km')")]
    public string RandomEffectParameters { get; set; } = "";

    // --- Goodness-of-fit display options ---
    [Category("Diagnostics")][Display(Name = "Show Adjusted R²")][Description("Report adjusted R² in goodness-of-fit summary")]
    public bool ShowAdjustedR2 { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Show AICc")][Description("Report corrected Akaike Information Criterion")]
    public bool ShowAICc { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Show R²")][Description("Report R² in goodness-of-fit summary")]
    public bool ShowR2 { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Show RMSE")][Description("Report Root Mean Square Error")]
    public bool ShowRMSE { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Show Sy.x")][Description("Report standard error of the estimate (Sy.x)")]
    public bool ShowSyx { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Show Sum of Squares")][Description("Report sum of squares in results")]
    public bool ShowSS { get; set; } = true;
    [Category("Diagnostics")][Display(Name = "Show Degrees of Freedom")][Description("Report degrees of freedom in results")]
    public bool ShowDF { get; set; } = true;

    // --- Results display options ---
    [Category("Confidence")][Display(Name = "Calculate CI")][Description("Whether to compute confidence intervals for parameters")]
    public bool CalcCI { get; set; } = true;
    /// <summary>
    /// Copied as is into the model-comparison copy so both results use the same CI layout.
    /// </summary>
    [Category("Confidence")][Display(Name = "CI Output Format")][Description("CI format: SEPARATE (± SE, lower, upper) or COMBINED (value [lower, upper])")]
    public string CIOutputFormat { get; set; } = "SEPARATE";
    [Category("Confidence")][Display(Name = "Ambiguity Test Method")][Description("Method for assessing parameter ambiguity: NONE, PROFILE, or ASYMPTOTIC")]
    public string AmbiguityTestMethod { get; set; } = "NONE";
    /// <summary>
    /// Also copied as is, so replicates are treated alike in the primary fit and the comparison
    /// fit.
    /// </summary>
    [Category("Data")][Display(Name = "Handle Replicates As")][Description("INDIVIDUAL (each point) or MEAN (mean ± SEM per X)")]
    public string HandleReplicatesAs { get; set; } = "INDIVIDUAL";
    /// <summary>
    /// NaN, the default, means the interpolation range comes from the data.
    /// </summary>
    [Category("Interpolation")][Display(Name = "Interpolation X Min")][Description("Minimum X for interpolation range (NaN = use data range)")]
    public double InterpolationXMin { get; set; } = double.NaN;
    [Category("Interpolation")][Display(Name = "Interpolation X Max")][Description("Maximum X for interpolation range (NaN = use data range)")]
    public double InterpolationXMax { get; set; } = double.NaN;

    /// <summary>
    /// Starts as a fresh options object; ImportOptions may replace it with a caller's instance.
    /// </summary>
    public NonlinearRegressionOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// Writes the two flags this class also holds into OutputOptions, then returns that same object
    /// rather than a copy, so later changes by the caller act on this parameter's options.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
        OutputOptions.ComputeInfluenceDiagnostics = ComputeInfluenceDiagnostics;
        return OutputOptions;
    }

    public void ImportOptions(IPresentationOptions options)
    {
        // Options of any other type are ignored and leave this object unchanged.
        if (options is not NonlinearRegressionOutputOptions typed)
            return;
        // Keeps the caller's instance, so the imported object and this parameter share one options
        // object from now on.
        OutputOptions = typed;
        // Two settings exist both on this class and on the output options. They are copied over so
        // the analysis flags follow the imported presentation choices; ExportOptions copies them back.
        ShowResidualPlotData = typed.ShowResidualPlotData;
        ComputeInfluenceDiagnostics = typed.ComputeInfluenceDiagnostics;
    }
}
