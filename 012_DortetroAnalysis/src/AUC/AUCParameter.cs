/*
 * Holds the input data and settings for an AUC analysis and keeps part of them in step with an
 * AUCOutputOptions object. Input columns, their names and an optional group column sit beside
 * method, confidence, comparison and output switches, most of which carry category, display-name
 * and description attributes. ExportOptions pushes eleven flags from the parameter into
 * OutputOptions and returns that same object, and ImportOptions adopts a given AUCOutputOptions
 * and pulls the same eleven flags back. Settings outside that set, such as BaselineY,
 * IntegrationMethod, the partial bounds, ConfidenceLevel, BootstrapSamples and SubjectColumn,
 * exist only on the parameter.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
namespace Dortetro.Analysis.AUC;


/// <summary>
/// Derives from ObservableObject, but every property here is a plain auto-property, so setting one
/// raises no change notification.
/// </summary>
public class AUCParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
    /// <summary>
    /// Defaults to AUC but is settable, so nothing in this class fixes the parameter to this
    /// analysis type.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.AUC;
    /// <summary>
    /// Unsigned, so it cannot be negative; defaults to 4.
    /// </summary>
    public uint RoundTo { get; set; } = 4;
    public string? TableName { get; set; }
    /// <summary>
    /// ColumnReferences starts null, while DataColumns starts as an empty list, so only
    /// ColumnReferences needs a null check before use.
    /// </summary>
    public List<string>? ColumnReferences { get; set; }
    /// <summary>
    /// Starts empty rather than null, so columns can be appended at once; each inner list holds one
    /// column of doubles.
    /// </summary>
    public List<List<double>> DataColumns { get; set; } = new();

    /// <summary>
    /// Tagged for the wizard's X slot; a ReadOnlyCollection, so callers replace the whole set of
    /// names instead of editing it in place.
    /// </summary>
    [WizardSlot(WizardSlot.X)]
    public ReadOnlyCollection<string>? DataColumnNames { get; set; }

    /// <summary>
    /// Tagged for the wizard's Group slot; this holds only a column name, while GroupColumn below
    /// holds a list of strings.
    /// </summary>
    [WizardSlot(WizardSlot.Group)]
    public string? GroupColumnName { get; set; }
    /// <summary>
    /// Nullable and null by default, unlike DataColumns.
    /// </summary>
    public List<string>? GroupColumn { get; set; }

    /// <summary>Baseline value for Net AUC calculation (default 0).</summary>
    [Category("Method")]
    [Display(Name = "Baseline Y")]
    [Description("Baseline value for Net AUC calculation (default 0)")]
    public double BaselineY { get; set; } = 0;

    /// <summary>Significance level (default 0.05).</summary>
    public double Alpha { get; set; } = 0.05;

    /// <summary>Integration method: Trapezoid or Simpson.</summary>
    [Category("Method")]
    [Display(Name = "Integration Method")]
    [Description("Trapezoid (default) or Simpson's Rule (more accurate for smooth curves)")]
    public string IntegrationMethod { get; set; } = "Trapezoid";

    /// <summary>Compute AUC separately per group.</summary>
    [Category("Method")]
    [Display(Name = "Per Group")]
    [Description("Compute AUC separately per group")]
    public bool PerGroup { get; set; } = true;

    /// <summary>Standard area under the curve (trapezoid or Simpson).</summary>
    [Category("AUC Types")]
    [Display(Name = "Total AUC")]
    [Description("Standard area under the curve (trapezoid/Simpson)")]
    public bool ComputeTotalAUC { get; set; } = true;

    /// <summary>Area above/below baseline.</summary>
    [Category("AUC Types")]
    [Display(Name = "Net AUC")]
    [Description("Area above/below baseline")]
    public bool ComputeNetAUC { get; set; } = true;

    /// <summary>Incremental AUC (subtract first value).</summary>
    [Category("AUC Types")]
    [Display(Name = "Incremental AUC (iAUC)")]
    [Description("AUC relative to first value (glucose tolerance standard)")]
    public bool ComputeIncrementalAUC { get; set; } = true;

    /// <summary>Partial AUC (start-end interval).</summary>
    [Category("AUC Types")]
    [Display(Name = "Partial AUC")]
    [Description("AUC between start and end time points")]
    public bool ComputePartialAUC { get; set; } = false;

    /// <summary>Partial AUC start boundary.</summary>
    [Category("AUC Types")]
    [Display(Name = "Partial AUC Start")]
    [Description("Start X value for partial AUC")]
    public double PartialStart { get; set; } = 0;

    /// <summary>Partial AUC end boundary.</summary>
    [Category("AUC Types")]
    [Display(Name = "Partial AUC End")]
    [Description("End X value for partial AUC")]
    public double PartialEnd { get; set; } = 100;

    /// <summary>Confidence level: 90, 95, or 99.</summary>
    [Category("Confidence")]
    [Display(Name = "Confidence Level (%)")]
    [Description("Confidence level for CI (90, 95, or 99)")]
    public double ConfidenceLevel { get; set; } = 95;

    /// <summary>Bootstrap confidence intervals for AUC.</summary>
    [Category("Confidence")]
    [Display(Name = "Bootstrap CI")]
    [Description("Bootstrap confidence intervals for AUC (1000 resamples)")]
    public bool ComputeBootstrapCI { get; set; } = true;

    /// <summary>Number of bootstrap resamples.</summary>
    [Category("Confidence")]
    [Display(Name = "Bootstrap Samples")]
    [Description("Number of bootstrap resamples")]
    public int BootstrapSamples { get; set; } = 1000;

    /// <summary>Compare AUC between groups (t-test + Mann-Whitney).</summary>
    [Category("Group Comparison")]
    [Display(Name = "Compare Groups")]
    [Description("Welch t-test + Mann-Whitney on AUC values between groups")]
    public bool CompareGroups { get; set; } = true;

    /// <summary>Paired t-test — requires same subjects in both groups.</summary>
    [Category("Group Comparison")]
    [Display(Name = "Paired Comparison")]
    [Description("Paired t-test if same subjects in both groups")]
    public bool PairedComparison { get; set; } = false;

    /// <summary>Subject column for individual AUC and paired comparison.</summary>
    [Category("Group Comparison")]
    [Display(Name = "Subject Column")]
    [Description("Column identifying subjects for paired comparison and individual AUC")]
    public string SubjectColumn { get; set; } = "";

    /// <summary>Separate area above and below baseline.</summary>
    [Category("AUC Types")]
    [Display(Name = "Positive/Negative AUC Split")]
    [Description("Separate area above and below baseline")]
    public bool ComputeAUCSplit { get; set; } = true;

    /// <summary>Time-normalized AUC — AUC divided by time range.</summary>
    [Category("AUC Types")]
    [Display(Name = "Time-Normalized AUC")]
    [Description("AUC divided by time range for cross-study comparability")]
    public bool ComputeNormalizedAUC { get; set; } = true;

    /// <summary>Effect size — Cohen's d + Hedges' g.</summary>
    [Category("Group Comparison")]
    [Display(Name = "Effect Size")]
    [Description("Cohen's d + Hedges' g for AUC group comparison")]
    public bool ComputeEffectSize { get; set; } = true;

    /// <summary>Show per-subject/group AUC summary table.</summary>
    [Category("Output")]
    [Display(Name = "Summary Table")]
    [Description("AUC per subject/group with Mean ± SD")]
    public bool ShowSummaryTable { get; set; } = true;

    /// <summary>Show APA-formatted result text.</summary>
    [Category("Output")]
    [Display(Name = "APA Format")]
    [Description("APA-formatted AUC results")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>Show descriptive statistics per group.</summary>
    [Category("Output")]
    [Display(Name = "Descriptive Statistics")]
    [Description("Mean, SD, Min, Max, Cmax, Tmax per group")]
    public bool ShowDescriptives { get; set; } = true;

    /// <summary>Show assumption summary (traffic light).</summary>
    [Category("Output")]
    [Display(Name = "Assumption Summary")]
    [Description("Traffic-light assumption checks")]
    public bool ShowAssumptionSummary { get; set; } = true;

    /// <summary>Show R and Python code for reproduction.</summary>
    [Category("Output")]
    [Display(Name = "Reproduction Code")]
    [Description("R and Python code to reproduce analysis")]
    public bool ShowReproductionCode { get; set; } = false;
    /// <summary>
    /// Unified output-options instance.
    /// </summary>
    public AUCOutputOptions OutputOptions { get; set; } = new();

    /// <inheritdoc />
    public IPresentationOptions ExportOptions()
    {
        // Copies the flag values as they stand at call time, so later edits reach OutputOptions
        // only when ExportOptions runs again; other members of AUCOutputOptions keep whatever they
        // already held.
        OutputOptions.ComputeIncrementalAUC = ComputeIncrementalAUC;
        OutputOptions.ComputePartialAUC = ComputePartialAUC;
        OutputOptions.ComputeAUCSplit = ComputeAUCSplit;
        OutputOptions.ComputeNormalizedAUC = ComputeNormalizedAUC;
        OutputOptions.ComputeBootstrapCI = ComputeBootstrapCI;
        OutputOptions.CompareGroups = CompareGroups;
        OutputOptions.PairedComparison = PairedComparison;
        OutputOptions.ComputeEffectSize = ComputeEffectSize;
        OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
        OutputOptions.ShowAPAFormat = ShowAPAFormat;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        // Returns the stored instance, not a copy, so a caller that changes it also changes this
        // parameter's OutputOptions.
        return OutputOptions;
    }

    /// <inheritdoc />
    public void ImportOptions(IPresentationOptions options)
    {
        // A null argument or any other IPresentationOptions type fails the pattern and is ignored,
        // leaving OutputOptions and every flag unchanged.
        if (options is not AUCOutputOptions o) return;
        // The given object is kept by reference, so caller and parameter share it, and a later
        // ExportOptions writes into the caller's object.
        OutputOptions = o;
        // Reads back the same eleven flags that ExportOptions writes, so an export followed by an
        // import leaves them unchanged; a new flag must be added to both methods to take part in
        // that round trip.
        ComputeIncrementalAUC = o.ComputeIncrementalAUC;
        ComputePartialAUC = o.ComputePartialAUC;
        ComputeAUCSplit = o.ComputeAUCSplit;
        ComputeNormalizedAUC = o.ComputeNormalizedAUC;
        ComputeBootstrapCI = o.ComputeBootstrapCI;
        CompareGroups = o.CompareGroups;
        PairedComparison = o.PairedComparison;
        ComputeEffectSize = o.ComputeEffectSize;
        ShowAssumptionSummary = o.ShowAssumptionSummary;
        ShowAPAFormat = o.ShowAPAFormat;
        ShowReproductionCode = o.ShowReproductionCode;
    }
}
