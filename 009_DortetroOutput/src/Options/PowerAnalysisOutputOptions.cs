/*
 * Holds the Power Analysis presentation settings as attributed auto-properties with defaults on a
 * sealed BasePresentationOptions subclass, with no methods or validation. Each property carries a
 * dotted Category string and a Display name string, which anything reading these attributes can
 * use to group and label the settings. Two kinds of setting sit side by side: BlockVisibility
 * properties that start either Visible or CollapsedByDefault, and bool switches. Several bools
 * pair by name with a block, such as GenerateSampleSizeTable with SampleSizeTable, but no code
 * here links the two, so any combination of values can be set.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for Power Analysis.
/// Categories: Hauptauswertung (primary output), Annahmen (assumption summary),
/// Diagnostik (supplementary diagnostics), Inferenz, Datenqualität, Reproduktionscode.
/// </summary>
public sealed class PowerAnalysisOutputOptions : BasePresentationOptions
{
    // ================================================================
    // Hauptauswertung
    // ================================================================

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PowerAnalysis.InputParameters")]
    public BlockVisibility InputParameters { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// Results starts Visible, as does InputParameters; these are the only two blocks in this class
    /// with that default, and every other block starts CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PowerAnalysis.Results")]
    public BlockVisibility Results { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// Declared under the Hauptauswertung banner, but its Category attribute says Inferenz; the
    /// attribute, not the banner comment, carries the group. With no initializer it starts false.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.PowerAnalysis.ComputeBayesianAssurance")]
    public bool ComputeBayesianAssurance { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PowerAnalysis.ComputePrecisionBasedN")]
    public bool ComputePrecisionBasedN { get; set; }

    // ================================================================
    // Diagnostik
    // ================================================================

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.PowerCurve")]
    public BlockVisibility PowerCurve { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The matching bool, GenerateSampleSizeTable, is a separate value that starts true, so a fresh
    /// instance has the table flag on while this block starts collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.SampleSizeTable")]
    public BlockVisibility SampleSizeTable { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// ComputeBayesianAssurance is the separate Inferenz bool for this theme and starts false;
    /// changing one does not change the other.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.PowerAnalysis.BayesianAssurance")]
    public BlockVisibility BayesianAssurance { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.SensitivityCurve")]
    public BlockVisibility SensitivityCurve { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Its Category is Hauptauswertung even though it is declared below the Diagnostik banner.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PowerAnalysis.EffectSizeConversions")]
    public BlockVisibility EffectSizeConversions { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.SimulationValidation")]
    public BlockVisibility SimulationValidation { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.CrossTestComparison")]
    public BlockVisibility CrossTestComparison { get; set; } = BlockVisibility.CollapsedByDefault;

    // ================================================================
    // Annahmen
    // ================================================================

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.PowerAnalysis.AssumptionSummary")]
    public BlockVisibility AssumptionSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    // ================================================================
    // Reproduktionscode
    // ================================================================

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PowerAnalysis.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PowerAnalysis.ApaFormat")]
    public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Pairs by name with ShowGPowerNotation, which starts true while this block starts
    /// CollapsedByDefault; neither value is derived from the other.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PowerAnalysis.GPowerNotation")]
    public BlockVisibility GPowerNotation { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PowerAnalysis.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PowerAnalysis.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// A Diagnostik bool declared below the Reproduktionscode banner; with no initializer it starts
    /// false.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.ValidateViaSimulation")]
    public bool ValidateViaSimulation { get; set; }

    /// <summary>
    /// Uses the same category string, OutOpts.Cat.Datenqualitt, as the Warnings blocks in the other
    /// option classes in this folder, so warnings group the same way across analyses.
    /// </summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.PowerAnalysis.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Every bool from here to the end of the class starts true, while the blocks that share their
    /// names start CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PowerAnalysis.GenerateSampleSizeTable")]
    public bool GenerateSampleSizeTable { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.GenerateSensitivityCurve")]
    public bool GenerateSensitivityCurve { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PowerAnalysis.ShowEffectSizeConversions")]
    public bool ShowEffectSizeConversions { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.PowerAnalysis.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PowerAnalysis.ShowCrossTestComparison")]
    public bool ShowCrossTestComparison { get; set; } = true;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PowerAnalysis.ShowGPowerNotation")]
    public bool ShowGPowerNotation { get; set; } = true;
}
