/*
 * Holds the Repeated-Measures ANOVA presentation settings as attributed auto-properties on a
 * sealed BasePresentationOptions subclass, with no methods or validation. BlockVisibility
 * properties set how each output block first appears, and bool properties switch computations or
 * plots on or off; each carries a dotted Category and Display string. The five core result blocks
 * start Visible and every other block starts CollapsedByDefault. Settings that pair by name, such
 * as PerformPowerAnalysis with PowerAnalysis or PerformBayesian with BayesianAnalysis, are kept as
 * independent values. The section banners repeat and do not always match the Category attribute,
 * which is what carries each property's group.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for Repeated-Measures ANOVA.
/// Seven categories: Hauptauswertung, Annahmen, Diagnostik, Inferenz, Datenqualität, Visualisierungen,
/// Reproduktionscode.
/// </summary>
public sealed class RepeatedMeasuresAnovaOutputOptions : BasePresentationOptions
{
    // ================================================================
    // Hauptauswertung
    // ================================================================

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.WithinSubjectsEffects")]
    public BlockVisibility WithinSubjectsEffects { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.BetweenSubjectsEffects")]
    public BlockVisibility BetweenSubjectsEffects { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// This block starts Visible, while MauchlySphericity under Annahmen starts CollapsedByDefault,
    /// so the two sphericity-related blocks begin in different states.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.SphericityCorrections")]
    public BlockVisibility SphericityCorrections { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.EffectSizes")]
    public BlockVisibility EffectSizes { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PostHocComparisons")]
    public BlockVisibility PostHocComparisons { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// A Hauptauswertung bool that starts false; nothing in this class ties it to any block.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.UseLogTransform")]
    public bool UseLogTransform { get; set; }

    // ================================================================
    // Inferenz
    // ================================================================

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PerformBayesian")]
    public bool PerformBayesian { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.MultivariateTests")]
    public BlockVisibility MultivariateTests { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Starts false; PermutationTests further down is the collapsed block that shares its name
    /// stem, and the class sets the two independently.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PerformPermutationF")]
    public bool PerformPermutationF { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.FriedmanTest")]
    public BlockVisibility FriedmanTest { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.TrendContrasts")]
    public BlockVisibility TrendContrasts { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// TrendContrasts and SimpleEffects both start CollapsedByDefault, like every Inferenz block in
    /// this class.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.SimpleEffects")]
    public BlockVisibility SimpleEffects { get; set; } = BlockVisibility.CollapsedByDefault;

    // ================================================================
    // Reproduktionscode
    // ================================================================

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    // ================================================================
    // Diagnostik
    // ================================================================

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.NonParametricFallbackButton")]
    public BlockVisibility NonParametricFallbackButton { get; set; } = BlockVisibility.CollapsedByDefault;

    // ================================================================
    // Annahmen
    // ================================================================

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.MauchlySphericity")]
    public BlockVisibility MauchlySphericity { get; set; } = BlockVisibility.CollapsedByDefault;

    // ================================================================
    // Diagnostik
    // ================================================================

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.EstimatedMarginalMeans")]
    public BlockVisibility EstimatedMarginalMeans { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.RemlVarianceComponents")]
    public BlockVisibility RemlVarianceComponents { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.Outliers")]
    public BlockVisibility Outliers { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PowerAnalysis")]
    public BlockVisibility PowerAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The only bool in the Diagnostik category; it starts true while its PowerAnalysis block
    /// starts CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PerformPowerAnalysis")]
    public bool PerformPowerAnalysis { get; set; } = true;

    // ================================================================
    // Inferenz
    // ================================================================

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.BayesianAnalysis")]
    public BlockVisibility BayesianAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PermutationTests")]
    public BlockVisibility PermutationTests { get; set; } = BlockVisibility.CollapsedByDefault;

    // ================================================================
    // Datenqualität / Visualisierungen
    // ================================================================

    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Every bool from here to the end of the class starts true; the plot flags are grouped as
    /// Visualisierungen.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.ShowProfilePlot")]
    public bool ShowProfilePlot { get; set; } = true;

    /// <summary>
    /// Declared under the Visualisierungen banner, but its Category is Annahmen, as is the Category
    /// of PerformVarianceTests below.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PerformNormalDistributionTests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.PerformVarianceTests")]
    public bool PerformVarianceTests { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = true;

    /// <summary>
    /// ShowResidualPlotData, ShowQQPlot and ShowResidualsHistogram are independent flags; there is
    /// no shared switch for them in this class.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.RepeatedMeasuresAnova.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;
}
