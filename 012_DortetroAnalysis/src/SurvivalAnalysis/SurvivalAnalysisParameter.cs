/*
 * Holds every setting for one survival run: the column choices, the Kaplan-Meier, log-rank, Cox
 * and parametric switches, the reporting switches, and the arrays that are filled in before the
 * computation runs. A PreferencesService supplies the rounding digits at construction. The second
 * constructor also seeds the column choices from a list of numeric column names. Attributes on
 * each property decide how a descriptor-based editor shows it: hidden, read-only, grouped by
 * category, or tied to a wizard slot. ExportOptions and ImportOptions move a fixed set of eighteen
 * flags between these properties and the SurvivalAnalysisOutputOptions held in OutputOptions; the
 * other settings here are not part of that exchange.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Regression;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Dortetro.Analysis.SurvivalAnalysis;

/// <summary>
/// Parameters for Survival Analysis (Kaplan-Meier + Log-Rank + Cox PH).
/// </summary>
public class SurvivalAnalysisParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Read by the first constructor to seed RoundTo from the current preferences; no other member
    /// of this class reads it.
    /// </summary>
    private readonly PreferencesService _preferencesService;

    /// <summary>
    /// To be filled in at the definition of the analysis type.
    /// </summary>
    [ReadOnly(true)]
    public AllAnalysisTypes AnalysisType { get; set; }

    /// <summary>
    /// To be filled in in the beginning upon the call of the analysis
    /// </summary>
    [ReadOnly(true)]
    public string TableName { get; set; }

    /// <summary>
    /// Hidden from the editor by Browsable(false), and nothing in this class fills or reads it, so
    /// whatever it holds is assigned from outside.
    /// </summary>
    [Browsable(false)]
    public List<string> ColumnReferences { get; set; }

    /// <summary>
    /// Number of decimals for output, set in the constructor from the DecimalPlaces preference
    /// through an explicit cast to uint.
    /// </summary>
    public uint RoundTo { get; set; }

    /// <summary>
    /// Bound to the wizard's Y slot at index 0; the second constructor preselects the first numeric
    /// column here.
    /// </summary>
    [TypeConverter(typeof(PossibleNamesConverter))]
    [Display(Name = "Time Column")]
    [WizardSlot(WizardSlot.Y, 0)]
    public string TimeColumnName { get; set; }

    /// <summary>
    /// Read-only in the editor, yet the second constructor may store several names in this one
    /// string, joined with a comma and a space. The label's coding matches the defaults of
    /// EventCode (1) and CensorCode (0).
    /// </summary>
    [ReadOnly(true)]
    [Display(Name = "Treatment Columns  (1 = event, 0 = censored)")]
    [WizardSlot(WizardSlot.X, 0)]
    public string EventColumnName { get; set; }

    /// <summary>
    /// Hidden from the editor but still bound to the wizard's Group slot, so the editor cannot
    /// change it; only code or the wizard slot can.
    /// </summary>
    [Browsable(false)]
    [WizardSlot(WizardSlot.Group, 0)]
    public string GroupColumnName { get; set; }

    /// <summary>
    /// Significance level as a fraction, which the constructor sets to 0.05. It is stored apart
    /// from ConfidenceLevel, which is in percent, and nothing in this class keeps the two in step.
    /// </summary>
    [Display(Name = "Alpha (confidence level = 1−α)")]
    public double Alpha { get; set; }

    [Display(Name = "Stratification Column")]
    [Description("Column for stratified Cox PH (separate baseline hazard per stratum).")]
    [TypeConverter(typeof(PossibleNamesConverter))]
    public string StratificationColumn { get; set; }

    /// <summary>
    /// Has no editor attributes and no initializer, so it is null until a caller assigns it, as are
    /// the run-time arrays that follow.
    /// </summary>
    public string[] StratificationValues { get; set; }

    /// <summary>Event-type codes for competing risks (2..K). Set before run to enable Fine-Gray.</summary>
    public int[] CompetingRiskEventTypes { get; set; }
    /// <summary>Frailty cluster IDs (one per observation). Set before run for Gamma frailty.</summary>
    public string[] FrailtyClusterIds { get; set; }

    /// <summary>Start times for counting process (start,stop]; optional for time-dependent covariates.</summary>
    public double[] StartTimes { get; set; }
    /// <summary>Stop times for counting process; when set with StartTimes, Cox uses interval format.</summary>
    public double[] StopTimes { get; set; }
    /// <summary>[n][p] time-dependent covariate values (interval j for row i). Enables time-varying Cox.</summary>
    public double[][] TimeDependentCovariateData { get; set; }
    /// <summary>
    /// Names for the covariates held in TimeDependentCovariateData; null unless assigned, like the
    /// arrays around it.
    /// </summary>
    public string[] TimeDependentCovariateNames { get; set; }
    /// <summary>Event indicator for all rows (set by analysis; used to attach events to expanded intervals).</summary>
    public double[] EventValuesAllRows { get; set; }
    /// <summary>Group labels for all rows (set by analysis; used for stratification in expanded form).</summary>
    public string[] GroupLabelsAllRows { get; set; }

    /// <summary>
    /// Holds only a column name; the StartTimes and StopTimes arrays above are separate properties,
    /// and nothing in this class derives one from the other.
    /// </summary>
    [Display(Name = "Start Time Column (for time-dependent)")]
    [Description("Optional: column with interval start times. Enables counting process (start,stop] format for time-dependent covariates.")]
    [TypeConverter(typeof(PossibleNamesConverter))]
    public string StartTimeColumn { get; set; }

    /// <summary>
    /// Stored as one unparsed string, so splitting it on commas is left to the code that reads it.
    /// </summary>
    [Display(Name = "Time-Dependent Covariate Columns")]
    [Description("Comma-separated column names that change over time (used with start/stop format).")]
    public string TimeDependentColumns { get; set; }

    /// <summary>
    /// Has no initializer, so it holds CoxTieMethod's default member until it is set.
    /// </summary>
    [Display(Name = "Tie Handling Method")]
    [Description("Method for tied event times. Efron (default, more accurate) or Breslow (faster, classic).")]
    public CoxTieMethod TieMethod { get; set; }

    [Display(Name = "Cox Penalty")]
    [Description("Regularization for Cox PH: None, Ridge (L2), LASSO (L1).")]
    public CoxPenaltyType CoxPenalty { get; set; }

    /// <summary>
    /// The 0.1 default is stored whatever CoxPenalty holds; this class never checks the two
    /// together.
    /// </summary>
    [Display(Name = "Penalty Lambda")]
    [Description("Regularization strength (0 = no penalty). Only used when Cox Penalty is Ridge or LASSO.")]
    public double PenaltyLambda { get; set; } = 0.1;

    [Display(Name = "Frailty Column")]
    [Description("Column defining clusters/centers for Gamma frailty model (e.g. HospitalID, PatientID).")]
    [TypeConverter(typeof(PossibleNamesConverter))]
    public string FrailtyColumn { get; set; }

    /// <summary>
    /// Only a column name; the codes themselves go in CompetingRiskEventTypes, which this class
    /// does not fill from it. FrailtyColumn and FrailtyClusterIds are paired the same way.
    /// </summary>
    [Display(Name = "Competing Risk Event Type Column")]
    [Description("Column with event type codes (0=censored, 1=primary event, 2+=competing events). Enables Fine-Gray model.")]
    [TypeConverter(typeof(PossibleNamesConverter))]
    public string CompetingRiskColumn { get; set; }

    // Global definitions
    [Browsable(false)]
    public double[][] CoxCovariateMatrix { get; set; }
    [Browsable(false)]
    public string[] CoxCovariateNames { get; set; }
    /// <summary>
    /// Candidate column names. The second constructor copies the caller's list into a new one, so
    /// later changes to the caller's list do not show up here.
    /// </summary>
    [Browsable(false)]
    public List<string> PossibleNames { get; set; }

    #region KM & Confidence
    /// <summary>
    /// A free string rather than an enum, so any text is accepted here; the description names the
    /// three expected values.
    /// </summary>
    [Category("Kaplan-Meier")]
    [Display(Name = "Confidence Interval Method")]
    [Description("Greenwood (default), Log-log, Plain")]
    public string CIMethod { get; set; } = "Greenwood";

    /// <summary>
    /// In percent, not as a fraction: 95 here corresponds to an Alpha of 0.05, but each is set on
    /// its own.
    /// </summary>
    [Category("Kaplan-Meier")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for KM CI bands (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95;

    [Category("Kaplan-Meier")]
    [Display(Name = "Median Survival + CI")]
    [Description("Compute median survival time with confidence interval per group")]
    public bool ComputeMedianSurvival { get; set; } = true;

    [Category("Kaplan-Meier")]
    [Display(Name = "RMST (Restricted Mean)")]
    [Description("Compute restricted mean survival time")]
    public bool ComputeRMST { get; set; } = true;

    [Category("Kaplan-Meier")]
    [Display(Name = "Risk Table")]
    [Description("Number at risk per time point under the KM plot")]
    public bool ShowRiskTable { get; set; } = true;

    [Category("Kaplan-Meier")]
    [Display(Name = "Survival Summary (1y, 3y, 5y)")]
    [Description("Survival rates at fixed time points per group")]
    public bool ShowSurvivalSummary { get; set; } = true;
    #endregion

    #region Log-Rank Tests
    [Category("Log-Rank Tests")]
    [Display(Name = "Log-Rank Test")]
    [Description("Standard log-rank test (equal weighting)")]
    public bool PerformLogRank { get; set; } = true;

    [Category("Log-Rank Tests")]
    [Display(Name = "Gehan-Breslow-Wilcoxon")]
    [Description("Weights early events more heavily")]
    public bool PerformGehanBreslow { get; set; } = true;

    [Category("Log-Rank Tests")]
    [Display(Name = "Tarone-Ware")]
    [Description("Compromise between Log-Rank and Wilcoxon")]
    public bool PerformTaroneWare { get; set; } = true;

    [Category("Log-Rank Tests")]
    [Display(Name = "Pairwise Log-Rank")]
    [Description("Pairwise comparisons with Holm correction (for >2 groups)")]
    public bool PerformPairwiseLogRank { get; set; } = true;

    [Category("Log-Rank Tests")]
    [Display(Name = "Log-Rank Test for Trend")]
    [Description("Test for ordered group trend in survival")]
    public bool PerformLogRankTestForTrend { get; set; } = false;
    #endregion

    #region Cox Regression
    [Category("Cox Model")]
    [Display(Name = "Cox PH Regression")]
    [Description("Multivariate Cox Proportional Hazards model")]
    public bool PerformCox { get; set; }

    [Category("Cox Model")]
    [Display(Name = "PH Diagnostics")]
    [Description("Schoenfeld residuals + log-log plot for PH assumption")]
    public bool PerformPHDiagnostics { get; set; } = true;

    [Category("Cox Model")]
    [Display(Name = "Cox Residual Plots")]
    [Description("Cox-Snell, Martingale, Deviance, dfbeta residuals")]
    public bool ShowCoxResidualPlots { get; set; } = true;

    [Category("Cox Model")]
    [Display(Name = "Concordance Index")]
    [Description("C-Index for discrimination ability")]
    public bool ComputeConcordance { get; set; } = true;

    [Category("Cox Model")]
    [Display(Name = "Forest Plot (HR)")]
    [Description("Hazard Ratios with CI as forest plot")]
    public bool ShowForestPlot { get; set; } = true;

    [Category("Cox Model")]
    [Display(Name = "Adjusted Survival Curves")]
    [Description("Covariate-adjusted KM curves from Cox model (average over covariate distribution).")]
    public bool ShowAdjustedSurvival { get; set; } = false;

    [Category("Cox Model")]
    [Display(Name = "Firth's Penalized Cox")]
    [Description("Bias-corrected Cox PH for rare events (Firth penalization).")]
    public bool UseFirthPenalization { get; set; } = false;
    #endregion

    #region Cox Variable Selection
    [Category("Cox Variable Selection")]
    [Display(Name = "Stepwise Selection")]
    [Description("Automatic variable selection by AIC")]
    public bool PerformStepwise { get; set; } = false;

    /// <summary>
    /// A free string defaulting to "Both"; no enum or check limits it to the three names in the
    /// description.
    /// </summary>
    [Category("Cox Variable Selection")]
    [Display(Name = "Stepwise Method")]
    [Description("Forward, Backward, or Both")]
    public string StepwiseMethod { get; set; } = "Both";

    [Category("Cox Variable Selection")]
    [Display(Name = "Include Interactions")]
    [Description("Also consider 2-way interaction terms")]
    public bool StepwiseIncludeInteractions { get; set; } = true;
    #endregion

    #region Parametric
    [Category("Parametric")]
    [Display(Name = "Fit Parametric Models")]
    [Description("Weibull, Exponential, Lognormal, Log-Logistic, Gompertz, Gen. Gamma")]
    public bool FitParametricModels { get; set; } = true;

    [Category("Parametric")]
    [Display(Name = "Cure Rate Model")]
    [Description("Mixture cure model (fraction never experiencing event)")]
    public bool FitCureModel { get; set; } = false;

    [Category("Parametric")]
    [Display(Name = "AFT Model")]
    [Description("Accelerated Failure Time model (Weibull/Lognormal/Log-Logistic AFT).")]
    public bool ShowAFTModel { get; set; } = false;
    #endregion

    #region Cox Diagnostics
    [Category("Cox Diagnostics")]
    [Display(Name = "Pseudo R²")]
    public bool ShowPseudoR2 { get; set; } = false;

    [Category("Cox Diagnostics")]
    [Display(Name = "-2 Log Likelihood")]
    public bool ShowNeg2LL { get; set; } = false;

    [Category("Cox Diagnostics")]
    [Display(Name = "Parameter Correlation")]
    public bool ShowParameterCorrelation { get; set; } = false;

    [Category("Cox Diagnostics")]
    [Display(Name = "Multicollinearity (VIF)")]
    public bool ShowMulticollinearity { get; set; } = false;

    /// <summary>
    /// The Category attribute sets the grouping an editor shows, while the #region around it has no
    /// effect at run time. That is why this property sits in the Cox Diagnostics region but is
    /// grouped under Advanced.
    /// </summary>
    [Category("Advanced")]
    [Display(Name = "Landmark Time")]
    [Description("Conditional survival from a fixed landmark time (0 = disabled). Subjects who died/censored before landmark are excluded.")]
    public double LandmarkTime { get; set; } = 0.0;

    [Category("Cox Diagnostics")]
    [Display(Name = "Time-Dependent AUC")]
    [Description("Heagerty's C/D AUC(t) over time for Cox model discrimination.")]
    public bool ComputeTimeDependentAUC { get; set; } = false;

    [Category("Cox Diagnostics")]
    [Display(Name = "Uno's C-Statistic")]
    [Description("IPCW-corrected concordance less biased with heavy censoring.")]
    public bool ComputeUnoCStatistic { get; set; }

    [Category("Validation")]
    [Display(Name = "Bootstrap HR CIs")]
    [Description("BCa bootstrap confidence intervals for hazard ratios (B = BootstrapCount).")]
    public bool ComputeBootstrapHR { get; set; } = false;

    /// <summary>
    /// Resample count that goes with ComputeBootstrapHR; it is stored as given, and this class
    /// applies no bounds to it.
    /// </summary>
    [Category("Validation")]
    [Display(Name = "Bootstrap Count")]
    [Description("Number of bootstrap resamples for HR CIs.")]
    public int BootstrapCount { get; set; } = 1000;

    [Category("Validation")]
    [Display(Name = "Net Reclassification Index")]
    [Description("NRI comparing full Cox model vs null model.")]
    public bool ComputeNRI { get; set; } = false;
    #endregion

    #region Power Analysis
    [Category("Output")]
    [Display(Name = "Power Analysis")]
    [Description("Post-hoc power for the log-rank test")]
    public bool PerformPowerAnalysis { get; set; } = true;
    #endregion

    #region Reporting
    [Category("Output")]
    [Display(Name = "NNT (Number Needed to Treat)")]
    [Description("NNT from survival difference at time point")]
    public bool ComputeNNT { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Publication Summary")]
    [Description("Events/N, Median (CI), HR (CI), p in one line per group")]
    public bool ShowPublicationSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("APA-formatted results")]
    public bool ShowAPAFormat { get; set; } = true;
    #endregion

    #region Cox Diagnostics
    [Category("Cox Diagnostics")]
    [Display(Name = "Show AIC")]
    public bool ShowAIC { get; set; } = true;

    [Category("Cox Diagnostics")]
    [Display(Name = "Wald Test")]
    public bool ShowWaldTest { get; set; } = true;

    [Category("Cox Diagnostics")]
    [Display(Name = "Score Test")]
    public bool ShowScoreTest { get; set; } = true;
    #endregion

    #region Interpolation
    [Category("Interpolation")]
    [Display(Name = "Interpolate Survival")]
    [Description("Compute survival estimates at custom time points")]
    public bool InterpolateSurvival { get; set; } = false;

    /// <summary>
    /// Has no initializer, so it starts at 0; the class does not relate it to InterpolateSurvival.
    /// </summary>
    [Category("Interpolation")]
    [Display(Name = "Interpolation Points")]
    [Description("Number of time points for survival curve interpolation")]
    public int InterpolationPoints { get; set; }
    #endregion

    #region Survival Output
    [Category("Advanced")]
    [Display(Name = "CIF Table + Gray's Test")]
    [Description("Cumulative Incidence Function table and Gray's test for competing risks.")]
    public bool ShowExtendedCompetingRisks { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light summary: PH violation, N/events ratio, multicollinearity.")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Parametric")]
    [Display(Name = "Parametric GOF Tests")]
    [Description("KS and AD goodness-of-fit tests plus Q-Q plot data for parametric models.")]
    public bool ShowParametricGOF { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Custom Survival Timepoints")]
    [Description("Comma-separated times for S(t) table (e.g. '6,12,24,36'). Empty = auto.")]
    public string CustomTimepoints { get; set; } = "";

    [Category("Output")]
    [Display(Name = "Diagnostic Plot Data")]
    [Description("Export Schoenfeld and Martingale residual data for external plotting.")]
    public bool ShowDiagnosticPlotData { get; set; } = false;

    [Category("Output")]
    [Display(Name = "R/Python Reproduction Code")]
    [Description("Generate R (survival) and Python (lifelines) code to reproduce analysis.")]
    public bool ShowReproductionCode { get; set; } = false;

    [Category("Output")]
    [Display(Name = "Risk Score Deciles")]
    [Description("Cox risk score decile table with observed vs expected events.")]
    public bool ShowRiskScoreDeciles { get; set; }

    [Category("Diagnostics")]
    [Display(Name = "Calibration Plot")]
    [Description("Plot predicted vs observed survival at a fixed time point")]
    public bool ShowCalibrationPlot { get; set; }
    #endregion

    #region Subgroup Analysis
    [Category("Advanced")]
    [Display(Name = "Subgroup Analysis")]
    [Description("Forest plot of HR by subgroups with interaction test")]
    public bool PerformSubgroupAnalysis { get; set; } = false;
    #endregion

    #region Model Comparison
    [Category("Output")]
    [Display(Name = "Model Comparison")]
    [Description("Compare Cox models with different covariates via AIC/BIC")]
    public bool ShowModelComparison { get; set; }
    #endregion

    #region RMSE

    [Category("Diagnostics")]
    [Display(Name = "Show RMSE")]
    [Description("Report RMSE for parametric models")]
    public bool ShowRMSE { get; set; } = false;
    #endregion

    #region Diagnostic: Show AICc and R²
    [Category("Diagnostics")]
    [Display(Name = "Show AICc")]
    [Description("Report corrected Akaike Information Criterion for Cox model")]
    public bool ShowAICc { get; set; } = true;

    [Category("Diagnostics")]
    [Display(Name = "Show R²")]
    [Description("Report R² in survival results")]
    public bool ShowR2 { get; set; } = true;
    #endregion

    #region Confidence
    [Category("Confidence")]
    [Display(Name = "Calculate CI")]
    [Description("Whether to compute confidence intervals for hazard ratios")]
    public bool CalcCI { get; set; } = true;
    #endregion

    #region Censor Code
    /// <summary>
    /// Has no initializer, so the censor code starts at 0, matching the coding in the
    /// EventColumnName label; EventCode below starts at 1.
    /// </summary>
    [Category("Data")]
    [Display(Name = "Censor Code")]
    [Description("Value in the event column indicating censored observation (default 0)")]
    public int CensorCode { get; set; }
    #endregion

    #region Event Code
    [Category("Data")]
    [Display(Name = "Event Code")]
    [Description("Value in the event column indicating an event occurred (default 1)")]
    public int EventCode { get; set; } = 1;
    #endregion

    #region Output: Tabulate Survival Data
    [Category("Output")]
    [Display(Name = "Tabulate Survival Data")]
    [Description("Show survival table with number at risk, events, and survival probability at each time")]
    public bool TabulateSurvival { get; set; } = true;
    #endregion

    #region Internal Data Storage
    /// <summary>
    /// Collection expressions start these three lists empty, so they are non-null on a new
    /// instance; nothing in this class adds to them.
    /// </summary>
    [Browsable(false)]
    public List<double> TimeValues { get; set; } = [];
    [Browsable(false)]
    public List<double> EventValues { get; set; } = [];
    [Browsable(false)]
    public List<string> GroupLabels { get; set; } = [];
    #endregion

    /// <summary>
    /// Full output options if configured via wizard or template.
    /// </summary>
    public SurvivalAnalysisOutputOptions OutputOptions { get; set; } = new SurvivalAnalysisOutputOptions();

    /// <summary>
    /// Base constructor: it fixes the analysis type, sets Alpha to 0.05 and takes the rounding
    /// digits from the current preferences. preferencesService must not be null, because its
    /// Current property is read at once.
    /// </summary>
    public SurvivalAnalysisParameter(PreferencesService preferencesService)
    {
        _preferencesService = preferencesService;
        AnalysisType = AllAnalysisTypes.SurvivalAnalysis;
        Alpha = 0.05;
        RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
    }

    /// <summary>
    /// Runs the base constructor first, then seeds the column choices. For example, ["Months",
    /// "Died", "Relapse"] gives TimeColumnName "Months" and EventColumnName "Died, Relapse". A
    /// one-item list sets only the time column, and an empty list sets neither and leaves
    /// PossibleNames empty.
    /// </summary>
    public SurvivalAnalysisParameter(PreferencesService preferencesService, List<string> numericColumnNames)
        : this(preferencesService)
    {
        // Takes a copy rather than the caller's list; a null argument makes the List constructor
        // throw ArgumentNullException before any column is chosen.
        PossibleNames = new List<string>(numericColumnNames);
        if (numericColumnNames.Count >= 1)
        {
            TimeColumnName = numericColumnNames[0];
        }
        if (numericColumnNames.Count >= 2)
        {
            // Every column after the first is joined into one string, so with three or more
            // numeric columns the event field holds several names at once.
            EventColumnName = string.Join(", ", numericColumnNames.Skip(1));
        }
    }

    /// <summary>
    /// Export the output options.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        // Writes the current property values into OutputOptions, overwriting whatever those
        // eighteen fields held, so at export time this parameter's own properties take precedence.
        OutputOptions.PerformStepwise = PerformStepwise;
        OutputOptions.StepwiseIncludeInteractions = StepwiseIncludeInteractions;
        OutputOptions.UseFirthPenalization = UseFirthPenalization;
        OutputOptions.ShowAFTModel = ShowAFTModel;
        OutputOptions.ComputeTimeDependentAUC = ComputeTimeDependentAUC;
        OutputOptions.ComputeBootstrapHR = ComputeBootstrapHR;
        OutputOptions.ShowAdjustedSurvival = ShowAdjustedSurvival;
        OutputOptions.ComputeNRI = ComputeNRI;
        OutputOptions.ComputeUnoCStatistic = ComputeUnoCStatistic;
        OutputOptions.ShowParametricGOF = ShowParametricGOF;
        OutputOptions.ShowExtendedCompetingRisks = ShowExtendedCompetingRisks;
        OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
        OutputOptions.ShowAPAFormat = ShowAPAFormat;
        OutputOptions.ShowDiagnosticPlotData = ShowDiagnosticPlotData;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        OutputOptions.ShowRiskScoreDeciles = ShowRiskScoreDeciles;
        OutputOptions.ShowCalibrationPlot = ShowCalibrationPlot;
        OutputOptions.ShowModelComparison = ShowModelComparison;
        // Returns the same object held in OutputOptions, not a copy, so later changes a caller
        // makes to it are also seen through this parameter.
        return OutputOptions;
    }

    /// <summary>
    /// Import presentation options including analysis settings.
    /// </summary>
    public void ImportOptions(IPresentationOptions options)
    {
        // Any other options type, or null, fails the pattern match, and the method returns with
        // every setting left as it was.
        if (options is not SurvivalAnalysisOutputOptions survivalOptions)
            return;

        // The incoming object replaces OutputOptions by reference before its flags are read back,
        // so this parameter and the caller then share one instance. The eighteen flags copied
        // below are the same ones ExportOptions writes, so an export followed by an import
        // restores them unchanged; settings such as Alpha or the column names are not touched.
        OutputOptions = survivalOptions;

        // Restore analysis settings from the export payload
        PerformStepwise = survivalOptions.PerformStepwise;
        StepwiseIncludeInteractions = survivalOptions.StepwiseIncludeInteractions;
        UseFirthPenalization = survivalOptions.UseFirthPenalization;
        ShowAFTModel = survivalOptions.ShowAFTModel;
        ComputeTimeDependentAUC = survivalOptions.ComputeTimeDependentAUC;
        ComputeBootstrapHR = survivalOptions.ComputeBootstrapHR;
        ShowAdjustedSurvival = survivalOptions.ShowAdjustedSurvival;
        ComputeNRI = survivalOptions.ComputeNRI;
        ComputeUnoCStatistic = survivalOptions.ComputeUnoCStatistic;
        ShowParametricGOF = survivalOptions.ShowParametricGOF;
        ShowExtendedCompetingRisks = survivalOptions.ShowExtendedCompetingRisks;
        ShowAssumptionSummary = survivalOptions.ShowAssumptionSummary;
        ShowAPAFormat = survivalOptions.ShowAPAFormat;
        ShowDiagnosticPlotData = survivalOptions.ShowDiagnosticPlotData;
        ShowReproductionCode = survivalOptions.ShowReproductionCode;
        ShowRiskScoreDeciles = survivalOptions.ShowRiskScoreDeciles;
        ShowCalibrationPlot = survivalOptions.ShowCalibrationPlot;
        ShowModelComparison = survivalOptions.ShowModelComparison;
    }
}
