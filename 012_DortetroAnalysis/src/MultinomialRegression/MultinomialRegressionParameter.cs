/*
 * Holds the settings for one multinomial logistic regression run: the table, the outcome and
 * predictor columns, the coding, alpha and a set of diagnostic and output switches. Its attributes
 * control how a property grid shows each value: Browsable(false) hides the lists and
 * ReadOnly(true) locks the identity fields. The constructors fix the analysis type and take the
 * rounding precision from the preferences service. ExportOptions and ImportOptions copy the
 * boolean switches between this object and a MultinomialLogisticRegressionOutputOptions instance,
 * so the two stay in step when options are saved or restored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Analysis.Regression;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using Dortetro.Preferences;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.MultinomialRegression
{
    public class MultinomialRegressionParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
    {
        /// <summary>
        /// Used only to read DecimalPlaces in the constructor; nothing else in this class touches
        /// it.
        /// </summary>
        private readonly PreferencesService _preferencesService;

        /// <summary>
        /// ReadOnly(true) lets a property grid show the value but not edit it. The constructor sets
        /// it, so the grid cannot change which analysis this is.
        /// </summary>
        [ReadOnly(true)]
        public AllAnalysisTypes AnalysisType { get; set; }

        [ReadOnly(true)]
        public string TableName { get; set; }

        [Browsable(false)]
        public List<string> ColumnReferences { get; set; }

        /// <summary>
        /// Read once from preferences at construction. Later changes to the preferences do not
        /// reach an existing parameter object.
        /// </summary>
        public uint RoundTo { get; set; }

        /// <summary>
        /// Edited through PossibleNamesConverter. WizardSlot tags it as the Y slot, matching the X
        /// and Group tags on XNames and GroupColumnName.
        /// </summary>
        [Display(Name = "Y (Categorical Outcome)")]
        [TypeConverter(typeof(PossibleNamesConverter))]
        [WizardSlot(WizardSlot.Y)]
        public string YName { get; set; }

        /// <summary>
        /// Set only by the second constructor; with the first one it stays null.
        /// </summary>
        [Browsable(false)]
        public List<string> PossibleNames { get; set; }

        [Browsable(false)]
        [WizardSlot(WizardSlot.X)]
        public List<string> XNames { get; set; } = [];

        /// <summary>
        /// Starts as an empty list, not null, as do XNames, XYTuples, Groups and YCategories.
        /// Nothing in this class fills it.
        /// </summary>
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

        [Display(Name = "Reference Category")]
        public string ReferenceCategory { get; set; }

        /// <summary>
        /// Kept apart from ConfidenceLevel. With the defaults they pair as 0.05 and 95 %, but
        /// neither is derived from the other.
        /// </summary>
        [Display(Name = "Alpha")]
        public double Alpha { get; set; } = 0.05;

        [Browsable(false)]
        public List<string> YCategories { get; set; } = [];

        // ── Diagnostic toggles ──

        [Category("Confidence")]
        [Display(Name = "Confidence Level (%)")]
        [Description("Confidence level for CI (90, 95, or 99)")]
        public double ConfidenceLevel { get; set; } = 95.0;

        /// <summary>
        /// Defaults to true, like most switches here. PerformCrossValidation,
        /// ShowPredictedProbabilities, ShowResidualPlotData and ShowReproductionCode start false.
        /// </summary>
        [Category("Diagnostics")]
        [Display(Name = "VIF / Multicollinearity")]
        [Description("Variance Inflation Factors for predictors")]
        public bool ComputeVIF { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Hosmer-Lemeshow Test")]
        [Description("Goodness-of-fit test adapted for multinomial models")]
        public bool PerformHosmerLemeshow { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "Normality Tests")]
        [Description("Normality tests on generalized residuals")]
        public bool PerformNormalDistributionTests { get; set; } = true;

        [Category("Diagnostics")]
        [Display(Name = "K-Fold Cross-Validation")]
        [Description("CV-Accuracy and CV-Log-Loss")]
        public bool PerformCrossValidation { get; set; }

        /// <summary>
        /// Stays on this object only: ExportOptions and ImportOptions copy neither KFolds nor
        /// ConfidenceLevel.
        /// </summary>
        [Category("Diagnostics")]
        [Display(Name = "K (Folds)")]
        [Description("Number of folds for cross-validation")]
        public int KFolds { get; set; } = 5;

        // ── Output toggles ──

        [Category("Output")]
        [Display(Name = "Post-hoc Power")]
        [Description("Observed power for the model")]
        public bool PerformPowerAnalysis { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Predicted Probabilities")]
        [Description("Export predicted probabilities for all observations")]
        public bool ShowPredictedProbabilities { get; set; }

        [Category("Output")]
        [Display(Name = "Per-Category Metrics")]
        [Description("Sensitivity, Specificity, Precision, F1, Kappa per category")]
        public bool ShowPerCategoryMetrics { get; set; } = true;

        [Category("Output")]
        [Display(Name = "APA Format")]
        [Description("APA-formatted RRR results per category")]
        public bool ShowAPAFormat { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Assumption Summary")]
        [Description("Traffic-light: Sample Size, VIF, IIA, Model Fit")]
        public bool ShowAssumptionSummary { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Omnibus Summary")]
        [Description("All diagnostic tests in one table")]
        public bool ShowOmnibusSummary { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Residual Plot Data")]
        [Description("Generalized residuals vs fitted per category")]
        public bool ShowResidualPlotData { get; set; }

        [Category("Output")]
        [Display(Name = "R/Python Code")]
        [Description("Generate multinom()/LogisticRegression() reproduction code")]
        public bool ShowReproductionCode { get; set; } = false;

        // ── Row filtering ──

        [Browsable(false)]
        public Dictionary<string, Dictionary<int, string>> IgnoredRowsByColumn { get; set; }

        /// <summary>
        /// ImportOptions can replace this instance outright, so code that still holds the old
        /// reference no longer receives exported switch values.
        /// </summary>
        public MultinomialLogisticRegressionOutputOptions OutputOptions { get; set; } = new();

        /// <summary>
        /// Sets only the analysis type, Alpha and RoundTo. Every other property keeps its
        /// initializer value, so PossibleNames stays null.
        /// </summary>
        public MultinomialRegressionParameter(PreferencesService preferencesService)
        {
            _preferencesService = preferencesService;
            AnalysisType = AllAnalysisTypes.MultinomialLogisticRegression;
            Alpha = 0.05;
            RoundTo = (uint)_preferencesService.Current.DecimalPlaces;
        }

        /// <summary>
        /// Copies the column list, so later edits to the caller's list do not change PossibleNames.
        /// </summary>
        public MultinomialRegressionParameter(PreferencesService preferencesService, List<string> numericColumnNames)
            : this(preferencesService)
        {
            PossibleNames = new List<string>(numericColumnNames);
        }

        /// <summary>
        /// Writes the twelve boolean switches into the existing OutputOptions object and returns
        /// that same instance, not a copy. A later export therefore overwrites the values seen
        /// through the object returned earlier.
        /// </summary>
        public IPresentationOptions ExportOptions()
        {
            OutputOptions.ShowPredictedProbabilities = ShowPredictedProbabilities;
            OutputOptions.ComputeVIF = ComputeVIF;
            OutputOptions.PerformPowerAnalysis = PerformPowerAnalysis;
            OutputOptions.ShowPerCategoryMetrics = ShowPerCategoryMetrics;
            OutputOptions.PerformCrossValidation = PerformCrossValidation;
            OutputOptions.PerformNormalDistributionTests = PerformNormalDistributionTests;
            OutputOptions.PerformHosmerLemeshow = PerformHosmerLemeshow;
            OutputOptions.ShowAPAFormat = ShowAPAFormat;
            OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
            OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
            OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
            OutputOptions.ShowReproductionCode = ShowReproductionCode;
            return OutputOptions;
        }

        public void ImportOptions(IPresentationOptions options)
        {
            // Any other options type is ignored: the method returns before touching OutputOptions
            // or any switch.
            if (options is not MultinomialLogisticRegressionOutputOptions o) return;
            // Adopted by reference, so a later ExportOptions writes into the caller's object.
            OutputOptions = o;

            // Mirrors ExportOptions field for field, so importing the object that ExportOptions
            // returned leaves every switch unchanged.
            ShowPredictedProbabilities = o.ShowPredictedProbabilities;
            ComputeVIF = o.ComputeVIF;
            PerformPowerAnalysis = o.PerformPowerAnalysis;
            ShowPerCategoryMetrics = o.ShowPerCategoryMetrics;
            PerformCrossValidation = o.PerformCrossValidation;
            PerformNormalDistributionTests = o.PerformNormalDistributionTests;
            PerformHosmerLemeshow = o.PerformHosmerLemeshow;
            ShowAPAFormat = o.ShowAPAFormat;
            ShowAssumptionSummary = o.ShowAssumptionSummary;
            ShowOmnibusSummary = o.ShowOmnibusSummary;
            ShowResidualPlotData = o.ShowResidualPlotData;
            ShowReproductionCode = o.ShowReproductionCode;
        }
    }
}
