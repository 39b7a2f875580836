/*
 * Holds the inputs and settings of one Bland–Altman agreement analysis and keeps its display
 * toggles in step with a BlandAltmanOutputOptions object. Data arrives as a table name, column
 * references, a group column name and data column names, plus the extracted values in GroupColumn
 * and DataColumns. The group and data column names carry wizard-slot attributes. ExportOptions
 * copies this object's flags into OutputOptions and hands that same instance back; ImportOptions
 * does the reverse and adopts the passed instance as OutputOptions. Numeric settings are not
 * carried by either method and stay only on this class: Alpha, ConfidenceLevel, DemingLambda, the
 * acceptable limits, RoundTo and BootstrapCount.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;

namespace Dortetro.Analysis.BlandAltman;

/// <summary>
/// Although it derives from ObservableObject, every property here is a plain auto-property, so
/// assigning one raises no PropertyChanged notification.
/// </summary>
public class BlandAltmanParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.BlandAltman;

    public string TableName { get; set; }
    public List<string> ColumnReferences { get; set; }

    [WizardSlot(WizardSlot.Group, 0)]
    public string GroupColumnName { get; set; }

    [WizardSlot(WizardSlot.X, 0)]
    public ReadOnlyCollection<string> DataColumnNames { get; set; }

    /// <summary>
    /// GroupColumn starts null while DataColumns below starts as an empty list, so code reading
    /// DataColumns before data is loaded sees zero columns rather than null.
    /// </summary>
    public List<string> GroupColumn { get; set; }
    public List<List<double>> DataColumns { get; set; } = new();

    public string MethodAName { get; set; }
    public string MethodBName { get; set; }

    /// <summary>
    /// UsePercentage and UseRatio are independent flags; nothing in this class stops both being
    /// true at once.
    /// </summary>
    [Display(Name = "Percentage Differences")]
    public bool UsePercentage { get; set; }

    [Display(Name = "Ratio (A / B)")]
    public bool UseRatio { get; set; }

    /// <summary>
    /// The symmetric limit and the asymmetric upper and lower limits all default to 0.0; this class
    /// does not decide which of them applies.
    /// </summary>
    [Display(Name = "Acceptable Limit")]
    public double AcceptableLimit { get; set; }

    [Display(Name = "Acceptable Limit (upper, asymmetric)")]
    public double AcceptableLimitUpper { get; set; }

    [Display(Name = "Acceptable Limit (lower, asymmetric)")]
    public double AcceptableLimitLower { get; set; }

    public uint RoundTo { get; set; } = 4;

    /// <summary>
    /// Alpha and ConfidenceLevel are separate properties with matching defaults, 0.05 and 95 %;
    /// setting one does not update the other.
    /// </summary>
    public double Alpha { get; set; } = 0.05;
    public bool PerformNormalDistributionTests { get; set; } = true;

    [Display(Name = "Proportional Bias Test")]
    public bool ProportionalBiasTest { get; set; } = true;

    #region Regression & Confidence

    [Display(Name = "Include Deming Regression")]
    public bool IncludeDeming { get; set; } = true;

    [Display(Name = "Include Passing-Bablok")]
    public bool IncludePassingBablok { get; set; } = true;

    [Category("Regression")]
    [Display(Name = "Deming λ (Variance Ratio)")]
    public double DemingLambda { get; set; } = 1.0;

    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for LoA and CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95.0;

    [Category("Output")]
    [Display(Name = "Correlation (Pearson + ICC)")]
    [Description("Pearson correlation and ICC between methods")]
    public bool ShowCorrelation { get; set; } = true;

    [Category("Output")]
    [Display(Name = "CI for Bias and LoA")]
    [Description("Confidence intervals for mean bias and limits of agreement")]
    public bool ShowCIForLoA { get; set; } = true;

    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("APA-formatted agreement summary")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Features")]
    [Display(Name = "Concordance Correlation Coefficient")]
    [Description("Lin's CCC with 95% CI")]
    public bool ComputeCCC { get; set; } = true;

    [Category("Features")]
    [Display(Name = "Non-parametric LoA")]
    [Description("Percentile-based LoA when normality fails")]
    public bool ComputeNonParametricLoA { get; set; } = true;

    [Category("Features")]
    [Display(Name = "Repeatability Coefficients")]
    [Description("Within-subject SD, RC, CV%")]
    public bool ShowRepeatability { get; set; } = true;

    /// <summary>
    /// ComputeBootstrapCI is the only Features toggle that defaults to false; BootstrapCount, 1000
    /// by default, is a plain int with no range check in this class.
    /// </summary>
    [Category("Features")]
    [Display(Name = "Bootstrap CI for Bias/LoA")]
    [Description("BCa Bootstrap confidence intervals")]
    public bool ComputeBootstrapCI { get; set; }

    [Category("Features")]
    [Display(Name = "Bootstrap Iterations")]
    [Description("Number of bootstrap resamples")]
    public int BootstrapCount { get; set; } = 1000;

    [Category("Tests")]
    [Display(Name = "Heteroscedasticity Test")]
    [Description("Breusch-Pagan test for non-constant variance")]
    public bool TestHeteroscedasticity { get; set; } = true;

    [Category("Tests")]
    [Display(Name = "Outlier Detection")]
    [Description("Detect outliers via ±3SD and IQR")]
    public bool DetectOutliers { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Sample Size Estimation")]
    [Description("Required N for desired LoA precision")]
    public bool ShowSampleSize { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Extended ICC")]
    [Description("ICC(2,1) agreement with 95% CI")]
    public bool ShowExtendedICC { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Tolerance Interval")]
    [Description("95/95 tolerance interval for differences")]
    public bool ShowToleranceInterval { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light assumption checks")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Omnibus Summary")]
    [Description("Compact one-row summary of all key measures")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Diagnostic Plot Data")]
    [Description("Q-Q and histogram data for differences")]
    public bool ShowDiagnosticPlotData { get; set; } = true;

    [Category("Output")]
    [Display(Name = "Reproduction Code")]
    [Description("R and Python code to reproduce analysis")]
    public bool ShowReproductionCode { get; set; } = true;

    [Category("Visualization")]
    [Display(Name = "Show Mountain Plot")]
    [Description("Folded ECDF of differences — alternative to Bland-Altman scatter")]
    public bool ShowMountainPlot { get; set; } = true;

    #endregion

    #region IPresentationOptionsSource

    /// <summary>
    /// Starts as a fresh options object so ExportOptions can write into it without a null check;
    /// ImportOptions may replace it with a caller's instance.
    /// </summary>
    public BlandAltmanOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// Pushes 19 toggles into OutputOptions and returns that same object, not a copy, so the caller
    /// and this parameter share it and a later export overwrites what the caller holds.
    /// ShowCorrelation, ShowCIForLoA, ShowAPAFormat and PerformNormalDistributionTests are not
    /// among the copied flags.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.UseRatio = UseRatio;
        OutputOptions.UsePercentage = UsePercentage;
        OutputOptions.IncludeDeming = IncludeDeming;
        OutputOptions.IncludePassingBablok = IncludePassingBablok;
        OutputOptions.ComputeCCC = ComputeCCC;
        OutputOptions.ComputeNonParametricLoA = ComputeNonParametricLoA;
        OutputOptions.ShowRepeatability = ShowRepeatability;
        OutputOptions.ComputeBootstrapCI = ComputeBootstrapCI;
        OutputOptions.TestHeteroscedasticity = TestHeteroscedasticity;
        OutputOptions.DetectOutliers = DetectOutliers;
        OutputOptions.ShowSampleSize = ShowSampleSize;
        OutputOptions.ShowExtendedICC = ShowExtendedICC;
        OutputOptions.ShowToleranceInterval = ShowToleranceInterval;
        OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
        OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
        OutputOptions.ShowDiagnosticPlotData = ShowDiagnosticPlotData;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        OutputOptions.ShowMountainPlot = ShowMountainPlot;
        OutputOptions.ProportionalBiasTest = ProportionalBiasTest;
        return OutputOptions;
    }

    /// <summary>
    /// Mirror of ExportOptions: adopts the passed object as OutputOptions and copies the same 19
    /// flags back onto this parameter, so after an import the two agree until either side is
    /// changed.
    /// </summary>
    public void ImportOptions(IPresentationOptions options)
    {
        // Anything other than a BlandAltmanOutputOptions, including null, leaves the current
        // settings and OutputOptions untouched and raises no error.
        if (options is not BlandAltmanOutputOptions defaults) return;

        // Storing the reference first means the next ExportOptions writes into this very instance,
        // so the caller's defaults object is modified by later exports.
        OutputOptions = defaults;
        UseRatio = defaults.UseRatio;
        UsePercentage = defaults.UsePercentage;
        IncludeDeming = defaults.IncludeDeming;
        IncludePassingBablok = defaults.IncludePassingBablok;
        ComputeCCC = defaults.ComputeCCC;
        ComputeNonParametricLoA = defaults.ComputeNonParametricLoA;
        ShowRepeatability = defaults.ShowRepeatability;
        ComputeBootstrapCI = defaults.ComputeBootstrapCI;
        TestHeteroscedasticity = defaults.TestHeteroscedasticity;
        DetectOutliers = defaults.DetectOutliers;
        ShowSampleSize = defaults.ShowSampleSize;
        ShowExtendedICC = defaults.ShowExtendedICC;
        ShowToleranceInterval = defaults.ShowToleranceInterval;
        ShowAssumptionSummary = defaults.ShowAssumptionSummary;
        ShowOmnibusSummary = defaults.ShowOmnibusSummary;
        ShowDiagnosticPlotData = defaults.ShowDiagnosticPlotData;
        ShowReproductionCode = defaults.ShowReproductionCode;
        ShowMountainPlot = defaults.ShowMountainPlot;
        ProportionalBiasTest = defaults.ProportionalBiasTest;
    }

    #endregion
}
