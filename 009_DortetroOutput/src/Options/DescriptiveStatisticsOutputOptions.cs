using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Controls which result blocks are rendered by the Output for Descriptive Statistics.
/// Default: only <see cref="Summary"/> uses the default visibility.
/// All other blocks default to <see cref="BlockVisibility.CollapsedByDefault"/>.
/// </summary>
public sealed class DescriptiveStatisticsOutputOptions : BasePresentationOptions
{
    // ------------------------------------------------------------------ //
    //  Main results                                                       //
    // ------------------------------------------------------------------ //

    /// <summary>DescriptiveStatisticsSummaryResult. Primary block.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.DescriptiveStatistics.Summary")]
    public BlockVisibility Summary { get; set; }

    /// <summary>ExtendedStatisticsResult (skewness, kurtosis, IQR). Default: collapsed.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.DescriptiveStatistics.ExtendedStatistics")]
    public BlockVisibility ExtendedStatistics { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>PercentileResult per column. Default: collapsed.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.DescriptiveStatistics.Percentiles")]
    public BlockVisibility Percentiles { get; set; } = BlockVisibility.CollapsedByDefault;

    // ------------------------------------------------------------------ //
    //  Normality / distribution                                           //
    // ------------------------------------------------------------------ //

    /// <summary>Shapiro-Wilk results per column.</summary>
    [Category("OutOpts.Cat.Verteilungen")]
    [Display(Name = "OutOpts.DescriptiveStatistics.NormalityTests")]
    public BlockVisibility NormalityTests { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>FrequencyTable per column.</summary>
    [Category("OutOpts.Cat.Verteilungen")]
    [Display(Name = "OutOpts.DescriptiveStatistics.FrequencyTables")]
    public BlockVisibility FrequencyTables { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>CorrelationMatrixResult (Pearson).</summary>
    [Category("OutOpts.Cat.Verteilungen")]
    [Display(Name = "OutOpts.DescriptiveStatistics.CorrelationMatrix")]
    public BlockVisibility CorrelationMatrix { get; set; } = BlockVisibility.CollapsedByDefault;

    // ------------------------------------------------------------------ //
    //  Data quality                                                       //
    // ------------------------------------------------------------------ //

    /// <summary>OutlierSummaryResult per column.</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.DescriptiveStatistics.OutlierSummary")]
    public BlockVisibility OutlierSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>MissingDataDiagnosticsResult.</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.DescriptiveStatistics.MissingDataDiagnostics")]
    public BlockVisibility MissingDataDiagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>CentralLimitTheoremResult assumption summary.</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.DescriptiveStatistics.AssumptionSummary")]
    public BlockVisibility AssumptionSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Warnings and caveats (heavy tails, near-constant variables, etc.).</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.DescriptiveStatistics.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    // ------------------------------------------------------------------ //
    //  Inference                                                          //
    // ------------------------------------------------------------------ //

    /// <summary>BootstrapResult shown when <see cref="DescriptiveStatisticsOptions.ComputeBootstrap"/> is true.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.DescriptiveStatistics.Bootstrap")]
    public BlockVisibility Bootstrap { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>OneSamplePermutationTestResult shown when <see cref="DescriptiveStatisticsOptions.TestMean"/> is true.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.DescriptiveStatistics.OneSampleTests")]
    public BlockVisibility OneSampleTests { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>PermutationTestResult for group comparison.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.DescriptiveStatistics.GroupComparisons")]
    public BlockVisibility GroupComparisons { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Levene's test for equality of variances.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.DescriptiveStatistics.LeveneTests")]
    public BlockVisibility LeveneTests { get; set; } = BlockVisibility.CollapsedByDefault;

    // ------------------------------------------------------------------ //
    //  Code outputs                                                       //
    // ------------------------------------------------------------------ //

    /// <summary>Reproduction code in R.</summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.DescriptiveStatistics.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Reproduction code in Python.</summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.DescriptiveStatistics.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;
}
