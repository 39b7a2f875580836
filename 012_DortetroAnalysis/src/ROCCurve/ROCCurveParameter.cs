/*
 * Holds the settings and data for a ROC curve run. Wizard-slot properties record which columns
 * hold the score, outcome and group. Hidden list properties carry the values ROCCurveManager
 * reads, and the categorised properties appear as editable options. ExportOptions and
 * ImportOptions keep four output flags in step with a ROCCurveOutputOptions instance.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;

namespace Dortetro.Analysis.ROCCurve
{
    public class ROCCurveParameter : ObservableObject, IAnalysisParameter, Dortetro.Output.Options.IPresentationOptionsSource
    {
        #region Properties

        public string TableName { get; set; } = null!;
        public List<string> ColumnReferences { get; set; } = null!;
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.ROCCurve;
        public uint RoundTo { get; set; } = 4;

        [Browsable(false)]
        [WizardSlot(WizardSlot.X, 0)]
        public string ScoreColumnName { get; set; } = null!;

        [Browsable(false)]
        [WizardSlot(WizardSlot.Y, 0)]
        public string OutcomeColumnName { get; set; } = null!;

        /// <summary>
        /// Labels are matched to score rows by index and read only when CompareGroups is true. Rows
        /// past the end of this list belong to no named group.
        /// </summary>
        [Browsable(false)]
        public List<string> GroupColumn { get; set; }

        [Browsable(false)]
        [WizardSlot(WizardSlot.Group, 0)]
        public string GroupColumnName { get; set; }

        /// <summary>
        /// Must hold at least one value or PerformROCCurve throws. A NaN entry drops its row.
        /// </summary>
        [Browsable(false)]
        public List<double> ScoreColumn { get; set; } = new List<double>();

        /// <summary>
        /// A row is positive only when its value equals PositiveValue exactly. Every other non-NaN
        /// value counts as negative.
        /// </summary>
        [Browsable(false)]
        public List<double> BinaryOutcomeColumn { get; set; } = new List<double>();

        /// <summary>
        /// Less negates the scores before the threshold sweep, and the reported cutoff is negated
        /// back.
        /// </summary>
        [Category("Method")]
        [Display(Name = "Direction")]
        [Description("Greater: higher scores predict positive; Less: lower scores predict positive")]
        public ROCDirection Direction { get; set; } = ROCDirection.Greater;

        [Category("Method")]
        [Display(Name = "Positive Value")]
        [Description("The value in the outcome column that represents a positive case (1 by default)")]
        public double PositiveValue { get; set; } = 1;

        /// <summary>
        /// Turned into a two-sided normal critical value, about 1.96 for 95, which all three CI
        /// methods use. It is also written into the R snippet as a fraction.
        /// </summary>
        [Category("Confidence")]
        [Display(Name = "Confidence Level (%)")]
        [Description("Confidence level for AUC CI (90, 95, or 99)")]
        public double ConfidenceLevel { get; set; } = 95.0;

        /// <summary>
        /// Only decides the Significant flag of the pairwise group comparisons.
        /// </summary>
        [Category("Confidence")]
        [Display(Name = "Alpha")]
        [Description("Significance level")]
        public double Alpha { get; set; } = 0.05;

        [Category("Method")]
        [Display(Name = "AUC CI Method")]
        [Description("Method for computing AUC confidence interval")]
        public AUCCIMethod CIMethod { get; set; } = AUCCIMethod.DeLong;

        [Category("Optimal Cutoff")]
        [Display(Name = "Cutoff Method")]
        [Description("Method for determining the optimal threshold")]
        public CutoffMethod OptimalCutoffMethod { get; set; } = CutoffMethod.YoudenIndex;

        /// <summary>
        /// Read only under its method. The first threshold always has specificity 1, so any target
        /// up to 1 is reachable.
        /// </summary>
        [Category("Optimal Cutoff")]
        [Display(Name = "Custom Specificity Target")]
        [Description("Target specificity for cutoff selection (only used with TargetSpecificity method)")]
        public double TargetSpecificity { get; set; } = 0.90;

        [Category("Optimal Cutoff")]
        [Display(Name = "Custom Sensitivity Target")]
        [Description("Target sensitivity for cutoff selection (only used with TargetSensitivity method)")]
        public double TargetSensitivity { get; set; } = 0.90;

        [Category("Partial AUC")]
        [Display(Name = "Compute Partial AUC")]
        [Description("Compute partial AUC over a restricted FPR or TPR range")]
        public bool ComputePartialAUC { get; set; } = false;

        /// <summary>
        /// Bounds a window on the FPR axis. The area is not rescaled, and a lower bound at or above
        /// the upper bound gives 0.
        /// </summary>
        [Category("Partial AUC")]
        [Display(Name = "pAUC FPR Lower")]
        [Description("Lower bound of FPR range for partial AUC")]
        public double PartialFPRLower { get; set; } = 0.0;

        [Category("Partial AUC")]
        [Display(Name = "pAUC FPR Upper")]
        [Description("Upper bound of FPR range for partial AUC")]
        public double PartialFPRUpper { get; set; } = 0.20;

        /// <summary>
        /// Enables both the split by group labels and the pairwise AUC tests. Without it, all rows
        /// form one group named "All".
        /// </summary>
        [Category("Output")]
        [Display(Name = "Compare Groups")]
        [Description("Compare ROC curves between groups (DeLong test)")]
        public bool CompareGroups { get; set; } = false;

        [Category("Output")]
        [Display(Name = "APA Format")]
        [Description("APA-formatted ROC results")]
        public bool ShowAPAFormat { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Coordinates Table")]
        [Description("Full ROC coordinates (Threshold, Sensitivity, Specificity, PPV, NPV)")]
        public bool ShowCoordinatesTable { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Performance at Cutoffs")]
        [Description("Show performance at key cutoff points (0.1, 0.2, ..., 0.9)")]
        public bool ShowPerformanceAtCutoffs { get; set; } = true;

        [Category("Output")]
        [Display(Name = "Reproduction Code")]
        [Description("R and Python code to reproduce analysis")]
        public bool ShowReproductionCode { get; set; } = false;

        public ROCCurveOutputOptions OutputOptions { get; set; } = new ROCCurveOutputOptions();

        /// <summary>
        /// Copies the four flags into the stored OutputOptions and returns that same instance.
        /// </summary>
        public IPresentationOptions ExportOptions()
        {
            OutputOptions.CompareGroups = CompareGroups;
            OutputOptions.ShowAPAFormat = ShowAPAFormat;
            OutputOptions.ShowReproductionCode = ShowReproductionCode;
            OutputOptions.ComputePartialAUC = ComputePartialAUC;
            return OutputOptions;
        }

        /// <summary>
        /// Options of any other type are ignored. A matching instance replaces OutputOptions, and
        /// its four flags overwrite the properties here.
        /// </summary>
        public void ImportOptions(IPresentationOptions options)
        {
            if (options is not ROCCurveOutputOptions roc) return;
            OutputOptions = roc;
            CompareGroups = roc.CompareGroups;
            ShowAPAFormat = roc.ShowAPAFormat;
            ShowReproductionCode = roc.ShowReproductionCode;
            ComputePartialAUC = roc.ComputePartialAUC;
        }

        #endregion
    }
}
