/*
 * Holds the settings for the Bland-Altman output. BlockVisibility properties decide whether each
 * block is emitted and whether it starts collapsed, in the form that GroupIf consumes. Bool
 * properties switch computations, diagnostics and extras. Many blocks have a separately named
 * bool, such as Deming and IncludeDeming or Outliers and DetectOutliers. These are independent
 * auto-properties, so hiding a block does not turn its bool off, nor the reverse. OutputDepth is
 * inherited.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Sealed; a new instance carries the initializer values below until a caller changes them.
/// </summary>
public sealed class BlandAltmanOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// The four blocks that start Visible are emitted expanded by GroupIf; every other
    /// BlockVisibility property here starts CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.BiasLoA")]
    public BlockVisibility BiasLoA { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.BlandAltman.CIForBias")]
    public BlockVisibility CIForBias { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// ProportionalBias sets only the block's visibility; ProportionalBiasTest at the end is a
    /// separate bool that defaults to true.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.BlandAltman.ProportionalBias")]
    public BlockVisibility ProportionalBias { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.Concordance")]
    public BlockVisibility Concordance { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// UseRatio and UsePercentage are separate flags, both false by default; this class does not
    /// make them mutually exclusive.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.UseRatio")]
    public bool UseRatio { get; set; } = false;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.UsePercentage")]
    public bool UsePercentage { get; set; } = false;

    /// <summary>
    /// Unlike in the AUC options, ComputeBootstrapCI starts false here, because each class keeps
    /// its own defaults.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.BlandAltman.ComputeBootstrapCI")]
    public bool ComputeBootstrapCI { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.ShowDiagnosticPlotData")]
    public bool ShowDiagnosticPlotData { get; set; } = false;

    /// <summary>
    /// ShowReproductionCode is the last bool that defaults to false; every bool after the Warnings
    /// block defaults to true.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode"), Display(Name = "OutOpts.BlandAltman.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; } = false;

    /// <summary>
    /// CIForLoA starts collapsed while CIForBias starts Visible, so the two CI blocks differ by
    /// default and must be set separately to match.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.BlandAltman.CIForLoA")]
    public BlockVisibility CIForLoA { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Annahmen"), Display(Name = "OutOpts.BlandAltman.NormalityOfDifferences")]
    public BlockVisibility NormalityOfDifferences { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// NonParametricLoA, Repeatability, PassingBablok and Deming are visibility settings only; the
    /// matching ComputeNonParametricLoA, ShowRepeatability, IncludePassingBablok and IncludeDeming
    /// flags further down are stored apart.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.NonParametricLoA")]
    public BlockVisibility NonParametricLoA { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.Repeatability")]
    public BlockVisibility Repeatability { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.PassingBablok")]
    public BlockVisibility PassingBablok { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.Deming")]
    public BlockVisibility Deming { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.BlandAltman.ToleranceInterval")]
    public BlockVisibility ToleranceInterval { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// SampleSize and Outliers pair with ShowSampleSize and DetectOutliers in the same Diagnostik
    /// category, again as unlinked properties.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.SampleSize")]
    public BlockVisibility SampleSize { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.Outliers")]
    public BlockVisibility Outliers { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.PairwiseMethodSummary")]
    public BlockVisibility PairwiseMethodSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Datenqualitt"), Display(Name = "OutOpts.BlandAltman.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    // Include-computation flags (default true to preserve current behavior)
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.IncludeDeming")]
    public bool IncludeDeming { get; set; } = true;

    /// <summary>
    /// IncludePassingBablok and IncludeDeming default to true while their blocks start
    /// CollapsedByDefault, so on a new instance the flags are on while GroupIf would emit those
    /// blocks collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.IncludePassingBablok")]
    public bool IncludePassingBablok { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.ComputeCCC")]
    public bool ComputeCCC { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.ComputeNonParametricLoA")]
    public bool ComputeNonParametricLoA { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.ShowRepeatability")]
    public bool ShowRepeatability { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.TestHeteroscedasticity")]
    public bool TestHeteroscedasticity { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.DetectOutliers")]
    public bool DetectOutliers { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.ShowSampleSize")]
    public bool ShowSampleSize { get; set; } = true;

    /// <summary>
    /// ShowExtendedICC has no BlockVisibility counterpart in this class.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.BlandAltman.ShowExtendedICC")]
    public bool ShowExtendedICC { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.BlandAltman.ShowToleranceInterval")]
    public bool ShowToleranceInterval { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    /// <summary>
    /// ShowOmnibusSummary and ShowMountainPlot likewise have no BlockVisibility counterpart here.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik"), Display(Name = "OutOpts.BlandAltman.ShowOmnibusSummary")]
    public bool ShowOmnibusSummary { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen"), Display(Name = "OutOpts.BlandAltman.ShowMountainPlot")]
    public bool ShowMountainPlot { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.BlandAltman.ProportionalBiasTest")]
    public bool ProportionalBiasTest { get; set; } = true;
}
