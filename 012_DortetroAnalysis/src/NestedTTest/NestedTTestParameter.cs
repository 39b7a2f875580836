/*
 * Holds the settings of one analysis run whose AnalysisType defaults to NestedTTest. These are
 * column selections, numeric settings such as Alpha, ConfidenceLevel and resample counts, and many
 * boolean switches carrying Category, Display and Description attributes that describe them for
 * display. Forty switches are mirrored with a NestedTTestOutputOptions instance kept in
 * OutputOptions: ExportOptions pushes them into that instance and returns it, and ImportOptions
 * adopts a given instance and pulls them back. Every count, bound, fraction and level, and several
 * other switches, live only on this object. Three column-name properties carry WizardSlot
 * attributes assigning them to the X, Y and Group slots.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace Dortetro.Analysis.NestedTTest
{
    /// <summary>
    /// Implements both IAnalysisParameter and IPresentationOptionsSource, so one instance can serve
    /// as the parameter set and as the source of its presentation options. Units differ among its
    /// defaults. Alpha (0.05) and TargetPower (0.80) are fractions, while ConfidenceLevel is a
    /// percentage (95.0). The values are not linked, so changing Alpha does not move
    /// ConfidenceLevel, and 95.0 matches an alpha of 0.05 only via 1 − 95/100.
    /// </summary>
    public class NestedTTestParameter : IPresentationOptionsSource, IAnalysisParameter, INotifyPropertyChanged
    {
        /// <summary>
        /// Copies the forty mirrored switches from this object onto OutputOptions and returns that
        /// same instance, not a copy. Because the returned object is the one stored in
        /// OutputOptions, a caller that edits it also changes this parameter's OutputOptions. The
        /// next ExportOptions call then overwrites those forty flags again with the parameter's own
        /// values. Switches not listed here, such as ComputeEffectSize, ShowAnovaTable, ShowICC,
        /// ShowDescriptives, ShowAPAFormat, UseREML, BootstrapCI, TwoTailed and UseFDRCorrection,
        /// are not written to the options object by this method.
        /// </summary>
        public IPresentationOptions ExportOptions()
        {
            // The assignments run in the same order as the reads in ImportOptions. A switch added
            // here needs a matching line there, or ImportOptions will not restore it from an
            // options object.
            OutputOptions.PerformNormalityTest = PerformNormalityTest;
            OutputOptions.PerformLeveneTest = PerformLeveneTest;
            OutputOptions.PerformBrownForsytheTest = PerformBrownForsytheTest;
            // Only the on/off switch travels; PermutationCount (default 10000) stays on this
            // object, so the options object does not carry how many permutations were requested.
            OutputOptions.PerformPermutationTest = PerformPermutationTest;
            OutputOptions.PerformNormalityTestPerGroup = PerformNormalityTestPerGroup;
            OutputOptions.PerformResidualNormalityTest = PerformResidualNormalityTest;
            OutputOptions.PerformWilcoxonTest = PerformWilcoxonTest;
            OutputOptions.ShowResidualDiagnostics = ShowResidualDiagnostics;
            OutputOptions.ShowClusterImbalance = ShowClusterImbalance;
            OutputOptions.ShowLeaveOneClusterOut = ShowLeaveOneClusterOut;
            OutputOptions.ShowCooksDistance = ShowCooksDistance;
            OutputOptions.PerformClusterResidualNormality = PerformClusterResidualNormality;
            // ComputeEffectSizeCI is copied but ComputeEffectSize is not. The options object can
            // therefore hold the CI flag as true regardless of what ComputeEffectSize says here.
            OutputOptions.ComputeEffectSizeCI = ComputeEffectSizeCI;
            OutputOptions.ComputeGlassDelta = ComputeGlassDelta;
            // ShowEtaOmega is mirrored while ShowAnovaTable is not. The options object receives
            // the Eta/Omega switch without the ANOVA-table switch.
            OutputOptions.ShowEtaOmega = ShowEtaOmega;
            OutputOptions.ComputeCliffsDelta = ComputeCliffsDelta;
            OutputOptions.ComputeCLES = ComputeCLES;
            OutputOptions.ComputeICES = ComputeICES;
            OutputOptions.ShowR2 = ShowR2;
            OutputOptions.ComputeBayesFactor = ComputeBayesFactor;
            // EquivalenceBound (default 0.5 pooled SD units) is not copied; only whether the TOST
            // is requested reaches the options object.
            OutputOptions.PerformEquivalenceTest = PerformEquivalenceTest;
            OutputOptions.ShowPower = ShowPower;
            OutputOptions.ShowRequiredClusters = ShowRequiredClusters;
            // ShowRequiredClusters and ShowMDE are copied, while TargetPower (default 0.80) stays
            // on this object.
            OutputOptions.ShowMDE = ShowMDE;
            // ICCCIBootstrapCount (default 5000) stays here; only the ComputeICCCI switch is
            // mirrored.
            OutputOptions.ComputeICCCI = ComputeICCCI;
            OutputOptions.UseProfileLikelihoodCI = UseProfileLikelihoodCI;
            // UseBCaBootstrap is mirrored, but BootstrapCI and BootstrapCount (default 10000) are
            // not. The BCa flag can therefore be true in the options object while BootstrapCI is
            // false on this one.
            OutputOptions.UseBCaBootstrap = UseBCaBootstrap;
            OutputOptions.UseHeteroscedasticREML = UseHeteroscedasticREML;
            // WinsorFraction (default 0.10, that is 10 % per tail) remains here; only
            // UseWinsorizedMeans crosses over.
            OutputOptions.UseWinsorizedMeans = UseWinsorizedMeans;
            // UseClusterRobustSE is mirrored, whereas UseREML and DegreesOfFreedomMethod, the
            // other method choices, are kept only on this object.
            OutputOptions.UseClusterRobustSE = UseClusterRobustSE;
            OutputOptions.ShowEffectiveNPerGroup = ShowEffectiveNPerGroup;
            OutputOptions.ShowPredictionInterval = ShowPredictionInterval;
            OutputOptions.ShowForestPlotData = ShowForestPlotData;
            OutputOptions.ShowCaterpillarPlotData = ShowCaterpillarPlotData;
            OutputOptions.ShowMethodRecommendation = ShowMethodRecommendation;
            OutputOptions.ShowMethodsSection = ShowMethodsSection;
            OutputOptions.ShowVPC = ShowVPC;
            OutputOptions.ShowModelComparison = ShowModelComparison;
            OutputOptions.ShowStandardizedResiduals = ShowStandardizedResiduals;
            OutputOptions.ShowReproductionCode = ShowReproductionCode;
            // Returns the live stored instance. A caller holding this reference sees the flags
            // written by any later ExportOptions call through the same object.
            return OutputOptions;
        }

        /// <summary>
        /// Restores the forty mirrored switches from an options object and acts as the inverse of
        /// ExportOptions. Exporting and then importing the returned object leaves all forty
        /// switches unchanged, because the same set of properties is written in one direction and
        /// read in the other. Settings that ExportOptions does not write, such as the counts, Alpha
        /// and ConfidenceLevel, are not touched here either.
        /// </summary>
        public void ImportOptions(IPresentationOptions? options)
        {
            // The type pattern rejects both null and any other IPresentationOptions
            // implementation. In those cases the method returns without changing anything, so
            // passing the wrong options type silently keeps the current settings.
            if (options is not NestedTTestOutputOptions o) return;
            // The passed instance is adopted rather than copied, so from now on this parameter and
            // the caller share one object, and later ExportOptions calls write into it. The
            // previous OutputOptions instance is no longer referenced by this object.
            OutputOptions = o;
            // Each switch is read from o, which is now the same object as OutputOptions. Assigning
            // OutputOptions first therefore does not alter any value read below.
            PerformNormalityTest = o.PerformNormalityTest;
            PerformLeveneTest = o.PerformLeveneTest;
            PerformBrownForsytheTest = o.PerformBrownForsytheTest;
            PerformPermutationTest = o.PerformPermutationTest;
            PerformNormalityTestPerGroup = o.PerformNormalityTestPerGroup;
            PerformResidualNormalityTest = o.PerformResidualNormalityTest;
            PerformWilcoxonTest = o.PerformWilcoxonTest;
            ShowResidualDiagnostics = o.ShowResidualDiagnostics;
            ShowClusterImbalance = o.ShowClusterImbalance;
            ShowLeaveOneClusterOut = o.ShowLeaveOneClusterOut;
            ShowCooksDistance = o.ShowCooksDistance;
            PerformClusterResidualNormality = o.PerformClusterResidualNormality;
            ComputeEffectSizeCI = o.ComputeEffectSizeCI;
            ComputeGlassDelta = o.ComputeGlassDelta;
            ShowEtaOmega = o.ShowEtaOmega;
            ComputeCliffsDelta = o.ComputeCliffsDelta;
            ComputeCLES = o.ComputeCLES;
            ComputeICES = o.ComputeICES;
            ShowR2 = o.ShowR2;
            ComputeBayesFactor = o.ComputeBayesFactor;
            PerformEquivalenceTest = o.PerformEquivalenceTest;
            ShowPower = o.ShowPower;
            ShowRequiredClusters = o.ShowRequiredClusters;
            ShowMDE = o.ShowMDE;
            ComputeICCCI = o.ComputeICCCI;
            UseProfileLikelihoodCI = o.UseProfileLikelihoodCI;
            UseBCaBootstrap = o.UseBCaBootstrap;
            UseHeteroscedasticREML = o.UseHeteroscedasticREML;
            UseWinsorizedMeans = o.UseWinsorizedMeans;
            UseClusterRobustSE = o.UseClusterRobustSE;
            ShowEffectiveNPerGroup = o.ShowEffectiveNPerGroup;
            ShowPredictionInterval = o.ShowPredictionInterval;
            ShowForestPlotData = o.ShowForestPlotData;
            ShowCaterpillarPlotData = o.ShowCaterpillarPlotData;
            ShowMethodRecommendation = o.ShowMethodRecommendation;
            ShowMethodsSection = o.ShowMethodsSection;
            ShowVPC = o.ShowVPC;
            ShowModelComparison = o.ShowModelComparison;
            ShowStandardizedResiduals = o.ShowStandardizedResiduals;
            ShowReproductionCode = o.ShowReproductionCode;
        }
        /// <summary>
        /// No default is set, so TableName and ColumnReferences stay null until assigned, and any
        /// reader must handle null.
        /// </summary>
        public string? TableName { get; set; }
        public List<string>? ColumnReferences { get; set; }

        /// <summary>
        /// WizardSlot places this in the X slot at index 0. Only a name is stored here;
        /// GroupColumn, a list of strings, is a separate property and is not derived from this name
        /// by anything in this class.
        /// </summary>
        [WizardSlot(WizardSlot.X, 0)]
        public string? GroupColumnName { get; set; }

        /// <summary>
        /// Placed in the Y slot at index 0. The names are held as a read-only collection, while
        /// DataColumns holds a list of lists of doubles. Nothing in this class checks that the two
        /// have the same count.
        /// </summary>
        [WizardSlot(WizardSlot.Y, 0)]
        public ReadOnlyCollection<string>? DataColumnNames { get; set; }

        /// <summary>
        /// Null until assigned, and independent of GroupColumnName: setting one does not update the
        /// other.
        /// </summary>
        public List<string>? GroupColumn { get; set; }
        /// <summary>
        /// Exposed as IReadOnlyList, so readers of this property cannot add or remove entries
        /// through it. It is null until assigned.
        /// </summary>
        public IReadOnlyList<string>? GroupOrder { get; set; }

        /// <summary>
        /// Placed in the Group slot at index 0, the third of the three wizard-mapped properties.
        /// ClusterColumn below, like GroupColumn, is a separate list of strings that this class
        /// does not fill.
        /// </summary>
        [WizardSlot(WizardSlot.Group, 0)]
        public string? ClusterColumnName { get; set; }
        public List<string>? ClusterColumn { get; set; }

        /// <summary>
        /// Defaults to NestedTTest. The setter is public, and nothing here prevents it from being
        /// changed to another AllAnalysisTypes member.
        /// </summary>
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.NestedTTest;

        /// <summary>
        /// Unsigned, so negative values cannot be stored; defaults to 4.
        /// </summary>
        public uint RoundTo { get; set; } = 4;
        /// <summary>
        /// Initialized with an empty collection expression, so unlike the other column properties
        /// it is non-null from construction. Each inner list is a sequence of doubles.
        /// </summary>
        public List<List<double>> DataColumns { get; set; } = [];

        /// <summary>Significance level (alpha).</summary>
        public double Alpha { get; set; } = 0.05;

        /// <summary>Two-tailed (default) or one-tailed test.</summary>
        [System.ComponentModel.Category("Tests")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Two-Tailed")]
        [System.ComponentModel.Description("Two-tailed (default) or one-tailed test")]
        public bool TwoTailed { get; set; } = true;

        /// <summary>Direction of the alternative hypothesis when one-tailed.</summary>
        [System.ComponentModel.Category("Tests")]
        [System.ComponentModel.DataAnnotations.Display(Name = "One-Sided Direction")]
        [System.ComponentModel.Description("Direction of the alternative hypothesis when one-tailed")]
        public AlternativeDirection OneSidedDirection { get; set; }

        /// <summary>Degrees of freedom method: Containment (K−G) or Satterthwaite.</summary>
        [System.ComponentModel.Category("Tests")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Degrees of Freedom Method")]
        [System.ComponentModel.Description("Containment (K−G) or Satterthwaite approximation")]
        public DfMethod DegreesOfFreedomMethod { get; set; } = DfMethod.Satterthwaite;

        /// <summary>Use REML mixed model instead of Welch t-test on cluster means.</summary>
        [System.ComponentModel.Category("Method")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Use REML Mixed Model")]
        [System.ComponentModel.Description("Use REML mixed model (like Prism) instead of Welch t-test on cluster means")]
        public bool UseREML { get; set; } = true;

        /// <summary>Compute bootstrap confidence interval for mean difference.</summary>
        [System.ComponentModel.Category("Confidence")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Bootstrap CI")]
        [System.ComponentModel.Description("Compute bootstrap confidence interval for mean difference")]
        public bool BootstrapCI { get; set; }

        /// <summary>Confidence level in percent (90, 95, 99).</summary>
        [System.ComponentModel.Category("Confidence")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Confidence Level (%)")]
        [System.ComponentModel.Description("Confidence level for CI (90, 95, or 99)")]
        public double ConfidenceLevel { get; set; } = 95.0;

        /// <summary>Number of bootstrap resamples.</summary>
        [System.ComponentModel.Category("Confidence")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Bootstrap Samples")]
        [System.ComponentModel.Description("Number of bootstrap resamples (1000–100000)")]
        public int BootstrapCount { get; set; } = 10000;

        /// <summary>Compute Shapiro-Wilk normality test for cluster means.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Normality Test")]
        [System.ComponentModel.Description("Shapiro-Wilk test on cluster means")]
        public bool PerformNormalityTest { get; set; } = true;

        /// <summary>Compute Levene's test for variance homogeneity.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Levene's Test")]
        [System.ComponentModel.Description("Mean-based Levene test on cluster means")]
        public bool PerformLeveneTest { get; set; } = true;

        /// <summary>Compute Brown-Forsythe test (median-based).</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Brown-Forsythe Test")]
        [System.ComponentModel.Description("Median-based variance homogeneity test (more robust than Levene)")]
        public bool PerformBrownForsytheTest { get; set; } = true;

        /// <summary>Non-parametric permutation test.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Permutation Test")]
        [System.ComponentModel.Description("Non-parametric permutation test (cluster-level randomization)")]
        public bool PerformPermutationTest { get; set; }

        /// <summary>Number of permutation resamples.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Permutation Count")]
        [System.ComponentModel.Description("Number of permutations (1000–100000)")]
        public int PermutationCount { get; set; } = 10000;

        /// <summary>Show within-cluster residual skewness and kurtosis.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Residual Diagnostics")]
        [System.ComponentModel.Description("Within-cluster residual skewness and kurtosis")]
        public bool ShowResidualDiagnostics { get; set; }

        /// <summary>Compute Cohen's d and Hedges' g.</summary>
        [System.ComponentModel.Category("Effect Size")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Effect Size")]
        [System.ComponentModel.Description("Compute Cohen's d and Hedges' g")]
        public bool ComputeEffectSize { get; set; } = true;

        /// <summary>Compute effect size confidence interval.</summary>
        [System.ComponentModel.Category("Effect Size")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Effect Size CI")]
        [System.ComponentModel.Description("Confidence interval for Cohen's d")]
        public bool ComputeEffectSizeCI { get; set; } = true;

        /// <summary>Show nested ANOVA table (Between Groups, Clusters(Groups), Within).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "ANOVA Table")]
        [System.ComponentModel.Description("Show nested ANOVA table (Between Groups, Clusters(Groups), Within)")]
        public bool ShowAnovaTable { get; set; } = true;

        /// <summary>Show cluster-level details (N, mean, SD per cluster).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Cluster Details Table")]
        [System.ComponentModel.Description("Show N, Mean, SD per cluster")]
        public bool ShowClusterDetails { get; set; } = true;

        /// <summary>Show ICC and Design Effect.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "ICC and Design Effect")]
        [System.ComponentModel.Description("Show ICC, DEFF, and effective N")]
        public bool ShowICC { get; set; } = true;

        /// <summary>Bootstrap confidence interval for the ICC.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "ICC Confidence Interval")]
        [System.ComponentModel.Description("Bootstrap CI for the ICC")]
        public bool ComputeICCCI { get; set; }

        /// <summary>Show descriptive statistics (N, Mean, SD per group).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Descriptive Statistics")]
        [System.ComponentModel.Description("Group-level descriptives (N clusters, Grand Mean, SD)")]
        public bool ShowDescriptives { get; set; } = true;

        /// <summary>Generate APA formatted result.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "APA Format")]
        [System.ComponentModel.Description("Generate APA-formatted result")]
        public bool ShowAPAFormat { get; set; } = true;

        /// <summary>Show Nakagawa & Schielzeth marginal and conditional R².</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Variance Explained (R²)")]
        [System.ComponentModel.Description("Marginal and Conditional R² (Nakagawa & Schielzeth)")]
        public bool ShowR2 { get; set; } = true;

        /// <summary>Compute Shapiro-Wilk normality test separately per group (not pooled).</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Shapiro-Wilk per Group")]
        [System.ComponentModel.Description("Test normality of cluster means within each group separately")]
        public bool PerformNormalityTestPerGroup { get; set; } = true;
        /// <summary>Glass's Δ effect size (using control group SD only).</summary>
        [System.ComponentModel.Category("Effect Size")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Glass's Δ")]
        [System.ComponentModel.Description("Effect size using control group SD only (useful for unequal variances)")]
        public bool ComputeGlassDelta { get; set; } = true;
        /// <summary>Show Eta² and Omega² effect sizes from the nested ANOVA table.</summary>
        [System.ComponentModel.Category("Effect Size")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Eta² and Omega²")]
        [System.ComponentModel.Description("ANOVA-based effect size measures from the nested ANOVA table")]
        public bool ShowEtaOmega { get; set; } = true;
        /// <summary>Equivalence bound in SD units (Cohen's benchmarks).</summary>
        [System.ComponentModel.Category("Equivalence")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Equivalence Bound (SD units)")]
        [System.ComponentModel.Description("Equivalence margin in pooled SD units (e.g., 0.5 for medium effect)")]
        public double EquivalenceBound { get; set; } = 0.5;
        /// <summary>Number of bootstrap resamples for ICC CI.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "ICC CI Bootstrap Count")]
        [System.ComponentModel.Description("Number of bootstrap resamples for ICC CI")]
        public int ICCCIBootstrapCount { get; set; } = 5000;
        /// <summary>Target power for sample size calculation (80% or 90%).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Target Power")]
        [System.ComponentModel.Description("Desired power for sample size calculation (0.80 or 0.90)")]
        public double TargetPower { get; set; } = 0.80;
        /// <summary>Use BCa bootstrap (Bias-Corrected and Accelerated) instead of percentile.</summary>
        [System.ComponentModel.Category("Confidence")]
        [System.ComponentModel.DataAnnotations.Display(Name = "BCa Bootstrap")]
        [System.ComponentModel.Description("Use Bias-Corrected and Accelerated bootstrap (more accurate than percentile)")]
        public bool UseBCaBootstrap { get; set; } = true;
        /// <summary>Show method recommendation based on diagnostics.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Method Recommendation")]
        [System.ComponentModel.Description("Automatic recommendation based on diagnostic results")]
        public bool ShowMethodRecommendation { get; set; } = true;
        /// <summary>Show cluster-size imbalance diagnostics.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Cluster Size Imbalance")]
        [System.ComponentModel.Description("CV of cluster sizes and imbalance diagnostics")]
        public bool ShowClusterImbalance { get; set; } = true;
        /// <summary>Show effective N per group (DEFF-adjusted for each group separately).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Effective N per Group")]
        [System.ComponentModel.Description("Show design-effect-adjusted N for each group separately")]
        public bool ShowEffectiveNPerGroup { get; set; } = true;
        /// <summary>Winsorize cluster means for robustness against outliers.</summary>
        [System.ComponentModel.Category("Method")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Winsorized Cluster Means")]
        [System.ComponentModel.Description("Winsorization of cluster means for outlier robustness")]
        public bool UseWinsorizedMeans { get; set; }
        /// <summary>Winsorization fraction for cluster means (10% by default).</summary>
        [System.ComponentModel.Category("Method")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Winsorization Fraction")]
        [System.ComponentModel.Description("Fraction to Winsorize on each tail (0.05–0.25, default 0.10)")]
        public double WinsorFraction { get; set; } = 0.10;
        /// <summary>Compute Common Language Effect Size (probability of superiority).</summary>
        [System.ComponentModel.Category("Effect Size")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Common Language Effect Size")]
        [System.ComponentModel.Description("Probability that a random cluster from Group 1 exceeds Group 2")]
        public bool ComputeCLES { get; set; } = true;

        /// <summary>Compute Intraclass Effect Size (ICES) as Δ / σ_e.</summary>
        [System.ComponentModel.Category("Effect Size")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Intraclass Effect Size (ICES)")]
        [System.ComponentModel.Description("d_ICES = Δ / σ_e — effect relative to within-cluster variability")]
        public bool ComputeICES { get; set; } = true;

        /// <summary>Apply Benjamini-Hochberg FDR correction across multiple Y variables.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Multi-Variable FDR Correction")]
        [System.ComponentModel.Description("Benjamini-Hochberg correction when multiple Y variables are tested")]
        public bool UseFDRCorrection { get; set; } = true;

        /// <summary>Bayes Factor (BF₁₀) for group comparison (Cauchy prior r=√2/2, Rouder et al. 2009).</summary>
        [System.ComponentModel.Category("Bayesian")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Bayes Factor")]
        [System.ComponentModel.Description("BF₁₀ for group comparison (Rouder et al. 2009, Cauchy prior r=√2/2)")]
        public bool ComputeBayesFactor { get; set; } = false;

        /// <summary>Formal equivalence testing (TOST) demonstrating that group means are equivalent within bounds.</summary>
        [System.ComponentModel.Category("Equivalence")]
        [System.ComponentModel.DataAnnotations.Display(Name = "TOST Equivalence Test")]
        [System.ComponentModel.Description("Two One-Sided Tests to demonstrate equivalence within bounds")]
        public bool PerformEquivalenceTest { get; set; } = false;

        /// <summary>Post-hoc power estimate (for reporting, does not replace prospective power analysis).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Post-hoc Power")]
        [System.ComponentModel.Description("Post-hoc power estimate based on observed effect")]
        public bool ShowPower { get; set; } = false;

        /// <summary>Non-parametric Wilcoxon rank-sum test on cluster means.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Wilcoxon Rank-Sum Test")]
        [System.ComponentModel.Description("Non-parametric Mann-Whitney U test on cluster means")]
        public bool PerformWilcoxonTest { get; set; } = false;

        /// <summary>Shapiro-Wilk test on within-cluster residuals.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Shapiro-Wilk on Residuals")]
        [System.ComponentModel.Description("Formal Shapiro-Wilk test on within-cluster residuals")]
        public bool PerformResidualNormalityTest { get; set; } = false;

        /// <summary>Show leave-one-cluster-out influence diagnostic.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Leave-One-Cluster-Out")]
        [System.ComponentModel.Description("Sensitivity analysis: recompute t-test removing each cluster")]
        public bool ShowLeaveOneClusterOut { get; set; } = false;

        /// <summary>A priori sample size: show clusters per group required for target power.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Required Clusters (a priori)")]
        [System.ComponentModel.Description("Compute clusters per group needed for target power")]
        public bool ShowRequiredClusters { get; set; } = false;

        /// <summary>Profile-likelihood CI for the mean difference.</summary>
        [System.ComponentModel.Category("Confidence")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Profile Likelihood CI")]
        [System.ComponentModel.Description("Profile-likelihood CI for mean difference (more accurate than Wald for small K)")]
        public bool UseProfileLikelihoodCI { get; set; } = false;

        /// <summary>Allow heteroscedastic random effects (different σ²_e per group).</summary>
        [System.ComponentModel.Category("Method")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Heteroscedastic REML")]
        [System.ComponentModel.Description("Allow different residual variances per group (σ²_e₁ ≠ σ²_e₂)")]
        public bool UseHeteroscedasticREML { get; set; } = false;

        /// <summary>Minimum detectable effect given current design.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Minimum Detectable Effect")]
        [System.ComponentModel.Description("Smallest effect detectable with current design at target power")]
        public bool ShowMDE { get; set; } = false;

        /// <summary>Forest plot data (cluster-level means with CIs) output.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Forest Plot Data")]
        [System.ComponentModel.Description("Output cluster-level means with CIs for forest-plot visualization")]
        public bool ShowForestPlotData { get; set; } = false;

        /// <summary>Prediction interval for a new observation from a new cluster.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Prediction Interval")]
        [System.ComponentModel.Description("PI for a new observation: Δ̂ ± t·√(SE² + σ²_b + σ²_e)")]
        public bool ShowPredictionInterval { get; set; } = false;

        /// <summary>Use cluster-robust standard errors (CR2 variance estimator, Bell-McCaffrey).</summary>
        [System.ComponentModel.Category("Method")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Cluster-Robust SE (CR2)")]
        [System.ComponentModel.Description("Bell-McCaffrey cluster-robust standard errors")]
        public bool UseClusterRobustSE { get; set; } = false;

        /// <summary>Ordinal-data effect size: Cliff's δ with CI.</summary>
        [System.ComponentModel.Category("Effect Size")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Cliff's δ")]
        [System.ComponentModel.Description("Non-parametric ordinal effect size with CI")]
        public bool ComputeCliffsDelta { get; set; } = false;

        /// <summary>Methods section text generation.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Methods Section Text")]
        [System.ComponentModel.Description("Generate a publication-ready methods paragraph")]
        public bool ShowMethodsSection { get; set; } = false;

        /// <summary>Cook's distance formal cutoff for cluster influence.</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Cook's Distance for Clusters")]
        [System.ComponentModel.Description("Formal influence metric per cluster with cutoff 4/(K−p)")]
        public bool ShowCooksDistance { get; set; } = false;

        /// <summary>Cluster-level residual normality (Shapiro-Wilk on cluster residuals).</summary>
        [System.ComponentModel.Category("Diagnostics")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Cluster-Level Residual Normality")]
        [System.ComponentModel.Description("Shapiro-Wilk on cluster-level residuals (ȳ_j − μ̂_i) per group")]
        public bool PerformClusterResidualNormality { get; set; } = false;

        /// <summary>Variance Partition Coefficient (Snijders & Bosker 2013).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Variance Partition Coefficient")]
        [System.ComponentModel.Description("Decompose total variance into fixed, cluster, and residual")]
        public bool ShowVPC { get; set; } = false;

        /// <summary>Model comparison (null model via LRT).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Model Comparison")]
        [System.ComponentModel.Description("Compare null model (intercept-only) vs. full model via LRT, ΔAIC, ΔBIC")]
        public bool ShowModelComparison { get; set; } = false;

        /// <summary>Standardized (studentized) residuals for diagnostic flagging.</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Studentized Residuals")]
        [System.ComponentModel.Description("Leverage-adjusted residuals for outlier detection")]
        public bool ShowStandardizedResiduals { get; set; } = false;

        /// <summary>Reproduction code (R and Python).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Reproduction Code (R/Python)")]
        [System.ComponentModel.Description("Generate R and Python code to reproduce the analysis")]
        public bool ShowReproductionCode { get; set; } = false;

        /// <summary>Caterpillar plot data (ranked BLUPs with CIs).</summary>
        [System.ComponentModel.Category("Output")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Caterpillar Plot Data")]
        [System.ComponentModel.Description("BLUPs with CIs for caterpillar plot visualization")]
        public bool ShowCaterpillarPlotData { get; set; } = false;


        /// <summary>
        /// Raised only through OnPropertyChanged below.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Protected so derived classes can raise the event. CallerMemberName supplies the calling
        /// member's name when no argument is given, so a call from inside a property setter reports
        /// that property. The null-conditional invoke makes the call a no-op when there are no
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Starts as a fresh NestedTTestOutputOptions, so it is non-null on construction. Until
        /// ExportOptions runs, its forty mirrored flags hold whatever that type starts with rather
        /// than this object's values, so obtain it through ExportOptions to have them in sync.
        /// ImportOptions replaces this reference with the caller's instance.
        /// </summary>
        public NestedTTestOutputOptions OutputOptions { get; set; } = new();
    }
}
