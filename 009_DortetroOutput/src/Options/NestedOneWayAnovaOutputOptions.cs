/*
 * Holds the display and computation switches for the NestedOneWayAnova output as auto-properties
 * on top of BasePresentationOptions. Each property carries two attributes: a Category key that
 * puts it in a group, and a Display key that names it, built from the NestedOneWayAnova prefix
 * plus the property name. BlockVisibility properties set how a whole report block appears, and
 * bool properties turn a single output or extra computation on or off. Setters store values as
 * given, and no property reads another, so any combination can be set. A new instance holds the
 * initializers shown, or the type's default value where there is none.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Sealed, so no other options class can extend this one. Members of BasePresentationOptions are
/// inherited alongside the ones declared here.
/// </summary>
public sealed class NestedOneWayAnovaOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// AnovaTable has no initializer, so it starts at the default value of BlockVisibility.
    /// Diagnostics, BayesianAnalysis, PowerAnalysis and Warnings further down start as
    /// CollapsedByDefault instead.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.AnovaTable")]
    public BlockVisibility AnovaTable { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.RemlFTest")]
    public BlockVisibility RemlFTest { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.VarianceComponents")]
    public BlockVisibility VarianceComponents { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.EffectSizes")]
    public BlockVisibility EffectSizes { get; set; }

    /// <summary>
    /// The Category key is Inferenz, not Hauptauswertung, so this block is grouped apart from the
    /// four above it even though it is declared next to them.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PairwiseComparisons")]
    public BlockVisibility PairwiseComparisons { get; set; }

    /// <summary>
    /// A bool without an initializer starts false, so a new instance has the permutation test and
    /// the Bartlett cluster test off until they are set.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PerformPermutationTest")]
    public bool PerformPermutationTest { get; set; }

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PerformBartlettClusterTest")]
    public bool PerformBartlettClusterTest { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowResidualDiagnostics")]
    public bool ShowResidualDiagnostics { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ComputeRequiredSampleSize")]
    public bool ComputeRequiredSampleSize { get; set; }

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowForestPlotData")]
    public bool ShowForestPlotData { get; set; }

    /// <summary>
    /// From here on, several properties have initializers, and these are the values a new instance
    /// reports. For example, Diagnostics reads CollapsedByDefault before any assignment.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.Diagnostics")]
    public BlockVisibility Diagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.BayesianAnalysis")]
    public BlockVisibility BayesianAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PowerAnalysis")]
    public BlockVisibility PowerAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The same Datenqualitt category key is on the Warnings block of NestedTTestOutputOptions.
    /// Changing the key here alone would put the two Warnings settings in different groups.
    /// </summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.NestedOneWayAnova.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowExtendedDescriptives")]
    public bool ShowExtendedDescriptives { get; set; }

    /// <summary>
    /// UseREML starts true and UseHeteroscedasticREML starts false. They are independent
    /// properties, and nothing here stops both from being true or both false.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseREML")]
    public bool UseREML { get; set; } = true;

    /// <summary>
    /// Starts true. Nothing in this class links it to PairwiseComparisons, so any gating of one by
    /// the other happens outside this class.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.RequireSignificantOmnibus")]
    public bool RequireSignificantOmnibus { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PerformNormalityTest")]
    public bool PerformNormalityTest { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PerformLeveneTest")]
    public bool PerformLeveneTest { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PerformBrownForsytheTest")]
    public bool PerformBrownForsytheTest { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowStandardizedResiduals")]
    public bool ShowStandardizedResiduals { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowLOCO")]
    public bool ShowLOCO { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ComputeBayesFactor")]
    public bool ComputeBayesFactor { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ComputeProfileCI")]
    public bool ComputeProfileCI { get; set; }

    /// <summary>
    /// Starts false while UseBCaBootstrap starts true, so a default instance has the BCa switch on
    /// and this switch off. No setter reconciles the two.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseBootstrapCI")]
    public bool UseBootstrapCI { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowR2")]
    public bool ShowR2 { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowVPC")]
    public bool ShowVPC { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ComputeGlassDelta")]
    public bool ComputeGlassDelta { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowEtaSquaredCI")]
    public bool ShowEtaSquaredCI { get; set; }

    /// <summary>
    /// Starts false like the other bootstrap-related switches except UseBCaBootstrap. Turning it on
    /// leaves UseBootstrapCI and UseMultilevelBootstrap unchanged.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowICCBootstrapCI")]
    public bool ShowICCBootstrapCI { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.PerformEquivalenceTest")]
    public bool PerformEquivalenceTest { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseHeteroscedasticREML")]
    public bool UseHeteroscedasticREML { get; set; }

    /// <summary>
    /// ShowPower (true) and the PowerAnalysis block (CollapsedByDefault) are separate settings,
    /// each with its own starting value. Changing one does not touch the other.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowPower")]
    public bool ShowPower { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowCaterpillarPlotData")]
    public bool ShowCaterpillarPlotData { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowClusterBLUPs")]
    public bool ShowClusterBLUPs { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseBCaBootstrap")]
    public bool UseBCaBootstrap { get; set; } = true;

    /// <summary>
    /// Starts false and is independent of UseBCaBootstrap, so both can be on at once.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseMultilevelBootstrap")]
    public bool UseMultilevelBootstrap { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseWinsorizedMeans")]
    public bool UseWinsorizedMeans { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseSandwichSE")]
    public bool UseSandwichSE { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowEMMs")]
    public bool ShowEMMs { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowClusterImbalance")]
    public bool ShowClusterImbalance { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.NestedOneWayAnova.UseDunnettComparisons")]
    public bool UseDunnettComparisons { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ComputeCooksDistance")]
    public bool ComputeCooksDistance { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowPredictionIntervals")]
    public bool ShowPredictionIntervals { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowModelComparison")]
    public bool ShowModelComparison { get; set; }

    /// <summary>
    /// ShowReproductionCode and ShowMethodsSection share the Reproduktionscode category, but only
    /// ShowMethodsSection starts true.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowMethodsSection")]
    public bool ShowMethodsSection { get; set; } = true;

    /// <summary>
    /// Tagged Visualisierungen like ShowForestPlotData, ShowCaterpillarPlotData and
    /// ShowClusterBLUPs, so these switches share a group despite being declared apart.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NestedOneWayAnova.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;
}
