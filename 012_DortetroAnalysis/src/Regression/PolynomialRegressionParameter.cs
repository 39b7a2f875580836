/*
 * Carries every setting for a polynomial regression run. These cover the data selection (table,
 * column references, X/Y/group names and the hidden tuple and row lists), the model choices, the
 * diagnostic switches and the output switches. Attributes group the properties into Model, Method,
 * Confidence, Diagnostics and Output categories, hide internal lists with Browsable(false), and
 * tag the X, Y and group names with WizardSlot positions. The constructor fills the values that
 * have no initializer, one of them from the preferences service. ExportOptions and ImportOptions
 * keep the ShowResidualPlotData switch in step with the OutputOptions object that is exchanged
 * through IPresentationOptionsSource.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Preferences;
using Dortetro.Output.Options;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.Regression;

public class PolynomialRegressionParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Used only by the constructor, to read the decimal places once.
    /// </summary>
    private readonly PreferencesService _preferencesService;

    public AllAnalysisTypes AnalysisType { get; set; }
    public string TableName { get; set; }
    public List<string> ColumnReferences { get; set; }
    public uint RoundTo { get; set; }

    /// <summary>
    /// The Browsable(false) lists are not shown in the property editor and have no initializer, so
    /// they stay null until something assigns them.
    /// </summary>
    [Browsable(false)]
    public List<XYTuple> XYTuples { get; set; }
    [Browsable(false)]
    public List<XYTuple> IncompleteTuples { get; set; }
    /// <summary>
    /// X, Y and group names sit at position 0 of their WizardSlot kinds.
    /// </summary>
    [WizardSlot(WizardSlot.X, 0)]
    public string XName { get; set; }
    [WizardSlot(WizardSlot.Y, 0)]
    public string YName { get; set; }
    [WizardSlot(WizardSlot.Group, 0)]
    public string GroupColumnName { get; set; }
    [Browsable(false)]
    public List<string> Groups { get; set; }
    [Browsable(false)]
    public List<List<int>> IgnoredRowsByColumn { get; set; }
    public double Alpha { get; set; }

    /// <summary>
    /// Has no initializer; the constructor sets it to 2.
    /// </summary>
    [Category("Model")]
    [Display(Name = "Polynomial Degree")]
    [Description("2 = quadratic, 3 = cubic, 4 = quartic, ...")]
    public int Degree { get; set; }

    [Category("Model")]
    [Display(Name = "Auto Degree Selection")]
    [Description("Automatically find optimal degree by AIC/BIC/F-Test/CV")]
    public bool AutoDegreeSelection { get; set; }

    /// <summary>
    /// Defaults to 0 because nothing in this class assigns it.
    /// </summary>
    [Category("Model")]
    [Display(Name = "Regularization λ")]
    [Description("Penalty for Ridge/LASSO (0 = auto via CV)")]
    public double Lambda { get; set; }

    [Category("Diagnostics")]
    [Display(Name = "Robust SE (HC3)")]
    [Description("Heteroscedasticity-consistent standard errors")]
    public bool ComputeRobustSE { get; set; }

    [Category("Output")]
    [Display(Name = "Residual Plot Data")]
    [Description("Export Q-Q plot and Residual-vs-Fitted data")]
    public bool ShowResidualPlotData { get; set; }

    [Category("Output")]
    [Display(Name = "R/Python Code")]
    [Description("Generate R and Python code to reproduce the analysis")]
    public bool ShowReproductionCode { get; set; }

    [Browsable(false)]
    public List<string> PossibleNames { get; set; }
    [Browsable(false)]
    public List<string> XNames { get; set; } = [];
    /// <summary>
    /// Hidden from the property editor but still tagged for Y slot position 0, with Order = 1
    /// placing it after YName in that slot.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(WizardSlot.Y, 0, Order = 1)]
    public List<string> AllYNames { get; set; } = [];

    /// <summary>
    /// The auto-selection ceiling, 10 by default, set independently of Degree; this class does not
    /// check MaxDegree ≥ Degree.
    /// </summary>
    [Category("Model")]
    [Display(Name = "Max Degree (Auto)")]
    [Description("Maximum degree to test in auto selection (default 10)")]
    public int MaxDegree { get; set; } = 10;

    [Category("Model")]
    [Display(Name = "Method")]
    [Description("OLS, Orthogonal Polynomials, Spline, LOESS, Ridge, LASSO, Robust, Piecewise Linear")]
    public string PolynomialMethod { get; set; } = "OLS";

    [Category("Model")]
    [Display(Name = "Spline Knots")]
    [Description("Number of knots for Spline regression (default 3)")]
    public int SplineKnots { get; set; } = 3;

    [Category("Model")]
    [Display(Name = "LOESS Bandwidth")]
    [Description("Span for LOESS (0.2 = flexible, 0.9 = smooth)")]
    public double LOESSBandwidth { get; set; } = 0.75;

    [Category("Method")]
    [Display(Name = "Weighted Regression")]
    [Description("Weight structure: Uniform, 1/y-hat, 1/y-hat-squared")]
    public string WeightStructure { get; set; } = "Uniform";

    /// <summary>
    /// Expressed in percent (95.0), not as a fraction, and kept separate from Alpha; this class
    /// does not derive one from the other.
    /// </summary>
    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI and bands (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95.0;

    [Category("Confidence")]
    [Display(Name = "Prediction Intervals")]
    [Description("Show prediction interval band in addition to CI band")]
    public bool ComputePredictionIntervals { get; set; } = true;

    /// <summary>
    /// The diagnostics and output switches from here down default to true, so a new parameter set
    /// requests all of those sections unless they are turned off.
    /// </summary>
    [Category("Diagnostics")]
    [Display(Name = "K-Fold Cross-Validation")]
    [Description("CV-RMSE per degree for model comparison")]
    public bool PerformCrossValidation { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "K (Folds)")]
    [Description("Number of folds for cross-validation")]
    public int KFolds { get; set; } = 5;

    [Category("Diagnostics")]
    [Display(Name = "Normality Tests")]
    [Description("Shapiro-Wilk on residuals")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Durbin-Watson")]
    [Description("Autocorrelation test on residuals")]
    public bool PerformDurbinWatson { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "VIF Warning")]
    [Description("Show VIF for polynomial terms (+ centered VIF)")]
    public bool ShowVIF { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Breusch-Pagan")]
    [Description("Heteroscedasticity test on residuals")]
    public bool PerformBreuschPagan { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Standardized Coefficients (β)")]
    [Description("Beta weights for effect comparison")]
    public bool ShowStandardizedCoefficients { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Critical Points")]
    [Description("Compute extrema (min/max) and inflection points of the fitted curve")]
    public bool ShowCriticalPoints { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Equation as Text")]
    [Description("Copyable fitted polynomial equation")]
    public bool ShowEquation { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("APA-formatted result summary")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light summary of diagnostics")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Degree Comparison Table")]
    [Description("AIC/BIC/R²/CV-RMSE for each tested degree")]
    public bool ShowDegreeComparison { get; set; } = true;

    [Category("Output")]
    [Display(Name = "ANOVA Table")]
    [Description("F-test per polynomial term")]
    public bool ShowANOVATable { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("All diagnostic tests in one summary table")]
    public bool ShowOmnibusSummary { get; set; } = true;

    /// <summary>
    /// Starts as a fresh options object, and ImportOptions may replace it.
    /// </summary>
    public PolynomialRegressionOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// Sets the analysis type, an empty group list, Alpha 0.05 and Degree 2, and takes the rounding
    /// from the current preferences.
    /// </summary>
    public PolynomialRegressionParameter(PreferencesService preferencesService)
    {
        AnalysisType = AllAnalysisTypes.PolynomialRegression;
        _preferencesService = preferencesService;
        Groups = [];
        Alpha = 0.05;
        Degree = 2;
        // DecimalPlaces is read once here, so later preference changes do not affect an existing
        // parameter object.
        RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
    }

    /// <summary>
    /// Copies the editor's residual-plot switch into OutputOptions before returning it. The caller
    /// receives that same instance, not a copy, so later edits to it show up here too.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
        return OutputOptions;
    }

    public void ImportOptions(IPresentationOptions options)
    {
        // Options of any other type are ignored, and the current settings stay as they are.
        if (options is not PolynomialRegressionOutputOptions pfo)
        {
            return;
        }

        // The imported object itself becomes OutputOptions, and its switch is mirrored back into
        // the editor property so both sides agree.
        OutputOptions = pfo;
        ShowResidualPlotData = pfo.ShowResidualPlotData;
    }
}
