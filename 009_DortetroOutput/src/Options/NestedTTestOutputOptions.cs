/*
 * Holds the output and computation switches for the NestedTTest output as auto-properties on top
 * of BasePresentationOptions. Category keys group the properties, and Display keys name them under
 * the NestedTTest prefix. BlockVisibility properties set how whole report blocks appear, and bool
 * properties turn single results or extra computations on or off. Values are stored as given, with
 * no validation and no property reading another, so related switches can disagree. The banner
 * comments follow the Category attributes only loosely, and the attribute, not the position in the
 * file, decides a property's group.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Sealed, so it cannot be extended. Several property names match those in
/// NestedOneWayAnovaOutputOptions, but their Display keys use the NestedTTest prefix, so the two
/// classes never share a label key.
/// </summary>
public sealed class NestedTTestOutputOptions : BasePresentationOptions
{
    // ─── Main Result Section ───────────────────────────────────────────
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.TestResult")]
    public BlockVisibility TestResult { get; set; }

    /// <summary>
    /// Like TestResult, this block and the next two have no initializer and start at the default
    /// BlockVisibility value. The blocks from RemlVarianceComponents on start as
    /// CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.GroupDescriptives")]
    public BlockVisibility GroupDescriptives { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.IccDesignEffect")]
    public BlockVisibility IccDesignEffect { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.EffectSizes")]
    public BlockVisibility EffectSizes { get; set; }

    // ─── Diagnostics ───────────────────────────────────────────────────
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformPermutationTest")]
    public bool PerformPermutationTest { get; set; } = false;

    /// <summary>
    /// The explicit "= false" here and on the neighbouring switches matches the bool default, so
    /// removing it changes nothing. The switches further down that have no initializer start false
    /// as well.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformResidualNormalityTest")]
    public bool PerformResidualNormalityTest { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformWilcoxonTest")]
    public bool PerformWilcoxonTest { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.ShowResidualDiagnostics")]
    public bool ShowResidualDiagnostics { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.ShowLeaveOneClusterOut")]
    public bool ShowLeaveOneClusterOut { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.ShowCooksDistance")]
    public bool ShowCooksDistance { get; set; } = false;

    /// <summary>
    /// Starts false while PerformNormalityTest starts true, so a default instance runs the general
    /// check but not this cluster-level one.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformClusterResidualNormality")]
    public bool PerformClusterResidualNormality { get; set; } = false;

    /// <summary>
    /// Sits under the Diagnostics banner, but its Category is Hauptauswertung, so it is grouped
    /// with the main results rather than with its neighbours.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ComputeCliffsDelta")]
    public bool ComputeCliffsDelta { get; set; } = false;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.ComputeBayesFactor")]
    public bool ComputeBayesFactor { get; set; } = false;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.PerformEquivalenceTest")]
    public bool PerformEquivalenceTest { get; set; } = false;

    /// <summary>
    /// ShowPower, ShowRequiredClusters and ShowMDE have no initializer, so a default instance has
    /// all three off. In NestedOneWayAnovaOutputOptions, ShowPower starts true.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.ShowPower")]
    public bool ShowPower { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.ShowRequiredClusters")]
    public bool ShowRequiredClusters { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.ShowMDE")]
    public bool ShowMDE { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.ComputeICCCI")]
    public bool ComputeICCCI { get; set; }

    /// <summary>
    /// Starts false, as does ComputeICCCI just above. Each can be switched on without the other.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.UseProfileLikelihoodCI")]
    public bool UseProfileLikelihoodCI { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.UseHeteroscedasticREML")]
    public bool UseHeteroscedasticREML { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.UseWinsorizedMeans")]
    public bool UseWinsorizedMeans { get; set; }

    /// <summary>
    /// Starts false and is independent of UseHeteroscedasticREML and UseWinsorizedMeans, so any mix
    /// of the three can be set.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.UseClusterRobustSE")]
    public bool UseClusterRobustSE { get; set; }

    // ─── Result & Display Options ──────────────────────────────────────
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowPredictionInterval")]
    public bool ShowPredictionInterval { get; set; }

    /// <summary>
    /// Tagged Hauptauswertung here, whereas NestedOneWayAnovaOutputOptions files its
    /// ShowForestPlotData under Visualisierungen. The two classes do not share groupings for
    /// same-named switches.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowForestPlotData")]
    public bool ShowForestPlotData { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowCaterpillarPlotData")]
    public bool ShowCaterpillarPlotData { get; set; }

    /// <summary>
    /// The first block with an initializer: a new instance reads CollapsedByDefault here, and so do
    /// the five blocks that follow.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.RemlVarianceComponents")]
    public BlockVisibility RemlVarianceComponents { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Category Inferenz, while the AnovaTable block in NestedOneWayAnovaOutputOptions is under
    /// Hauptauswertung and has no initializer.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.AnovaTable")]
    public BlockVisibility AnovaTable { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Starts false, unlike the same-named switch in NestedOneWayAnovaOutputOptions, which starts
    /// true.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowMethodsSection")]
    public bool ShowMethodsSection { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowVPC")]
    public bool ShowVPC { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowModelComparison")]
    public bool ShowModelComparison { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowStandardizedResiduals")]
    public bool ShowStandardizedResiduals { get; set; }

    /// <summary>
    /// The only property in this class under the Reproduktionscode category. It starts false.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.NestedTTest.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    // ─── Assumptions Section ───────────────────────────────────────────
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.NestedTTest.Diagnostics")]
    public BlockVisibility Diagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The EquivalenceTest block and the PerformEquivalenceTest switch are separate properties: the
    /// block starts CollapsedByDefault and the switch starts false.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.EquivalenceTest")]
    public BlockVisibility EquivalenceTest { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.BayesianAnalysis")]
    public BlockVisibility BayesianAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Uses the same Datenqualitt key as the Warnings block in NestedOneWayAnovaOutputOptions. Keep
    /// the two in step when changing it.
    /// </summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.NestedTTest.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Listed under the Assumptions banner but tagged Diagnostik, as are the four switches after
    /// it, so they group with the diagnostic switches. All five start true.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformNormalityTest")]
    public bool PerformNormalityTest { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformLeveneTest")]
    public bool PerformLeveneTest { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformBrownForsytheTest")]
    public bool PerformBrownForsytheTest { get; set; } = true;

    /// <summary>
    /// Starts true while PerformResidualNormalityTest starts false, so a default instance runs the
    /// per-group check only.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.PerformNormalityTestPerGroup")]
    public bool PerformNormalityTestPerGroup { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedTTest.ShowClusterImbalance")]
    public bool ShowClusterImbalance { get; set; } = true;

    // ─── Result & Display Options (Visibility = true) ──────────────────
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ComputeEffectSizeCI")]
    public bool ComputeEffectSizeCI { get; set; } = true;

    /// <summary>
    /// Starts true here, while the same-named switch in NestedOneWayAnovaOutputOptions starts
    /// false.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ComputeGlassDelta")]
    public bool ComputeGlassDelta { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowEtaOmega")]
    public bool ShowEtaOmega { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ComputeCLES")]
    public bool ComputeCLES { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ComputeICES")]
    public bool ComputeICES { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowR2")]
    public bool ShowR2 { get; set; } = true;

    /// <summary>
    /// Starts true and is independent of the CI switches above, such as UseProfileLikelihoodCI and
    /// ComputeICCCI, which start false.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedTTest.UseBCaBootstrap")]
    public bool UseBCaBootstrap { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowEffectiveNPerGroup")]
    public bool ShowEffectiveNPerGroup { get; set; } = true;

    /// <summary>
    /// Starts true. Like every switch here, it has no dependency on any other property.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedTTest.ShowMethodRecommendation")]
    public bool ShowMethodRecommendation { get; set; } = true;

    /// <summary>
    /// Starts true while ShowResidualDiagnostics starts false. The plot-data switch and the
    /// diagnostics switch are set independently.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedTTest.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedTTest.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    /// <summary>
    /// The last of the switches that start true. ShowQQPlot and this one share the Visualisierungen
    /// category with ShowResidualPlotData.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedTTest.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;
}
