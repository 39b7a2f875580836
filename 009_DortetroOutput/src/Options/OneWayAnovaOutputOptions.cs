/*
 * Holds the one-way ANOVA output switches in two kinds: BlockVisibility settings that either keep
 * the enum's default or start as CollapsedByDefault, and bool flags with explicit defaults. The
 * Category key, not the section heading above a property, names its group, so Diagnostik collects
 * members from several sections. Optional computations start off, while plots, assumption tests
 * and effect-size intervals start on.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>Steuert die im Explore-Layer bereits berechneten Elemente der Einfaktoriellen ANOVA für die finale Ausgabe.</summary>
public sealed class OneWayAnovaOutputOptions : BasePresentationOptions
{
    // ===== Hauptauswertung =====
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.OneWayAnova.AnovaTable")]
    public BlockVisibility AnovaTable { get; set; }

    /// <summary>
    /// Like AnovaTable and GroupDescriptives, this has no initializer, so it starts at the enum's
    /// default rather than CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.OneWayAnova.EffectSizes")]
    public BlockVisibility EffectSizes { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.OneWayAnova.GroupDescriptives")]
    public BlockVisibility GroupDescriptives { get; set; }

    /// <summary>
    /// All three robust-procedure blocks share the RobusteVerfahren category and start at the enum
    /// default.
    /// </summary>
    [Category("OutOpts.Cat.RobusteVerfahren")]
    [Display(Name = "OutOpts.OneWayAnova.WelchAnova")]
    public BlockVisibility WelchAnova { get; set; }

    [Category("OutOpts.Cat.RobusteVerfahren")]
    [Display(Name = "OutOpts.OneWayAnova.BrownForsythe")]
    public BlockVisibility BrownForsythe { get; set; }

    [Category("OutOpts.Cat.RobusteVerfahren")]
    [Display(Name = "OutOpts.OneWayAnova.KruskalWallis")]
    public BlockVisibility KruskalWallis { get; set; }

    /// <summary>
    /// Tukey is the only post hoc block left at the enum default; Dunnett and the other post hoc
    /// blocks start as CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Posthoc")]
    [Display(Name = "OutOpts.OneWayAnova.PostHocTukey")]
    public BlockVisibility PostHocTukey { get; set; }

    /// <summary>
    /// The power-result block keeps the enum default, while the PerformPowerAnalysis flag in the
    /// same PowerBayes category defaults to true.
    /// </summary>
    [Category("OutOpts.Cat.PowerBayes")]
    [Display(Name = "OutOpts.OneWayAnova.PowerAnalysis")]
    public BlockVisibility PowerAnalysis { get; set; }

    /// <summary>
    /// Same name and category as in the one-sample options, again without an initializer.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.OneWayAnova.NonParametricFallbackButton")]
    public BlockVisibility NonParametricFallbackButton { get; set; }

    /// <summary>
    /// A bool filed under Hauptauswertung next to the result blocks; it starts false.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.OneWayAnova.UseLogTransform")]
    public bool UseLogTransform { get; set; } = false;

    [Category("OutOpts.Cat.PowerBayes")]
    [Display(Name = "OutOpts.OneWayAnova.PerformBayesian")]
    public bool PerformBayesian { get; set; } = false;

    /// <summary>
    /// Off by default and filed under Diagnostik rather than Hauptauswertung.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.OneWayAnova.PerformModelComparisonAIC")]
    public bool PerformModelComparisonAIC { get; set; } = false;

    /// <summary>
    /// The only member in the Inferenz category; off by default.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.OneWayAnova.PerformPermutationF")]
    public bool PerformPermutationF { get; set; } = false;

    /// <summary>
    /// Off by default, while RCode and PythonCode in the same Reproduktionscode category are
    /// BlockVisibility settings that start collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.OneWayAnova.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; } = false;

    /// <summary>
    /// The assumption blocks start collapsed even though PerformNormalDistributionTests and
    /// PerformVarianceTests default to true.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.OneWayAnova.AssumptionTests")]
    public BlockVisibility AssumptionTests { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.OneWayAnova.VarianceTests")]
    public BlockVisibility VarianceTests { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Posthoc")]
    [Display(Name = "OutOpts.OneWayAnova.PostHocDunnett")]
    public BlockVisibility PostHocDunnett { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Posthoc")]
    [Display(Name = "OutOpts.OneWayAnova.PostHocOther")]
    public BlockVisibility PostHocOther { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Collapsed by default; PerformBayesian in the same PowerBayes category starts false.
    /// </summary>
    [Category("OutOpts.Cat.PowerBayes")]
    [Display(Name = "OutOpts.OneWayAnova.BayesFactor")]
    public BlockVisibility BayesFactor { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.OneWayAnova.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.OneWayAnova.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    // ===== Visualisierungen =====
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneWayAnova.ShowMeansPlot")]
    public bool ShowMeansPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneWayAnova.ShowDescriptiveBoxStripPlot")]
    public bool ShowDescriptiveBoxStripPlot { get; set; } = true;

    /// <summary>
    /// Declared among the plots but categorised as Diagnostik, and on by default.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.OneWayAnova.ShowHeteroscedasticityPlot")]
    public bool ShowHeteroscedasticityPlot { get; set; } = true;

    // ===== Annahmen =====
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.OneWayAnova.PerformNormalDistributionTests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    /// <summary>
    /// Together with PerformNormalDistributionTests, one of the two true flags in Annahmen that
    /// pair with the collapsed assumption blocks.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.OneWayAnova.PerformVarianceTests")]
    public bool PerformVarianceTests { get; set; } = true;

    /// <summary>
    /// Defaults on, in the Hauptauswertung group with the EffectSizes block.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.OneWayAnova.ComputeEffectSizeCI")]
    public bool ComputeEffectSizeCI { get; set; } = true;

    [Category("OutOpts.Cat.PowerBayes")]
    [Display(Name = "OutOpts.OneWayAnova.PerformPowerAnalysis")]
    public bool PerformPowerAnalysis { get; set; } = true;

    /// <summary>
    /// Another Diagnostik flag; unlike PerformModelComparisonAIC, it starts true.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.OneWayAnova.ShowOmnibusSummary")]
    public bool ShowOmnibusSummary { get; set; } = true;

    /// <summary>
    /// The residual-plot, QQ-plot and histogram flags sit under the Annahmen heading but carry the
    /// Visualisierungen category, and all three start true.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneWayAnova.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneWayAnova.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.OneWayAnova.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;
}
