/*
 * Holds the settings for a one-sample analysis, which OneSampleAnalysisManager reads to decide
 * which tests to request and which to compute itself. The output options, column name and raw
 * values are hidden from property browsing. The column name is bound to the wizard's Y slot. Most
 * tests default to on; the sign test, TOST, Bayes factor, bootstrap and D'Agostino-Pearson default
 * to off.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.OneSampleAnalysis;

public class OneSampleAnalysisParameter: ObservableObject, IAnalysisParameter
{
    [Browsable(false)]
    public IPresentationOptions OutputOptions { get; set; }
    public uint RoundTo { get; set; }
    public AllAnalysisTypes AnalysisType { get; set; } =
        AllAnalysisTypes.OneSampleAnalysis; //Particular analysis type identifier
    public string TableName { get; set; } = string.Empty;  // Name of used data table (i.E. CSV table)s
    public List<string> ColumnReferences { get; set; } = new();
    [Browsable(false)]
    [WizardSlot(WizardSlot.Y)]
    public string DataColumnName { get; set; } = string.Empty;
    [Browsable(false)]
    public double[] DataValues { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Alpha drives the normality pass check, the sign test and the power critical value.
    /// </summary>
    public double Alpha { get; set; } = 0.05;
    /// <summary>
    /// The confidence level is in percent and is passed on separately from Alpha. Nothing here
    /// keeps the two consistent.
    /// </summary>
    public double ConfidenceLevel { get; set; } = 95.0;

    // Main analysis features
    [Display(Name = "One-sample t-test")]
    public bool PerformOneSampleT { get; set; } = true;

    /// <summary>
    /// The sign test compares each value strictly against this reference.
    /// </summary>
    [Display(Name = "Reference value (μ₀)")]
    [Description("Null-hypothesis value tested against the sample mean / median.")]
    public double ReferenceValue { get; set; }
    [Display(Name = "Alternative")]
    public OneSampleAlternative Alternative { get; set; }

    [Display(Name = "Wilcoxon signed-rank")]
    public bool PerformWilcoxon { get; set; } = true;
    [Display(Name = "Sign test")]
    public bool PerformSignTest { get; set; }

    [Display(Name = "Equivalence test (TOST)")]
    public bool ComputeEquivalenceTest { get; set; }
    /// <summary>
    /// The bound is passed unchanged to the descriptive-statistics request.
    /// </summary>
    [Display(Name = "Equivalence bound (SD units)")]
    public double EquivalenceBound { get; set; } = 0.5;

    /// <summary>
    /// Power is computed only if the t-test also ran and produced a Cohen's d.
    /// </summary>
    [Display(Name = "Power analysis (post-hoc)")]
    public bool PerformPowerAnalysis { get; set; } = true;
    /// <summary>
    /// The Bayes factor also needs a performed t-test, since it is built from the t statistic and
    /// N.
    /// </summary>
    [Display(Name = "Bayes factor (BF₁₀)")]
    public bool ComputeBayesFactor { get; set; }

    [Display(Name = "Bootstrap CI for d")]
    public bool ComputeBootstrapCI { get; set; }
    [Display(Name = "Bootstrap resamples")]
    public int BootstrapCount { get; set; } = 1000;

    [Display(Name = "Huber M-estimator + trimmed mean")]
    public bool ShowRobust { get; set; } = true;

    [Display(Name = "Shapiro-Wilk")]
    public bool PerformShapiroWilk { get; set; } = true;
    [Display(Name = "Anderson-Darling")]
    public bool PerformAndersonDarling { get; set; } = true;
    [Display(Name = "Lilliefors / KS")]
    public bool PerformKS { get; set; } = true;
    [Display(Name = "D'Agostino-Pearson")]
    public bool PerformDAgostino { get; set; }

    [Display(Name = "QQ plot data")]
    public bool ShowDiagnosticPlotData { get; set; } = true;
    [Display(Name = "Main distribution plot")]
    public bool ShowMainDistributionPlot { get; set; } = true;
    [Display(Name = "Normal-curve overlay")]
    public bool ShowNormalCurveOverlay { get; set; } = true;
}
