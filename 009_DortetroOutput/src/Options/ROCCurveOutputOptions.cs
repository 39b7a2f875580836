/*
 * Holds the ROC Curve presentation settings as attributed auto-properties on a sealed
 * BasePresentationOptions subclass, with no logic of its own. BlockVisibility properties set how
 * each output block first appears, and bool properties switch options on or off; each carries a
 * dotted Category and Display name string for grouping and labelling. Five blocks start Visible
 * and the rest start CollapsedByDefault, and ShowAPAFormat is the only bool that starts true.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for ROC Curve.
/// Categories: Hauptauswertung (primary outputs), Inferenz (statistical tests),
/// Diagnostik (supplementary details), Reproduktionscode (APA 7 format, code), Datenqualität.
/// </summary>
public sealed class ROCCurveOutputOptions : BasePresentationOptions
{
    // ================================================================
    // Hauptauswertung
    // ================================================================

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ROCCurve.GroupWrapper")]
    public BlockVisibility GroupWrapper { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ROCCurve.Auc")]
    public BlockVisibility Auc { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ROCCurve.OptimalCutoff")]
    public BlockVisibility OptimalCutoff { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// This Inferenz block starts Visible, while CompareGroups, the Inferenz bool below, starts
    /// false; the class sets the two independently.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ROCCurve.DeLongComparison")]
    public BlockVisibility DeLongComparison { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ROCCurve.Interpretation")]
    public BlockVisibility Interpretation { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ROCCurve.CompareGroups")]
    public bool CompareGroups { get; set; }

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.ROCCurve.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>
    /// Grouped with the Hauptauswertung blocks; with no initializer it starts false.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ROCCurve.ComputePartialAUC")]
    public bool ComputePartialAUC { get; set; }

    // ================================================================
    // Diagnostik
    // ================================================================

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.ROCCurve.RocCoordinates")]
    public BlockVisibility RocCoordinates { get; set; } = BlockVisibility.CollapsedByDefault;

    // ================================================================
    // Reproduktionscode
    // ================================================================

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.ROCCurve.ApaFormat")]
    public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.ROCCurve.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.ROCCurve.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.ROCCurve.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Pairs by name with the ApaFormat block, which starts CollapsedByDefault; this bool starts
    /// true and neither value is derived from the other.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.ROCCurve.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;
}
