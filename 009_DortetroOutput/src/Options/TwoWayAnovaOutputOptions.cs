/*
 * Holds the switches a two-way ANOVA presenter reads: BlockVisibility properties set how each
 * report block is shown, and bool properties turn analyses or outputs on or off. Every property
 * carries a dotted Category key that groups it and a Display name key, read through the
 * System.ComponentModel and DataAnnotations attributes. Most blocks start as CollapsedByDefault,
 * the rest at the enum's zero value, and bools start true unless left uninitialized. The class
 * does not tie a block to the toggle of the same analysis.
 */
using Dortetro.Output.Options;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Output configuration for the factorial (two-way) ANOVA presenter: one
/// <see cref="BlockVisibility"/> per report block, plus analysis and output toggles.
/// </summary>
public sealed class TwoWayAnovaOutputOptions : BasePresentationOptions
{
    // --- Hauptauswertung (Main analysis)
    [Category("OutOpts.Cat.Hauptauswertung")] [Display(Name = "OutOpts.TwoWayAnova.AnovaEffects")] public BlockVisibility AnovaEffects { get; set; }
    /// <summary>
    /// ErrorTotal, ModelSummary and AnovaEffects above have no initializer, so they start at
    /// BlockVisibility's zero value, not CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")] [Display(Name = "OutOpts.TwoWayAnova.ErrorTotal")] public BlockVisibility ErrorTotal { get; set; }
    [Category("OutOpts.Cat.Hauptauswertung")] [Display(Name = "OutOpts.TwoWayAnova.ModelSummary")] public BlockVisibility ModelSummary { get; set; }
    /// <summary>
    /// Cell means start collapsed, unlike the three main blocks above.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")] [Display(Name = "OutOpts.TwoWayAnova.CellMeans")] public BlockVisibility CellMeans { get; set; } = BlockVisibility.CollapsedByDefault;

    // --- Annahmen (Assumptions)
    [Category("OutOpts.Cat.Annahmen")] [Display(Name = "OutOpts.TwoWayAnova.VarianceTests")] public BlockVisibility VarianceTests { get; set; } = BlockVisibility.CollapsedByDefault;

    // --- Post-hoc
    [Category("OutOpts.Cat.Posthoc")] [Display(Name = "OutOpts.TwoWayAnova.PostHocTukey")] public BlockVisibility PostHocTukey { get; set; }
    /// <summary>
    /// PostHocTukey above keeps the zero value while the other post-hoc blocks start collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Posthoc")] [Display(Name = "OutOpts.TwoWayAnova.PostHocOther")] public BlockVisibility PostHocOther { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Posthoc")] [Display(Name = "OutOpts.TwoWayAnova.PostHocDunnett")] public BlockVisibility PostHocDunnett { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Posthoc")] [Display(Name = "OutOpts.TwoWayAnova.PostHocDunn")] public BlockVisibility PostHocDunn { get; set; } = BlockVisibility.CollapsedByDefault;
    /// <summary>
    /// A bool among the post-hoc blocks, on by default; the class ties it to no block's visibility.
    /// </summary>
    [Category("OutOpts.Cat.Posthoc")] [Display(Name = "OutOpts.TwoWayAnova.ShowCLD")] public bool ShowCLD { get; set; } = true;

