/*
 * Holds every setting for one logistic regression run: column choices bound to wizard slots,
 * method and model options, and diagnostic and output toggles that a property grid shows through
 * the Category, Display and Description attributes. The constructors fill the analysis type, alpha
 * and rounding from the preferences service. ExportOptions and ImportOptions then keep twelve of
 * the toggles in step with a LogisticRegressionOutputOptions object, which is how presentation
 * choices move through the IPresentationOptions interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Regression;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;

namespace Dortetro.Analysis.LogisticRegression
{
    public class LogisticRegressionParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
    {
        /// <summary>
        /// Read only by the constructors in this class, to take the decimal places for RoundTo.
        /// </summary>
        private readonly PreferencesService _preferencesService;

        /// <summary>
        /// ReadOnly(true) shows the value in a property grid but blocks editing there; the public
        /// setter still lets code, such as the constructor, assign it.
        /// </summary>
        [ReadOnly(true)] public AllAnalysisTypes AnalysisType { get; set; }
        [ReadOnly(true)] public string TableName { get; set; }
        /// <summary>
        /// Browsable(false) keeps this list out of a property grid, as with the other hidden
        /// members below.
        /// </summary>
        [Browsable(false)] public List<string> ColumnReferences { get; set; }

        /// <summary>
        /// Carries no attributes, so a property grid shows it and lets the user edit it; the
        /// constructor seeds it from the preferences.
        /// </summary>
        public uint RoundTo { get; set; }

        /// <summary>
        /// Shares wizard slot Y, index 0, with AllYNames below; the list is told apart by Order =
        /// 1.
        /// </summary>
        [Display(Name = "Y (Binary Outcome)")]
        [System.ComponentModel.TypeConverter(typeof(PossibleNamesConverter))]
        [Wizard.WizardSlot(Wizard.WizardSlot.Y, 0)]
        public string YName { get; set; }

        [Browsable(false)]
        [Wizard.WizardSlot(Wizard.WizardSlot.Y, 0, Order = 1)]
        public List<string> AllYNames { get; set; } = new();
        /// <summary>
        /// Set only by the second constructor; with the first constructor it stays null.
        /// </summary>
        [Browsable(false)] public List<string> PossibleNames { get; set; }

        [Browsable(false)]
        [Wizard.WizardSlot(Wizard.WizardSlot.X, 0)]
        public List<string> XNames { get; set; } = new();

        [Browsable(false)]
        [Wizard.WizardSlot(Wizard.WizardSlot.Group, 0)]
        public string GroupColumnName { get; set; }

        [Browsable(false)] public List<string> Groups { get; set; } = new();
        [Display(Name = "Categorical Coding")]
        public CategoricalCoding CategoricalCodingType { get; set; }
        [Browsable(false)] public List<string> ExpandedXNames { get; set; } = new();
        [Browsable(false)] public List<XYTuple> XYTuples { get; set; } = new();
        /// <summary>
        /// Has no initializer, so unlike the list properties around it this starts null, and
        /// readers must allow for that.
        /// </summary>
        [Browsable(false)] public Dictionary<string, Dictionary<int, string>> IgnoredRowsByColumn { get; set; }

        /// <summary>
        /// A fraction, such as 0.05; the constructor assigns the same value again.
        /// </summary>
        [Display(Name = "Alpha")]
        public double Alpha { get; set; } = 0.05;

        // Method selection
        [Category("Method")]
        [Display(Name = "Logistic Method")]
        [Description("Standard IRLS, Ridge, LASSO, Elastic Net, Firth (bias-corrected)")]
        public string LogisticMethod { get; set; } = "Standard";

        /// <summary>
        /// A separate flag from the LogisticMethod string, and one of the twelve toggles that
        /// ExportOptions and ImportOptions copy.
        /// </summary>
        [Category("Method")]
        [Display(Name = "Firth Bias Correction")]
        [Description("Penalized likelihood to handle separation and small-sample bias")]
        public bool UseFirthCorrection { get; set; } = false;

        [Category("Method")]
        [Display(Name = "Regularization λ")]
        [Description("Penalty strength for Ridge/LASSO/ElasticNet")]
        public double Lambda { get; set; } = 0.1;

        /// <summary>
        /// A mixing weight between penalties, unrelated to the significance level in Alpha.
        /// </summary>
        [Category("Method")]
        [Display(Name = "Elastic Net α")]
        [Description("Mixing: 0 = Ridge, 1 = LASSO")]
        public double ElasticNetAlpha { get; set; } = 0.5;

        [Category("Method")]
        [Display(Name = "Auto Model Selection")]
        [Description("None, Forward, Backward, Stepwise (by AIC)")]
        public string AutoSelection { get; set; } = "None";

        /// <summary>
        /// A plain int; nothing in this class limits it to the 0, 2 and 3 named in the description.
        /// </summary>
        [Category("Method")]
        [Display(Name = "Interaction Order")]
        [Description("0 = no interactions, 2 = 2-way, 3 = 3-way")]
        public int InteractionOrder { get; set; } = 0;

        [Category("Method")]
        [Display(Name = "Classification Cutoff")]
        [Description("Probability threshold for classification (0 = auto via Youden)")]
        public double ClassificationCutoff { get; set; } = 0.0;

        /// <summary>
        /// Given in percent, while Alpha is a fraction; 95.0 matches alpha 0.05, but the two are
        /// set on their own and nothing here keeps them in step.
        /// </summary>
        [Category("Confidence")]
        [Display(Name = "Confidence Level (%)")]
        [Description("Confidence level for CI (90, 95, or 99)")]
        public double ConfidenceLevel { get; set; } = 95.0;

        [Category("Diagnostics")]
        [Display(Name = "Hosmer-Lemeshow Test")]
        [Description("Goodness-of-fit test (10 groups)")]
        public bool PerformHosmerLemeshow { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "VIF / Multicollinearity")]
        [Description("Variance Inflation Factors for predictors")]
        public bool ComputeVIF { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Box-Tidwell Linearity")]
        [Description("Test linearity in the logit assumption")]
        public bool PerformBoxTidwell { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "K-Fold Cross-Validation")]
        [Description("CV-AUC and CV-Brier Score")]
        public bool PerformCrossValidation { get; set; } = false;

        /// <summary>
        /// Nothing in this class bounds the fold count; it is read together with
        /// PerformCrossValidation.
        /// </summary>
        [Category("Diagnostics")]
        [Display(Name = "K (Folds)")]
        [Description("Number of folds for cross-validation")]
        public int KFolds { get; set; } = 5;

        [Category("Diagnostics")]
        [Display(Name = "Normality Tests")]
        [Description("Normality tests on deviance residuals")]
        public bool PerformNormalDistributionTests { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Residual Plot Data")]
        [Description("Deviance residual vs fitted and leverage plot data")]
        public bool ShowResidualPlotData { get; set; } = false;

        /// <summary>
        /// Not among the toggles that ExportOptions and ImportOptions copy, so it keeps its own
        /// value across an import, as do ShowPseudoR2, ShowOddsRatios, ShowModelComparison and the
        /// AICc and likelihood flags.
        /// </summary>
        [Category("Output")]
        [Display(Name = "Classification Table")]
        [Description("Confusion matrix with Sensitivity, Specificity, PPV, NPV, Accuracy")]
        public bool ShowClassificationTable { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Pseudo R² Variants")]
        [Description("McFadden, Nagelkerke, Cox-Snell")]
        public bool ShowPseudoR2 { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Odds Ratios with CI")]
        [Description("exp(β) with confidence intervals")]
        public bool ShowOddsRatios { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Post-hoc Power")]
        [Description("Observed power for the model")]
        public bool PerformPowerAnalysis { get; set; } = true;

        [Category("Output")]
        [Display(Name = "APA Format")]
        [Description("APA-formatted OR results")]
        public bool ShowAPAFormat { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Assumption Summary")]
        [Description("Traffic-light: Linearity, VIF, Sample Size, H-L fit")]
        public bool ShowAssumptionSummary { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Model Comparison")]
        [Description("Compare multiple logistic models by AIC/AUC/Pseudo R²")]
        public bool ShowModelComparison { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Omnibus Summary")]
        [Description("All diagnostic tests in one table")]
        public bool ShowOmnibusSummary { get; set; } = true;

        [Category("Output")]
        [Display(Name = "R/Python Code")]
        [Description("Generate glm()/LogisticRegression reproduction code")]
        public bool ShowReproductionCode { get; set; } = false;

        [Category("Diagnostics")]
        [Display(Name = "Show AICc")]
        [Description("Report corrected Akaike Information Criterion")]
        public bool ShowAICc { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Show -2LL")]
        [Description("Report -2 Log Likelihood")]
        public bool ShowNeg2LL { get; set; } = false;

        [Category("Diagnostics")]
        [Display(Name = "Show Deviance")]
        [Description("Report residual deviance")]
        public bool ShowDeviance { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Show Log Likelihood")]
        [Description("Report log likelihood of fitted model")]
        public bool ShowLogLikelihood { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Show R² (McFadden)")]
        [Description("Report McFadden R² in results")]
        public bool ShowR2 { get; set; } = true;

        [Category("Confidence")]
        [Display(Name = "Calculate CI")]
        [Description("Whether to compute confidence intervals for coefficients")]
        public bool CalcCI { get; set; } = true;

        [Category("Interpolation")]
        [Display(Name = "Interpolate Unknowns")]
        [Description("Predict probabilities for new observations")]
        public bool InterpolateUnknowns { get; set; } = false;

        [Category("Interpolation")]
        [Display(Name = "Interpolation Points")]
        [Description("Number of points for predicted probability curve")]
        public int InterpolationPoints { get; set; } = 50;

        [Category("Model")]
        [Display(Name = "Include Intercept")]
        [Description("Include intercept term in the model")]
        public bool IncludeIntercept { get; set; } = true;

        /// <summary>
        /// Starts as a fresh object, but ImportOptions can swap in the caller's instance, after
        /// which both sides hold the same object.
        /// </summary>
        public LogisticRegressionOutputOptions OutputOptions { get; set; } = new();

        /// <summary>
        /// Writes the twelve toggles into OutputOptions and returns that same instance, not a copy,
        /// so later changes through the returned reference also change this parameter's options
        /// object. Fields of OutputOptions not written here keep whatever they held before.
        /// </summary>
        public Dortetro.Output.Options.IPresentationOptions ExportOptions()
        {
            OutputOptions.UseFirthCorrection = UseFirthCorrection;
            OutputOptions.PerformHosmerLemeshow = PerformHosmerLemeshow;
            OutputOptions.ComputeVIF = ComputeVIF;
            OutputOptions.PerformBoxTidwell = PerformBoxTidwell;
            OutputOptions.PerformPowerAnalysis = PerformPowerAnalysis;
            OutputOptions.PerformCrossValidation = PerformCrossValidation;
            OutputOptions.PerformNormalDistributionTests = PerformNormalDistributionTests;
            OutputOptions.ShowAPAFormat = ShowAPAFormat;
            OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
            OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
            OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
            OutputOptions.ShowReproductionCode = ShowReproductionCode;
            return OutputOptions;
        }

        public void ImportOptions(Dortetro.Output.Options.IPresentationOptions options)
        {
            // A null argument or any other options type fails the pattern, so the method returns
            // and nothing changes.
            if (options is not LogisticRegressionOutputOptions o) return;

            // Keeps the passed object itself rather than copying it, then mirrors its twelve
            // toggles into the properties so the grid shows the imported values.
            OutputOptions = o;
            UseFirthCorrection = o.UseFirthCorrection;
            PerformHosmerLemeshow = o.PerformHosmerLemeshow;
            ComputeVIF = o.ComputeVIF;
            PerformBoxTidwell = o.PerformBoxTidwell;
            PerformPowerAnalysis = o.PerformPowerAnalysis;
            PerformCrossValidation = o.PerformCrossValidation;
            PerformNormalDistributionTests = o.PerformNormalDistributionTests;
            ShowAPAFormat = o.ShowAPAFormat;
            ShowAssumptionSummary = o.ShowAssumptionSummary;
            ShowOmnibusSummary = o.ShowOmnibusSummary;
            ShowResidualPlotData = o.ShowResidualPlotData;
            ShowReproductionCode = o.ShowReproductionCode;
        }

        /// <summary>
        /// The preferences service is dereferenced at once, so a null argument throws here.
        /// AnalysisType is fixed to logistic regression, and RoundTo takes the current decimal
        /// places.
        /// </summary>
        public LogisticRegressionParameter(PreferencesService preferencesService)
        {
            _preferencesService = preferencesService;
            AnalysisType = AllAnalysisTypes.LogisticRegression;
            Alpha = 0.05;
            RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
        }

        /// <summary>
        /// Runs the first constructor, then fills the list of names a user can pick from.
        /// </summary>
        public LogisticRegressionParameter(PreferencesService preferencesService, List<string> numericColumnNames)
            : this(preferencesService)
        {
            // Copies into a new list, so later changes to the caller's list do not reach
            // PossibleNames; a null list throws ArgumentNullException.
            PossibleNames = new List<string>(numericColumnNames);
        }

    }
}
