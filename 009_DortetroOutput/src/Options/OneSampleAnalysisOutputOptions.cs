/*
 * Holds the one-sample output switches: bool flags with explicit defaults and one BlockVisibility
 * setting with no initializer. Each property carries a dotted Category key that names its group
 * and a dotted Display name key, not readable text. The extra inference steps and the reproduction
 * code start off, while the four plots, the normality tests and the APA-format flag start on.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>Steuert die im Explore-Layer bereits berechneten Elemente der Einstichproben-Analyse für die finale Ausgabe.</summary>
public sealed class OneSampleAnalysisOutputOptions : BasePresentationOptions
{
    // ===== Hauptauswertung =====
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.OneSampleAnalysis.PerformTOST")]
    public bool PerformTOST { get; set; } = false;

    /// <summary>
    /// Like PerformTOST, this optional inference step defaults to false and shares the Inferenz
    /// category, so both stay off until they are switched on.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.OneSampleAnalysis.PerformBayesian")]
    public bool PerformBayesian { get; set; } = false;

    /// <summary>
    /// The only BlockVisibility property here and the only one without an initializer, so it starts
    /// at the enum's default value rather than a chosen member.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.OneSampleAnalysis.NonParametricFallbackButton")]
    public BlockVisibility NonParametricFallbackButton { get; set; }

    /// <summary>
    /// Off by default, while ShowAPAFormat in the same Reproduktionscode category defaults to true,
    /// so that group mixes an active and an inactive switch.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.OneSampleAnalysis.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; } = false;

    // ===== Visualisierungen =====
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneSampleAnalysis.ShowMainDistributionPlot")]
    public bool ShowMainDistributionPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneSampleAnalysis.ShowNormalCurveOverlay")]
    public bool ShowNormalCurveOverlay { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneSampleAnalysis.ShowEstimationPlot")]
    public bool ShowEstimationPlot { get; set; } = true;

    /// <summary>
    /// Last of the four Visualisierungen flags, all of which default to true.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneSampleAnalysis.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    // ===== Annahmen =====
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.OneSampleAnalysis.PerformNormalDistributionTests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    /// <summary>
    /// Follows PerformNormalDistributionTests, which sits under the Annahmen heading but carries
    /// the Diagnostik category; this flag joins ShowReproductionCode under Reproduktionscode and,
    /// unlike it, starts true.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.OneSampleAnalysis.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;
}