    // --- Interaktion
    [Category("OutOpts.Cat.Interaktion")] [Display(Name = "OutOpts.TwoWayAnova.SimpleEffects")] public BlockVisibility SimpleEffects { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Interaktion")] [Display(Name = "OutOpts.TwoWayAnova.EstimatedMarginalMeans")] public BlockVisibility EstimatedMarginalMeans { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Interaktion")] [Display(Name = "OutOpts.TwoWayAnova.InteractionContrasts")] public BlockVisibility InteractionContrasts { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Interaktion")] [Display(Name = "OutOpts.TwoWayAnova.CellComparisons")] public BlockVisibility CellComparisons { get; set; } = BlockVisibility.CollapsedByDefault;
    /// <summary>
    /// Starts true while the interaction blocks themselves start collapsed; the class keeps the two
    /// settings independent.
    /// </summary>
    [Category("OutOpts.Cat.Interaktion")] [Display(Name = "OutOpts.TwoWayAnova.PerformSimpleEffects")] public bool PerformSimpleEffects { get; set; } = true;

    // --- Erweitert
    [Category("OutOpts.Cat.Erweitert")] [Display(Name = "OutOpts.TwoWayAnova.PlannedContrasts")] public BlockVisibility PlannedContrasts { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Erweitert")] [Display(Name = "OutOpts.TwoWayAnova.AnalysisOfMeans")] public BlockVisibility AnalysisOfMeans { get; set; } = BlockVisibility.CollapsedByDefault;
    /// <summary>
    /// Like every block in this Erweitert group, starts collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Erweitert")] [Display(Name = "OutOpts.TwoWayAnova.TostEquivalence")] public BlockVisibility TostEquivalence { get; set; } = BlockVisibility.CollapsedByDefault;

    // --- Bayes & Robust
    [Category("OutOpts.Cat.BayesRobust")] [Display(Name = "OutOpts.TwoWayAnova.BayesAnalysis")] public BlockVisibility BayesAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;
    /// <summary>
    /// Separate from PerformPermutationF below; setting one does not change the other within this
    /// class.
    /// </summary>
    [Category("OutOpts.Cat.BayesRobust")] [Display(Name = "OutOpts.TwoWayAnova.Permutation")] public BlockVisibility Permutation { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.BayesRobust")] [Display(Name = "OutOpts.TwoWayAnova.AlternativeSs")] public BlockVisibility AlternativeSs { get; set; } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.BayesRobust")] [Display(Name = "OutOpts.TwoWayAnova.ScheirerRayHare")] public BlockVisibility ScheirerRayHare { get; set; } = BlockVisibility.CollapsedByDefault;
    /// <summary>
    /// The Bayes and robust blocks all start collapsed; their bool switches sit further down under
    /// the same key.
    /// </summary>
    [Category("OutOpts.Cat.BayesRobust")] [Display(Name = "OutOpts.TwoWayAnova.AlignedRankTransform")] public BlockVisibility AlignedRankTransform { get; set; } = BlockVisibility.CollapsedByDefault;

    // --- sonstige Analyse-Optionen
    [Category("OutOpts.Cat.Annahmen")] [Display(Name = "OutOpts.TwoWayAnova.PerformNormalDistributionTests")] public bool PerformNormalDistributionTests { get; set; } = true;
    /// <summary>
    /// These toggles reuse the Category keys of earlier groups, so grouping follows the key, not
    /// the section comment or source order; PerformVarianceTests is distinct from the VarianceTests
    /// block.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")] [Display(Name = "OutOpts.TwoWayAnova.PerformVarianceTests")] public bool PerformVarianceTests { get; set; } = true;
    [Category("OutOpts.Cat.Hauptauswertung")] [Display(Name = "OutOpts.TwoWayAnova.ComputeEffectSizeCI")] public bool ComputeEffectSizeCI { get; set; } = true;
    [Category("OutOpts.Cat.Hauptauswertung")] [Display(Name = "OutOpts.TwoWayAnova.PerformPowerAnalysis")] public bool PerformPowerAnalysis { get; set; } = true;
    /// <summary>
    /// Bayesian and permutation runs default to off, while their result blocks default to
    /// collapsed.
    /// </summary>
    [Category("OutOpts.Cat.BayesRobust")] [Display(Name = "OutOpts.TwoWayAnova.PerformBayesian")] public bool PerformBayesian { get; set; }
    [Category("OutOpts.Cat.BayesRobust")] [Display(Name = "OutOpts.TwoWayAnova.PerformPermutationF")] public bool PerformPermutationF { get; set; }
    /// <summary>
    /// Diagnostik is a Category key used only by this and the next property; model comparison
    /// defaults to off.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")] [Display(Name = "OutOpts.TwoWayAnova.PerformModelComparisonAIC")] public bool PerformModelComparisonAIC { get; set; }
    [Category("OutOpts.Cat.Diagnostik")] [Display(Name = "OutOpts.TwoWayAnova.ShowOmnibusSummary")] public bool ShowOmnibusSummary { get; set; } = true;

    // --- Visualisierungen
    [Category("OutOpts.Cat.Visualisierungen")] [Display(Name = "OutOpts.TwoWayAnova.ShowResidualPlotData")] public bool ShowResidualPlotData { get; set; } = true;
    /// <summary>
    /// All three visualization switches start on.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")] [Display(Name = "OutOpts.TwoWayAnova.ShowQQPlot")] public bool ShowQQPlot { get; set; } = true;
    [Category("OutOpts.Cat.Visualisierungen")] [Display(Name = "OutOpts.TwoWayAnova.ShowResidualsHistogram")] public bool ShowResidualsHistogram { get; set; } = true;

    /// <summary>
    /// The only property under the Reproduktionscode key; with no initializer it starts false.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")] [Display(Name = "OutOpts.TwoWayAnova.ShowReproductionCode")] public bool ShowReproductionCode { get; set; }
}
