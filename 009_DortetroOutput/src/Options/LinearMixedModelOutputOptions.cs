/*
 * Settings for the linear mixed model output, in two layers: BlockVisibility properties decide
 * whether each result block is shown at once or starts collapsed, and bool properties turn
 * individual computations and displays on or off. Each property's Category attribute decides its
 * group, not its place in the file or the banner comments. The same category key therefore recurs
 * in several places, and two properties sit under a banner that names another group. Nothing in
 * the class ties a block to its similarly named switch, such as TypeIiiTests to
 * PerformTypeIIITests, so each is read and set on its own.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Dortetro.Output.Options;

/// <summary>
/// The class is sealed, so every setting for this output is declared either here or in
/// BasePresentationOptions.
/// </summary>
public sealed class LinearMixedModelOutputOptions : BasePresentationOptions {
        // ========= Hauptauswertung =========
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.FixedEffects")]
        public BlockVisibility FixedEffects { get; set; } = BlockVisibility.Visible;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.RandomEffects")]
        public BlockVisibility RandomEffects { get; set; } = BlockVisibility.Visible;

        /// <summary>
        /// Icc sets only the block's visibility, and ShowICC further down is a separate bool, so
        /// setting one leaves the other unchanged.
        /// </summary>
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.Icc")]
        public BlockVisibility Icc { get; set; } = BlockVisibility.Visible;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.ModelFit")]
        public BlockVisibility ModelFit { get; set; } = BlockVisibility.Visible;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.ResidualCovariance")]
        public BlockVisibility ResidualCovariance { get; set; } = BlockVisibility.Visible;

        /// <summary>
        /// The six Hauptauswertung blocks start Visible, and every later BlockVisibility default is
        /// CollapsedByDefault except LikelihoodRatioTests.
        /// </summary>
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.LeastSquaresMeans")]
        public BlockVisibility LeastSquaresMeans { get; set; } = BlockVisibility.Visible;

        // ========= Inferenz =========
        [Category("OutOpts.Cat.Inferenz")]
        [Display(Name = "OutOpts.LinearMixedModel.TypeIiiTests")]
        public BlockVisibility TypeIiiTests { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// PerformLRTest, declared further down, is the bool that matches this block by name, and
        /// it also defaults to true.
        /// </summary>
        [Category("OutOpts.Cat.Inferenz")]
        [Display(Name = "OutOpts.LinearMixedModel.LikelihoodRatioTests")]
        public BlockVisibility LikelihoodRatioTests { get; set; } = BlockVisibility.Visible;

        /// <summary>
        /// This is only the block state; PerformBootstrapCI is a separate bool that defaults to
        /// false.
        /// </summary>
        [Category("OutOpts.Cat.Inferenz")]
        [Display(Name = "OutOpts.LinearMixedModel.BootstrapVarianceCI")]
        public BlockVisibility BootstrapVarianceCI { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Diagnostik =========
        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LinearMixedModel.ResidualDiagnostics")]
        public BlockVisibility ResidualDiagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// ModelComparison matches PerformModelComparison by name near the end of the class, and
        /// both start in the less prominent state: CollapsedByDefault and false.
        /// </summary>
        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LinearMixedModel.ModelComparison")]
        public BlockVisibility ModelComparison { get; set; } = BlockVisibility.CollapsedByDefault;

       // ========= Annahmen =========
        [Category("OutOpts.Cat.Annahmen")]
        [Display(Name = "OutOpts.LinearMixedModel.AssumptionSummary")]
        public BlockVisibility AssumptionSummary { get; set; } = BlockVisibility.CollapsedByDefault;

        // ========= Reproduktionscode =========
        [Category("OutOpts.Cat.Reproduktionscode")]
        [Display(Name = "OutOpts.LinearMixedModel.ApaFormat")]
        public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// RCode and PythonCode are separate block states, while the single bool
        /// ShowReproductionCode, default false, is declared elsewhere under the same category key.
        /// </summary>
        [Category("OutOpts.Cat.Reproduktionscode")]
        [Display(Name = "OutOpts.LinearMixedModel.RCode")]
        public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

        [Category("OutOpts.Cat.Reproduktionscode")]
        [Display(Name = "OutOpts.LinearMixedModel.PythonCode")]
        public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

        // ========= Datenqualität =========
        [Category("OutOpts.Cat.Datenqualitt")]
        [Display(Name = "OutOpts.LinearMixedModel.Warnings")]
        public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Hauptauswertung =========
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.UseSatterthwaiteDf")]
    public bool UseSatterthwaiteDf { get; set; } = true;

        /// <summary>
        /// The bool properties from here on reuse the Category keys of the BlockVisibility
        /// properties above, so any view that groups by Category places them with those blocks even
        /// though they are far apart in the source.
        /// </summary>
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.ShowICC")]
    public bool ShowICC { get; set; } = true;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.ShowR2")]
    public bool ShowR2 { get; set; } = true;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.UseClusterMeanCentering")]
    public bool UseClusterMeanCentering { get; set; } = false;

        /// <summary>
        /// NestedRandomEffects and CrossedRandomEffects are independent bools, both false by
        /// default, and nothing in this class stops both from being true at once.
        /// </summary>
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.NestedRandomEffects")]
    public bool NestedRandomEffects { get; set; } = false;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.CrossedRandomEffects")]
    public bool CrossedRandomEffects { get; set; } = false;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.IncludeRandomSlopes")]
    public bool IncludeRandomSlopes { get; set; } = false;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LinearMixedModel.UseML")]
    public bool UseML { get; set; } = false;

    // ========= Inferenz =========
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformTypeIIITests")]
    public bool PerformTypeIIITests { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformLRTest")]
    public bool PerformLRTest { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowEMMs")]
    public bool ShowEMMs { get; set; } = false;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformBootstrapCI")]
    public bool PerformBootstrapCI { get; set; } = false;

    // ========= Annahmen =========
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformHomoscedasticity")]
    public bool PerformHomoscedasticity { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformDurbinWatson")]
    public bool PerformDurbinWatson { get; set; } = true;

    // ========= Diagnostik =========
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LinearMixedModel.ComputeObservationDiagnostics")]
    public bool ComputeObservationDiagnostics { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformGroupInfluence")]
    public bool PerformGroupInfluence { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = false;

    // ========= Reproduktionscode =========
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; } = false;

    /// <summary>
    /// ShowAPAFormat defaults to true while the ApaFormat block defaults to CollapsedByDefault, and
    /// changing either leaves the other as it is.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;

    // ========= Annahmen =========
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    /// <summary>
    /// The Annahmen category key appears in three separate places in this class, and all three use
    /// the same key string, so their properties form one group.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformNormalDistributionTests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    // ========= Visualisierungen =========
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;

    /// <summary>
    /// This property follows the Visualisierungen banner but carries the Inferenz category key, and
    /// the key is what decides its group.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.LinearMixedModel.ComputeRobustSE")]
    public bool ComputeRobustSE { get; set; } = false;

    /// <summary>
    /// This property is likewise grouped under Diagnostik by its attribute, not by the banner above
    /// it.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LinearMixedModel.ComputePredictionIntervals")]
    public bool ComputePredictionIntervals { get; set; } = false;

    // ========= Diagnostik =========
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LinearMixedModel.ShowOmnibusSummary")]
    public bool ShowOmnibusSummary { get; set; } = true;

    /// <summary>
    /// A new property belongs to whichever group its Category key names, so give it the key of the
    /// intended group wherever it is placed in the file.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LinearMixedModel.PerformModelComparison")]
    public bool PerformModelComparison { get; set; } = false;
}
