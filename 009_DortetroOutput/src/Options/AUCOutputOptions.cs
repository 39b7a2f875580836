/*
 * Holds the user-adjustable settings for the AUC output as auto-properties with defaults. Each
 * property carries a Category attribute to group it and a Display attribute to name it in a
 * property editor. BlockVisibility properties decide whether a block is emitted and whether it
 * starts collapsed, in the form that GroupIf in BlockVisibilityExtensions consumes. Bool
 * properties switch computations or extras on or off. Nothing here validates or links the
 * properties, and OutputDepth comes from BasePresentationOptions.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Sealed, so these defaults cannot be overridden by subclassing; a new instance carries exactly
/// the initializer values below until a caller sets them.
/// </summary>
public sealed class AUCOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// The three blocks that start Visible are emitted expanded: when passed to GroupIf, Visible
    /// leads to Group(title, level, false, content).
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.PerGroup")]
    public BlockVisibility PerGroup { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.AUCValues")]
    public BlockVisibility AUCValues { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.AUC.GroupComparisons")]
    public BlockVisibility GroupComparisons { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// ComputePartialAUC, PairedComparison and ShowReproductionCode are the only three bool
    /// settings here that default to false.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.ComputePartialAUC")]
    public bool ComputePartialAUC { get; set; } = false;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.AUC.PairedComparison")]
    public bool PairedComparison { get; set; } = false;

    /// <summary>
    /// ShowReproductionCode is independent of the RCode, PythonCode and ApaFormat visibilities;
    /// setting it does not change them, and they start CollapsedByDefault either way.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode"), Display(Name = "OutOpts.AUC.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; } = false;

    /// <summary>
    /// From here on the BlockVisibility blocks default to CollapsedByDefault, so GroupIf emits them
    /// with collapsed set to true; setting one to Hidden makes GroupIf skip it entirely.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.PositiveNegativeSplit")]
    public BlockVisibility PositiveNegativeSplit { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// BootstrapCI only governs how the block is shown; ComputeBootstrapCI further down is a
    /// separate flag with its own default, and neither property updates the other.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.AUC.BootstrapCI")]
    public BlockVisibility BootstrapCI { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.DescriptiveStatistics")]
    public BlockVisibility DescriptiveStatistics { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.SubjectAUCStats")]
    public BlockVisibility SubjectAUCStats { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.PerSubjectAUCs")]
    public BlockVisibility PerSubjectAUCs { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// AssumptionSummary and ShowAssumptionSummary, like ApaFormat and ShowAPAFormat, are distinct
    /// auto-properties; a caller that wants them to agree must set both.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen"), Display(Name = "OutOpts.AUC.AssumptionSummary")]
    public BlockVisibility AssumptionSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode"), Display(Name = "OutOpts.AUC.ApaFormat")]
    public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode"), Display(Name = "OutOpts.AUC.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode"), Display(Name = "OutOpts.AUC.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Datenqualitt"), Display(Name = "OutOpts.AUC.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The remaining bool flags all default to true.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.ComputeIncrementalAUC")]
    public bool ComputeIncrementalAUC { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.ComputeAUCSplit")]
    public bool ComputeAUCSplit { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung"), Display(Name = "OutOpts.AUC.ComputeNormalizedAUC")]
    public bool ComputeNormalizedAUC { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.AUC.ComputeBootstrapCI")]
    public bool ComputeBootstrapCI { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.AUC.CompareGroups")]
    public bool CompareGroups { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz"), Display(Name = "OutOpts.AUC.ComputeEffectSize")]
    public bool ComputeEffectSize { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen"), Display(Name = "OutOpts.AUC.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("OutOpts.Cat.Reproduktionscode"), Display(Name = "OutOpts.AUC.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;
}
