/*
 * Holds every setting for one linear-regression run: the data source (table, column references, XY
 * tuples, ignored rows), the chosen response and predictors, and many method, diagnostic, output
 * and group-comparison switches. Most members are auto-properties whose attributes group and label
 * them for a property editor, and their initial values are the defaults of a new run. Only XName
 * and YName carry logic, which keeps the two names linked so that setting one moves the previous
 * value into the other. The constructors seed defaults from preferences, and
 * ExportOptions/ImportOptions keep ShowResidualPlotData in step with the OutputOptions object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using AutoDiff;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.MathExpressions;
using Dortetro.Output.Options;
using Dortetro.Preferences;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// ObservableObject supplies OnPropertyChanged, which in this class is called only from the XName
/// and YName setters; every other property changes without raising a notification.
/// </summary>
public class LinearRegressionParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Backing fields for XName and YName start as null, so the first assignment to either name
    /// moves nothing across to the other.
    /// </summary>
    private string xName = null;
    private string yName = null;

    /// <summary>
    /// Kept from construction and read only in the constructor, to take the decimal-place
    /// preference.
    /// </summary>
    private readonly PreferencesService _preferencesService;

    public AllAnalysisTypes AnalysisType { get; set; }
    public string? TableName { get; set; }
    public List<string> ColumnReferences { get; set; }
    public List<XYTuple> XYTuples { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null until something assigns it, as do TableName,
    /// ColumnReferences and XYTuples.
    /// </summary>
    [Browsable(false)]
    public List<XYTuple> IncompleteTuples { get; set; }
    /// <summary>
    /// Setting it pushes the previous X name into YName, so the two properties trade values when
    /// the user picks the other name.
    /// </summary>
    [TypeConverter(typeof(PossibleNamesConverter))]
    public string XName
    {
        get => xName;
        set
        {
            // Assigning the current value does nothing and raises no notification.
            if (xName != value)
            {
                // While no X name is set yet (null or empty), YName is left alone, so the first
                // pick only fills X.
                if (!String.IsNullOrEmpty(xName))
                {
                    // Example: with X = "a" and Y = "b", setting X to "b" gives Y = "a", X = "b",
                    // which is a swap; setting X to "c" instead gives Y = "a", X = "c", and the
                    // old Y "b" is dropped.
                    yName = this.xName;
                }
                xName = value;
                // Only YName is announced, because that is the value this setter changed
                // indirectly; no XName notification is raised here.
                OnPropertyChanged(nameof(YName));
            }
        }
    }

    /// <summary>
    /// Mirror of XName: setting Y moves the previous non-empty Y into XName, with the same
    /// unchanged-value rule, and it announces only XName.
    /// </summary>
    [TypeConverter(typeof(PossibleNamesConverter))]
    [WizardSlot(WizardSlot.Y)]
    public string YName
    {
        get => yName;
        set
        {
            if (yName != value)
            {
                if (!String.IsNullOrEmpty(yName))
                {
                    xName = this.yName;
                }
                yName = value;
                OnPropertyChanged(nameof(XName));
            }
        }
    }
    public CategoricalCoding CategoricalCodingType { get; set; }
    
    [Display(Name = "Code predictors (centred)")]
    [Description("Centre numeric predictors (mean-centred, scaled to ±1) before fitting — gives correct, comparable p-values for interaction/polynomial models (JMP convention). Linear regression only.")]
    public bool CodePredictors { get; set; }
    
    [Browsable(false)]
    public List<string>? CustomModelTerms { get; set; }

    /// <summary>
    /// Not editable in the editor; any non-blank text here makes CanCompareGroups true.
    /// </summary>
    [Editable(false)]
    [WizardSlot(WizardSlot.Group)]
    public string? GroupColumnName { get; set; } = null;
    /// <summary>
    /// Null by initializer, but the constructor replaces it with an empty list, so a new instance
    /// starts with no groups rather than null.
    /// </summary>
    public List<string>? Groups { get; set; } = null;
    public List<List<int>>? IgnoredRowsByColumn { get; set; }

    public double Alpha { get; set; }
    public bool PerformNormalDistributionTests { get; set; }

    [Category("Method")]
    [Display(Name = "Regression Method")]
    [Description("OLS = standard, WLS = weighted, Robust = Huber, Ridge/LASSO/ElasticNet = regularized, PLS/PCR/Bayesian/Quantile/Segmented/Tobit")]
    public RegressionMethod Method { get; set; }

    [Category("Method")]
    [Display(Name = "Regularization λ")]
    [Description("Penalty strength for Ridge/LASSO/ElasticNet. 0 = auto (cross-validated).")]
    public double Lambda { get; set; }

    [Category("GLS")]
    [Display(Name = "GLS: AR(1) Rho")]
    [Description("Autocorrelation parameter for AR(1) structure (0 = estimate from data)")]
    public double GLSRho { get; set; }

    [Category("Confidence")]
    [Display(Name = "Bootstrap CI")]
    [Description("BCa bootstrap confidence intervals (distribution-free)")]
    public bool PerformBootstrapCI { get; set; }

    [Category("Diagnostics")]
    [Display(Name = "Robust SE (HC3)")]
    [Description("Show HC0-HC4 heteroscedasticity-consistent standard errors")]
    public bool ComputeRobustSE { get; set; }

    [Category("Output")]
    [Display(Name = "LS Means CI")]
    [Description("Confidence-interval variance for LS means: pooled model error (default) or each level's own within-group variance.")]
    public LsMeansCiMethod LsMeansCi { get; set; }

    [Category("Output")]
    [Display(Name = "Observation Diagnostics")]
    [Description("Fitted, Residual, Std.Resid, Leverage, Cook's D, DFFITS per observation")]
    public bool ShowObservationDiagnostics { get; set; }

    [Category("Output")]
    [Display(Name = "Relative Importance (LMG)")]
    [Description("Lindeman-Merenda-Gold decomposition of R² per predictor")]
    public bool ComputeLMG { get; set; }

    [Category("Output")]
    [Display(Name = "Residual Plot Data")]
    [Description("Export Q-Q plot and Residual-vs-Fitted data pairs")]
    public bool ShowResidualPlotData { get; set; }

    [Category("Output")]
    [Display(Name = "R/Python Reproduction Code")]
    [Description("Generate R and Python code to reproduce the analysis")]
    public bool ShowReproductionCode { get; set; }

    [Category("Diagnostics")]
    [Display(Name = "White's Test")]
    [Description("White's test for heteroscedasticity (more general than Breusch-Pagan)")]
    public bool PerformWhiteTest { get; set; }

    [Category("Diagnostics")]
    [Display(Name = "Lambda Curve (Ridge/LASSO)")]
    [Description("CV error vs λ curve for regularized methods")]
    public bool ShowLambdaCurve { get; set; }

    [Category("Options")]
    [Display(Name = "Bayesian BF₁₀")]
    [Description("Compute JZS Bayes Factor for each coefficient")]
    public bool ComputeBayesianBF { get; set; }

    [Category("Options")]
    [Display(Name = "Permutation p-values")]
    [Description("Distribution-free p-values via label permutation")]
    public bool PerformPermutationTest { get; set; }

    [Category("Options")]
    [Display(Name = "Nested Model F-Test")]
    [Description("Drop-one F-test and LRT per predictor")]
    public bool ComputeNestedFTest { get; set; }

    [Category("Options")]
    [Display(Name = "Cluster-Robust SE")]
    [Description("Clustered standard errors (requires Group column)")]
    public bool ComputeClusterRobustSE { get; set; }

    [Category("Confidence")]
    [Display(Name = "Simultaneous Bands")]
    [Description("Working-Hotelling simultaneous confidence and prediction bands")]
    public bool ComputeSimultaneousBands { get; set; }

    [Category("Output")]
    [Display(Name = "Correlation Matrix")]
    [Description("Pearson correlation matrix of predictors")]
    public bool ShowCorrelationMatrix { get; set; }

    [Category("Output")]
    [Display(Name = "Covariance Matrix β̂")]
    [Description("Export MSE × (X'X)⁻¹ for meta-analysis or simulations")]
    public bool ShowCovarianceMatrix { get; set; }

    /// <summary>
    /// These hidden list-valued name properties start as empty lists, so a new instance can be
    /// enumerated without null checks even though their types allow null.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(WizardSlot.X)]
    public List<string>? XNames { get; set; } = new List<string>();
    [Browsable(false)]
    public List<string>? AllYNames { get; set; } = new List<string>();
    [Browsable(false)]
    public List<string>? ExpandedXNames { get; set; } = new List<string>();
    public uint RoundTo { get; set; }
    [Browsable(false)]
    public List<string>? PossibleNames { get; set; }
    [Browsable(false)]
    public Dictionary<string, List<string>> CategoricalLevelsByBase { get; set; } = new Dictionary<string, List<string>>();

    public bool PerformVarianceTests { get; set; } = true;

    [Category("Method")]
    [Display(Name = "Elastic Net α")]
    [Description("Mixing parameter: 0 = pure Ridge, 1 = pure LASSO. Only for ElasticNet.")]
    public double ElasticNetAlpha { get; set; } = 0.5;

    /// <summary>
    /// A free string, not an enum, so nothing here restricts it to the listed choices; the default
    /// is "None".
    /// </summary>
    [Category("Method")]
    [Display(Name = "Auto Model Selection")]
    [Description("None, Forward, Backward, Stepwise (by AIC)")]
    public string AutoSelection { get; set; } = "None";

    /// <summary>
    /// Kept as one comma-separated string that this class never parses; the default text names the
    /// five quantiles 0.10 through 0.90.
    /// </summary>
    [Category("Method")]
    [Display(Name = "Quantile Taus")]
    [Description("Comma-separated quantiles for Quantile Regression (e.g. 0.10, 0.25, 0.50, 0.75, 0.90)")]
    public string QuantileTaus { get; set; } = "0.10, 0.25, 0.50, 0.75, 0.90";

    [Category("Method")]
    [Display(Name = "Segmented: Max Breakpoints")]
    [Description("Number of breakpoints for Segmented Regression (1 or 2)")]
    public int SegmentedMaxBreakpoints { get; set; } = 1;

    /// <summary>
    /// Like AutoSelection, a plain string defaulting to "None"; GLSRho is a separate number and
    /// this class does not link the two.
    /// </summary>
    [Category("GLS")]
    [Display(Name = "GLS Correlation Structure")]
    [Description("Error correlation structure: None (OLS), AR(1), Exchangeable, or Custom Weights")]
    public string GLSCorrelation { get; set; } = "None";

    /// <summary>
    /// Stored as a percentage and separate from Alpha; neither property updates the other, so 95
    /// here and Alpha 0.05 agree only by their defaults.
    /// </summary>
    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95.0;

    [Category("Confidence")]
    [Display(Name = "Prediction Intervals")]
    [Description("Compute prediction intervals in addition to confidence intervals")]
    public bool ComputePredictionIntervals { get; set; } = true;

    [Category("Confidence")]
    [Display(Name = "Bootstrap Samples")]
    [Description("Number of bootstrap resamples (default 2000)")]
    public int BootstrapSamples { get; set; } = 2000;

    [Category("Diagnostics")]
    [Display(Name = "K-Fold Cross-Validation")]
    [Description("Compute CV-RMSE and Predicted R² via K-Fold CV")]
    public bool PerformCrossValidation { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "K (Folds)")]
    [Description("Number of folds for cross-validation (default 5)")]
    public int KFolds { get; set; } = 5;

    [Category("Diagnostics")]
    [Display(Name = "All Diagnostic Tests")]
    [Description("Durbin-Watson, Breusch-Pagan, RESET, Harvey-Collier, Goldfeld-Quandt")]
    public bool PerformAllDiagnostics { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "VIF / Collinearity")]
    [Description("Variance Inflation Factors and Condition Index")]
    public bool ComputeVIF { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Standardized Coefficients (β)")]
    [Description("Show standardized (beta) coefficients for effect comparison")]
    public bool ShowStandardizedCoefficients { get; set; } = true;

    [Category("Output")]
    [Display(Name = "ANOVA Table (Type III)")]
    [Description("F-test per predictor in separate ANOVA table")]
    public bool ShowANOVATable { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Post-hoc Power")]
    [Description("Compute observed power for the F-test")]
    public bool PerformPowerAnalysis { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("Generate APA-formatted regression results")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light summary of all assumption checks")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Influence Summary")]
    [Description("Flag influential observations (Cook's D > 4/n, high leverage, large DFFITS)")]
    public bool ShowInfluenceSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Effect Sizes (η², ω²)")]
    [Description("Overall and per-predictor effect size measures")]
    public bool ShowEffectSizes { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("All diagnostic tests in one summary table")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Condition Index")]
    [Description("Collinearity diagnostics via eigenvalue decomposition")]
    public bool ComputeConditionIndex { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Robust SE Variant")]
    [Description("HC0 (White), HC1 (default adj.), HC2 (leverage), HC3 (conservative), HC4 (Cribari-Neto)")]
    public string RobustSEVariant { get; set; } = "HC3";

    [Category("Output")]
    [Display(Name = "Partial & Semi-Partial r²")]
    [Description("Show unique (partial r²) and incremental (semi-partial r²) per predictor")]
    public bool ComputePartialCorrelations { get; set; } = true;

    [Category("Options")]
    [Display(Name = "Permutation Count")]
    [Description("Number of permutations (default 5000)")]
    public int PermutationN { get; set; } = 5000;

    [Category("Diagnostics")]
    [Display(Name = "Jarque-Bera Test")]
    [Description("Residual normality via skewness and kurtosis")]
    public bool ComputeJarqueBera { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show Adjusted R²")]
    [Description("Report adjusted R² in results")]
    public bool ShowAdjustedR2 { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show AICc")]
    [Description("Report corrected Akaike Information Criterion")]
    public bool ShowAICc { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show Multiple R")]
    [Description("Report multiple correlation coefficient")]
    public bool ShowMultipleR { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show R²")]
    [Description("Report R² in results")]
    public bool ShowR2 { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show RMSE")]
    [Description("Report Root Mean Square Error")]
    public bool ShowRMSE { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show Sum of Squares")]
    [Description("Report sum of squares in results")]
    public bool ShowSS { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show Sy.x")]
    [Description("Report standard error of the estimate")]
    public bool ShowSyx { get; set; } = true;

    [Category("Confidence")]
    [Display(Name = "Calculate CI")]
    [Description("Whether to compute confidence intervals for parameters")]
    public bool CalcCI { get; set; } = true;

    /// <summary>
    /// NaN marks an unset bound; callers must test it with double.IsNaN, because NaN never compares
    /// equal to anything, itself included.
    /// </summary>
    [Category("Interpolation")]
    [Display(Name = "Interpolation X Min")]
    [Description("Minimum X for interpolation range (NaN = use data range)")]
    public double InterpolationXMin { get; set; } = double.NaN;

    [Category("Interpolation")]
    [Display(Name = "Interpolation X Max")]
    [Description("Maximum X for interpolation range (NaN = use data range)")]
    public double InterpolationXMax { get; set; } = double.NaN;

    [Category("Interpolation")]
    [Display(Name = "Interpolate Unknowns")]
    [Description("Predict Y for X values where Y is missing")]
    public bool InterpolateUnknowns { get; set; }

    [Category("Interpolation")]
    [Display(Name = "Interpolation Points")]
    [Description("Number of X points for interpolated line (0 = auto)")]
    public int InterpolationPoints { get; set; }

    [Category("Simple LR")]
    [Display(Name = "Departure from Linearity")]
    [Description("F-test for departure from linearity (requires replicates)")]
    public bool DepartureFromLinearity { get; set; }

    [Category("Simple LR")]
    [Display(Name = "Model Comparison")]
    [Description("Compare linear model vs null model")]
    public bool ModelComparison { get; set; }

    [Category("Simple LR")]
    [Display(Name = "CI for Y Predictions")]
    [Description("Compute confidence intervals for Y predictions")]
    public bool ComputeYCI { get; set; } = true;

    [Category("Simple LR")]
    [Display(Name = "CI for X Predictions")]
    [Description("Compute confidence intervals for inverse predictions (X from Y)")]
    public bool ComputeXCI { get; set; }

    [Category("Group Comparison")]
    [Display(Name = "Pairwise coefficient tests")]
    [Description("Test each coefficient (intercept, slope, dummies) for equality between all group pairs (Bonferroni-corrected)")]
    public bool ComputePairwiseTests { get; set; } = true;

    /// <summary>
    /// Computed on each read, not stored: true for any GroupColumnName with at least one
    /// non-whitespace character, so null, empty or all-space names give false.
    /// </summary>
    [Browsable(false)]
    public bool CanCompareGroups => !String.IsNullOrWhiteSpace(GroupColumnName);

    [Category("Model")]
    [Display(Name = "Constrain Intercept")]
    [Description("Force intercept to a specific value")]
    public bool ConstrainIntercept { get; set; } = false;

    [Category("Model")]
    [Display(Name = "Constrained Intercept Value")]
    [Description("Value to fix the intercept at (typically 0 for through-origin)")]
    public double ConstrainedInterceptValue { get; set; } = 0.0;

    /// <summary>
    /// The presentation options object exchanged through ExportOptions and ImportOptions; it starts
    /// as a fresh default instance.
    /// </summary>
    public LinearRegressionOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// Sets only the values that the property initializers do not; all other settings keep the
    /// defaults written on the properties.
    /// </summary>
    public LinearRegressionParameter(PreferencesService preferencesService)
    {
        this._preferencesService = preferencesService;
        AnalysisType = AllAnalysisTypes.LinearRegression;
        Groups = new List<string>();
        Alpha = 0.05;
        PerformNormalDistributionTests = true;
        // The preference is read once at construction, so later preference changes do not reach an
        // existing instance.
        RoundTo = (uint) _preferencesService.Current.DecimalPlaces;
    }

    /// <summary>
    /// Runs the main constructor first, then keeps at most the first two offered names; with fewer
    /// than two it keeps what there is, and a null list makes Take throw.
    /// </summary>
    public LinearRegressionParameter(PreferencesService preferencesService, List<string> possibleNames) : this(preferencesService)
    {
        PossibleNames = possibleNames.Take(2).ToList();
    }
    /// <summary>
    /// Copies the editor's ShowResidualPlotData flag into OutputOptions before handing it out, and
    /// returns that same object rather than a copy, so later edits to it show through
    /// OutputOptions.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
        return OutputOptions;
    }

    /// <summary>
    /// Accepts only LinearRegressionOutputOptions; any other options type, or null, returns at once
    /// and leaves the current settings unchanged.
    /// </summary>
    public void ImportOptions(IPresentationOptions options)
    {
        if (options is not LinearRegressionOutputOptions lo) return;
        OutputOptions = lo;
        // Mirrors the imported flag back to the parameter property, the reverse of ExportOptions,
        // so both hold the same value after a round trip.
        ShowResidualPlotData = lo.ShowResidualPlotData;
    }
}
