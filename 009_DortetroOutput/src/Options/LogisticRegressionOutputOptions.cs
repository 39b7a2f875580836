/*
 * Settings for the logistic regression output, split into BlockVisibility properties that set
 * whether each result block opens expanded or collapsed and bool properties that switch individual
 * checks and displays. Grouping comes from the Category attributes, not from the banner comments
 * or the order of declaration. Hauptauswertung and Reproduktionscode each recur in two separate
 * runs, and Diagnostik recurs in three. Blocks and switches with related names, such as
 * HosmerLemeshow and PerformHosmerLemeshow, are independent properties with their own defaults.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Dortetro.Output.Options;

public sealed class LogisticRegressionOutputOptions : BasePresentationOptions {
        // ========= Hauptauswertung =========
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LogisticRegression.Coefficients")]
        public BlockVisibility Coefficients { get; set; } = BlockVisibility.Visible;

        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LogisticRegression.ModelFit")]
        public BlockVisibility ModelFit { get; set; } = BlockVisibility.Visible;

        /// <summary>
        /// Coefficients, ModelFit and Classification start Visible, and SeparationWarning is the
        /// only other block in this class that does.
        /// </summary>
        [Category("OutOpts.Cat.Hauptauswertung")]
        [Display(Name = "OutOpts.LogisticRegression.Classification")]
        public BlockVisibility Classification { get; set; } = BlockVisibility.Visible;

        // ========= Inferenz =========
        [Category("OutOpts.Cat.Inferenz")]
        [Display(Name = "OutOpts.LogisticRegression.WaldTest")]
        public BlockVisibility WaldTest { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// LikelihoodRatioTest and PerPredictorLRTests both start CollapsedByDefault, and no bool
        /// in this class shares their names.
        /// </summary>
        [Category("OutOpts.Cat.Inferenz")]
        [Display(Name = "OutOpts.LogisticRegression.LikelihoodRatioTest")]
        public BlockVisibility LikelihoodRatioTest { get; set; } = BlockVisibility.CollapsedByDefault;

        [Category("OutOpts.Cat.Inferenz")]
        [Display(Name = "OutOpts.LogisticRegression.PerPredictorLRTests")]
        public BlockVisibility PerPredictorLRTests { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Diagnostik =========
        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LogisticRegression.ROCAUC")]
        public BlockVisibility ROCAUC { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// HosmerLemeshow starts CollapsedByDefault, while the switch with the matching name,
        /// PerformHosmerLemeshow, defaults to true.
        /// </summary>
        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LogisticRegression.HosmerLemeshow")]
        public BlockVisibility HosmerLemeshow { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// Nothing in this class links the Collinearity block to the ComputeVIF switch; each has
        /// its own default.
        /// </summary>
        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LogisticRegression.Collinearity")]
        public BlockVisibility Collinearity { get; set; } = BlockVisibility.CollapsedByDefault;

        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LogisticRegression.BoxTidwell")]
        public BlockVisibility BoxTidwell { get; set; } = BlockVisibility.CollapsedByDefault;

        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LogisticRegression.MarginalEffects")]
        public BlockVisibility MarginalEffects { get; set; } = BlockVisibility.CollapsedByDefault;

        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LogisticRegression.Overdispersion")]
        public BlockVisibility Overdispersion { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// PowerAnalysis starts collapsed, while PerformPowerAnalysis defaults to true.
        /// </summary>
        [Category("OutOpts.Cat.Diagnostik")]
        [Display(Name = "OutOpts.LogisticRegression.PowerAnalysis")]
        public BlockVisibility PowerAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

   // ========= Annahmen =========
        [Category("OutOpts.Cat.Annahmen")]
        [Display(Name = "OutOpts.LogisticRegression.AssumptionChecks")]
        public BlockVisibility AssumptionChecks { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// AssumptionChecks and OmnibusSummary carry the Annahmen key, but ShowAssumptionSummary
        /// and ShowOmnibusSummary further down carry Diagnostik, so each block lands in a different
        /// group from its switch.
        /// </summary>
        [Category("OutOpts.Cat.Annahmen")]
        [Display(Name = "OutOpts.LogisticRegression.OmnibusSummary")]
        public BlockVisibility OmnibusSummary { get; set; } = BlockVisibility.CollapsedByDefault;

        // ========= Datenqualität =========
        [Category("OutOpts.Cat.Datenqualitt")]
        [Display(Name = "OutOpts.LogisticRegression.SeparationWarning")]
        public BlockVisibility SeparationWarning { get; set; } = BlockVisibility.Visible;

        /// <summary>
        /// Both data-quality blocks use the Datenqualitt key string exactly as written, and a key
        /// spelled any other way would form a group of its own.
        /// </summary>
        [Category("OutOpts.Cat.Datenqualitt")]
        [Display(Name = "OutOpts.LogisticRegression.Warnings")]
        public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

        // ========= Reproduktionscode =========
        [Category("OutOpts.Cat.Reproduktionscode")]
        [Display(Name = "OutOpts.LogisticRegression.ApaFormat")]
        public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

        /// <summary>
        /// RCode and PythonCode are separate block states; the single ShowReproductionCode bool
        /// below, default false, is declared apart from them.
        /// </summary>
        [Category("OutOpts.Cat.Reproduktionscode")]
        [Display(Name = "OutOpts.LogisticRegression.RCode")]
        public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

        [Category("OutOpts.Cat.Reproduktionscode")]
        [Display(Name = "OutOpts.LogisticRegression.PythonCode")]
        public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

   // ========= Hauptauswertung =========
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.LogisticRegression.UseFirthCorrection")]
    public bool UseFirthCorrection { get; set; } = false;

    // ========= Diagnostik =========
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.PerformHosmerLemeshow")]
    public bool PerformHosmerLemeshow { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.ComputeVIF")]
    public bool ComputeVIF { get; set; } = true;

    /// <summary>
    /// PerformBoxTidwell defaults to true, unlike the BoxTidwell block, which starts collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.PerformBoxTidwell")]
    public bool PerformBoxTidwell { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.PerformPowerAnalysis")]
    public bool PerformPowerAnalysis { get; set; } = true;

    /// <summary>
    /// PerformNormalDistributionTests is grouped under Diagnostik here, while the mixed model
    /// options place the same property name under Annahmen.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.PerformNormalDistributionTests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    /// <summary>
    /// PerformCrossValidation defaults to false and has no BlockVisibility counterpart in this
    /// class.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.PerformCrossValidation")]
    public bool PerformCrossValidation { get; set; } = false;

    // ========= Reproduktionscode =========
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.LogisticRegression.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; } = false;

    /// <summary>
    /// ShowAPAFormat defaults to true while the ApaFormat block starts collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.LogisticRegression.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;

    // ========= Diagnostik =========
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.ShowOmnibusSummary")]
    public bool ShowOmnibusSummary { get; set; } = true;

    /// <summary>
    /// ShowResidualPlotData defaults to false; its category key is Diagnostik here but
    /// Visualisierungen in the linear regression options.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.LogisticRegression.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = false;
}
