/*
 * Holds the settings and the loaded data for a nested one-way ANOVA, where observations sit in
 * clusters and clusters sit in groups. It also passes its output-related switches to and from a
 * separate NestedOneWayAnovaOutputOptions object. The column-name properties carry WizardSlot
 * attributes, the list properties hold the column values, and the attributed switches carry
 * category, display name and description metadata for a property editor. ExportOptions copies a
 * fixed set of switches into OutputOptions and returns that same object, and ImportOptions takes a
 * passed options object and copies the same set back, so the two mirror each other. No member of
 * the class calls OnPropertyChanged, so setting a property here raises no PropertyChanged event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;

namespace Dortetro.Analysis.NestedOneWayAnova;

/// <summary>
/// Serves both as analysis input and as the source of presentation options. Switches that
/// ExportOptions and ImportOptions do not touch, such as PairwiseComparisons, Adjustment,
/// ConfidenceLevel, ShowICC, WinsorFraction or BootstrapCount, live only on this object and do not
/// travel with the options object.
/// </summary>
public class NestedOneWayAnovaParameter : IAnalysisParameter, INotifyPropertyChanged, IPresentationOptionsSource
{
	/// <summary>
	/// Preset to the nested variant of the shared analysis-type enum; the setter is public, so the
	/// value can still be changed after construction.
	/// </summary>
	public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.NestedOneWayAnova;
	/// <summary>
	/// Unsigned, so no negative value can be stored; starts at 4.
	/// </summary>
	public uint RoundTo { get; set; } = 4;

	/// <summary>
	/// TableName and ColumnReferences are null at runtime until assigned, because the null!
	/// initializer only silences the nullable-reference warning and supplies no value.
	/// </summary>
	public string TableName { get; set; } = null!;
	public List<string> ColumnReferences { get; set; } = null!;

	/// <summary>
	/// The X, Y and Group wizard slots, each at index 0, attach the group column, the data columns
	/// and the cluster column to the wizard. The names are kept in these properties and the values
	/// in the matching list properties.
	/// </summary>
	[WizardSlot(WizardSlot.X, 0)]
	public string GroupColumnName { get; set; } = null!;
	[WizardSlot(WizardSlot.Y, 0)]
	public ReadOnlyCollection<string> DataColumnNames { get; set; } = null!;

	/// <summary>
	/// Unlike GroupColumn and ClusterColumn, starts as an empty list rather than null, so reading
	/// it before assignment yields zero entries instead of a null reference.
	/// </summary>
	public List<List<double>> DataColumns { get; set; } = [];
	/// <summary>
	/// GroupColumn, GroupOrder and ClusterColumn follow the null! pattern and hold null until they
	/// are assigned.
	/// </summary>
	public List<string> GroupColumn { get; set; } = null!;
	public IReadOnlyList<string> GroupOrder { get; set; } = null!;

	[WizardSlot(WizardSlot.Group, 0)]
	public string ClusterColumnName { get; set; } = null!;
	public List<string> ClusterColumn { get; set; } = null!;

	/// <summary>
	/// A fraction, stored apart from ConfidenceLevel, which is in percent, so 0.05 here and 95
	/// there are set independently and changing one does not change the other.
	/// </summary>
	public double Alpha { get; set; } = 0.05;

	[Category("Method")]
	[Display(Name = "Use REML Mixed Model")]
	[Description("Use REML for variance component estimation (recommended)")]
	public bool UseREML { get; set; } = true;

	[Category("Post-hoc")]
	[Display(Name = "Pairwise Comparisons")]
	[Description("Perform pairwise comparisons between groups")]
	public bool PairwiseComparisons { get; set; } = true;

	[Category("Post-hoc")]
	[Display(Name = "Require Significant Omnibus F")]
	[Description("Only perform pairwise if omnibus F is significant")]
	public bool RequireSignificantOmnibus { get; set; } = true;

	/// <summary>
	/// Has no initializer, so it starts at the enum's zero value; DfApproximation and
	/// UseBuiltInContrasts start the same way.
	/// </summary>
	[Category("Post-hoc")]
	[Display(Name = "P-value Adjustment")]
	[Description("Method for multiple comparison correction")]
	public PValueAdjustment Adjustment { get; set; }

	/// <summary>
	/// Browsable(false) keeps this list out of a property grid; it starts empty, so no extra
	/// post-hoc keys exist until some are added.
	/// </summary>
	[Browsable(false)]
	public List<PostHocKey> ExtraPostHoc { get; set; } = [];

	/// <summary>
	/// Expressed in percent, so 95 means 95 %, unlike Alpha and TargetPower, which are fractions.
	/// The setter accepts any double, not only the 90, 95 or 99 named in the description.
	/// </summary>
	[Category("Confidence")]
	[Display(Name = "Confidence Level (%)")]
	[Description("Confidence level for CIs (90, 95, or 99)")]
	public double ConfidenceLevel { get; set; } = 95;

	[Category("Diagnostics")]
	[Display(Name = "Normality Test")]
	[Description("Shapiro-Wilk test on cluster means per group")]
	public bool PerformNormalityTest { get; set; } = true;

	[Category("Diagnostics")]
	[Display(Name = "Levene's Test")]
	[Description("Mean-based Levene test on cluster means")]
	public bool PerformLeveneTest { get; set; } = true;

	[Category("Diagnostics")]
	[Display(Name = "Brown-Forsythe Test")]
	[Description("Median-based variance homogeneity test (more robust)")]
	public bool PerformBrownForsytheTest { get; set; } = true;

	[Category("Diagnostics")]
	[Display(Name = "Permutation F-Test")]
	[Description("Non-parametric permutation test (cluster-level)")]
	public bool PerformPermutationTest { get; set; }

	/// <summary>
	/// The setter does not check the range given in the description. The same holds for
	/// BootstrapCount, MultilevelBootstrapCount and ParametricBootstrapN.
	/// </summary>
	[Category("Diagnostics")]
	[Display(Name = "Permutation Count")]
	[Description("Number of permutations (1000–100000)")]
	public int PermutationCount { get; set; } = 10000;

	[Category("Diagnostics")]
	[Display(Name = "Residual Diagnostics")]
	[Description("Within-cluster residual skewness and kurtosis")]
	public bool ShowResidualDiagnostics { get; set; }

	[Category("Output")]
	[Display(Name = "Cluster Details Table")]
	[Description("Show N, Mean, SD per cluster")]
	public bool ShowClusterDetails { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Group Descriptives")]
	[Description("Group-level descriptives")]
	public bool ShowDescriptives { get; set; } = true;

	[Category("Output")]
	[Display(Name = "ICC and Design Effect")]
	[Description("Show ICC, DEFF, and effective N")]
	public bool ShowICC { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Variance Explained (R²)")]
	[Description("Marginal and Conditional R² (Nakagawa & Schielzeth)")]
	public bool ShowR2 { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Variance Partition Coefficient")]
	[Description("Decompose total variance into fixed, cluster, and residual")]
	public bool ShowVPC { get; set; } = true;

	[Category("Output")]
	[Display(Name = "APA Format")]
	[Description("Generate APA-formatted result")]
	public bool ShowAPAFormat { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Post-hoc Power")]
	[Description("Compute observed power for omnibus and pairwise tests")]
	public bool ShowPower { get; set; } = true;

	/// <summary>
	/// A fraction like Alpha, so 0.80 means 80 %; ExportOptions does not copy it.
	/// </summary>
	[Category("Power")]
	[Display(Name = "Target Power")]
	[Description("Desired power level for sample size calculation (requires A-priori Power)")]
	public double TargetPower { get; set; } = 0.80;

	[Category("Output")]
	[Display(Name = "Methods Section")]
	[Description("Generate publication-ready methods paragraph")]
	public bool ShowMethodsSection { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Forest Plot Data")]
	[Description("Export per-cluster means with CIs for forest plot visualization")]
	public bool ShowForestPlotData { get; set; }

	/// <summary>
	/// The description ties this switch to REML, and both default to true; nothing in this class
	/// links the two values.
	/// </summary>
	[Category("Output")]
	[Display(Name = "Cluster BLUPs")]
	[Description("Best Linear Unbiased Predictions for cluster random intercepts (requires REML)")]
	public bool ShowClusterBLUPs { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Cluster Imbalance")]
	[Description("Show CV, min/max of cluster sizes with warnings")]
	public bool ShowClusterImbalance { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Leave-One-Cluster-Out")]
	[Description("Sensitivity analysis: refit removing each cluster")]
	public bool ShowLOCO { get; set; }

	[Category("Output")]
	[Display(Name = "Cook's Distance")]
	[Description("Per-cluster influence diagnostics")]
	public bool ComputeCooksDistance { get; set; }

	[Category("Output")]
	[Display(Name = "Bayes Factor")]
	[Description("BIC-based Bayes Factor (BF₁₀) for group effect")]
	public bool ComputeBayesFactor { get; set; }

	[Category("Output")]
	[Display(Name = "Profile Likelihood CI")]
	[Description("Profile likelihood CIs for σ²_b and ICC")]
	public bool ComputeProfileCI { get; set; }

	[Category("Confidence")]
	[Display(Name = "Bootstrap CI")]
	[Description("Bootstrap confidence intervals for pairwise differences")]
	public bool UseBootstrapCI { get; set; }

	[Category("Confidence")]
	[Display(Name = "Bootstrap Count")]
	[Description("Number of bootstrap resamples, 1000–100000 (requires Bootstrap CI)")]
	public int BootstrapCount { get; set; } = 2000;

	/// <summary>
	/// Defaults to true while UseBootstrapCI defaults to false. The dependency stated in the
	/// description is not enforced by any setter here.
	/// </summary>
	[Category("Confidence")]
	[Display(Name = "Use BCa Bootstrap")]
	[Description("Apply bias-corrected and accelerated correction (requires Bootstrap CI)")]
	public bool UseBCaBootstrap { get; set; } = true;

	[Category("Effect Size")]
	[Display(Name = "Glass's Delta")]
	[Description("Effect size using each group's SD as denominator")]
	public bool ComputeGlassDelta { get; set; }

	[Category("Equivalence")]
	[Display(Name = "Equivalence Test (TOST)")]
	[Description("Two one-sided tests for equivalence")]
	public bool PerformEquivalenceTest { get; set; }

	[Category("Equivalence")]
	[Display(Name = "Equivalence Bound (Cohen's d)")]
	[Description("Equivalence margin in standardized units (requires Equivalence Test)")]
	public double EquivalenceBound { get; set; } = 0.50;

	[Category("Method")]
	[Display(Name = "Heteroscedastic REML")]
	[Description("Estimate separate σ²_e per group")]
	public bool UseHeteroscedasticREML { get; set; }

	[Category("Method")]
	[Display(Name = "Winsorized Cluster Means")]
	[Description("Winsorization of cluster means for outlier robustness")]
	public bool UseWinsorizedMeans { get; set; }

	/// <summary>
	/// A fraction per tail, kept only on this object: ExportOptions does not copy it, and the
	/// setter does not check the 0.05–0.25 range.
	/// </summary>
	[Category("Method")]
	[Display(Name = "Winsorization Fraction")]
	[Description("Fraction to Winsorize on each tail (0.05–0.25, default 0.10)")]
	public double WinsorFraction { get; set; } = 0.10;

	[Category("Method")]
	[Display(Name = "Degrees of Freedom Method")]
	[Description("Containment (default), Satterthwaite, or Kenward-Roger approximation")]
	public DfMethod DfApproximation { get; set; }

	[Category("Contrasts")]
	[Display(Name = "Built-in Contrasts")]
	[Description("Polynomial, Helmert, or Treatment-vs-Control contrasts")]
	public BuiltInContrast UseBuiltInContrasts { get; set; }

	/// <summary>
	/// Hidden from a property grid despite its category and display attributes; starts as an empty
	/// list.
	/// </summary>
	[Category("Contrasts")]
	[Display(Name = "Custom Contrasts")]
	[Description("User-defined contrast vectors (requires Planned Contrasts)")]
	[Browsable(false)]
	public List<PlannedContrast> Contrasts { get; set; } = [];

	[Category("Power")]
	[Display(Name = "A-priori Power / Sample Size")]
	[Description("Compute required clusters per group for target power (requires Post-hoc Power)")]
	public bool ComputeRequiredSampleSize { get; set; }

	[Category("Output")]
	[Display(Name = "Residual Plot Data")]
	[Description("Export Q-Q and Residual-vs-Fitted data (requires Residual Diagnostics)")]
	public bool ShowResidualPlotData { get; set; } = true;

	[Category("Output")]
	[Display(Name = "Estimated Marginal Means")]
	[Description("Show EMMs with SEs and pairwise EMM differences")]
	public bool ShowEMMs { get; set; }

	[Category("Output")]
	[Display(Name = "Reproduction Code (R/Python)")]
	[Description("Generate R and Python code to reproduce the analysis")]
	public bool ShowReproductionCode { get; set; }

	[Category("Advanced")]
	[Display(Name = "Multilevel Bootstrap")]
	[Description("Two-stage resampling at cluster and within-cluster level (requires Pairwise Comparisons)")]
	public bool UseMultilevelBootstrap { get; set; }

	[Category("Advanced")]
	[Display(Name = "Multilevel Bootstrap Count")]
	[Description("Number of multilevel bootstrap resamples, 1000–50000 (requires Multilevel Bootstrap)")]
	public int MultilevelBootstrapCount { get; set; } = 2000;

	[Category("Advanced")]
	[Display(Name = "Sandwich Standard Errors")]
	[Description("Robust (HC1) standard errors for pairwise comparisons (requires Pairwise Comparisons)")]
	public bool UseSandwichSE { get; set; }

	[Category("Output")]
	[Display(Name = "Prediction Intervals")]
	[Description("Prediction intervals accounting for both fixed and random effects (requires REML)")]
	public bool ShowPredictionIntervals { get; set; }

	[Category("Diagnostics")]
	[Display(Name = "Bartlett's Cluster Test")]
	[Description("Test residual variance homogeneity across clusters")]
	public bool PerformBartlettClusterTest { get; set; }

	[Category("Output")]
	[Display(Name = "Extended Descriptives")]
	[Description("Show Median, Min, Max, IQR per group (based on cluster means)")]
	public bool ShowExtendedDescriptives { get; set; }

	[Category("Output")]
	[Display(Name = "η² Confidence Interval")]
	[Description("CI for η² via non-central F distribution (requires REML)")]
	public bool ShowEtaSquaredCI { get; set; }

	[Category("Output")]
	[Display(Name = "Standardized Residuals")]
	[Description("Studentized residuals with leverage for outlier detection (requires Residual Plot Data)")]
	public bool ShowStandardizedResiduals { get; set; } = true;

	/// <summary>
	/// Defaults to true, as ShowClusterBLUPs does, which the description names as its prerequisite.
	/// </summary>
	[Category("Output")]
	[Display(Name = "Caterpillar Plot Data")]
	[Description("Export BLUPs with CIs for caterpillar plot visualization (requires Cluster BLUPs)")]
	public bool ShowCaterpillarPlotData { get; set; } = true;

	[Category("Output")]
	[Display(Name = "ICC Bootstrap CI")]
	[Description("Parametric bootstrap CI for ICC (requires REML, requires BLUPs)")]
	public bool ShowICCBootstrapCI { get; set; }

	/// <summary>
	/// Shares the display name "Model Comparison" with PerformModelComparison below; only this
	/// property is copied by ExportOptions and ImportOptions.
	/// </summary>
	[Category("Output")]
	[Display(Name = "Model Comparison")]
	[Description("Compare null model (intercept-only) vs. full model via LRT, ΔAIC, ΔBIC")]
	public bool ShowModelComparison { get; set; }

	[Category("Post-hoc")]
	[Display(Name = "Dunnett Comparisons")]
	[Description("Many-vs-Control comparisons with Dunnett correction (first group = control)")]
	public bool UseDunnettComparisons { get; set; }

	[Category("Advanced")]
	[Display(Name = "Multi-Level Nesting")]
	[Description("Support 3+ nesting levels (e.g., School → Class → Student) — experimental")]
	public bool UseMultiLevel { get; set; }

	/// <summary>
	/// Starts as null, while AdditionalNestingColumn starts as a non-null string, so the column
	/// name and its values list are not initialized alike.
	/// </summary>
	[Browsable(false)]
	public List<string> AdditionalNestingValues { get; set; } = null!;

	[Category("Advanced")]
	[Display(Name = "Additional Nesting Column")]
	[Description("Column name for the third level of nesting")]
	public string AdditionalNestingColumn { get; set; } = "";

	[Category("Model")]
	[Display(Name = "Include Covariates")]
	[Description("Add numeric covariates to the mixed model (ANCOVA)")]
	public bool IncludeCovariates { get; set; }

	[Category("Model")]
	[Display(Name = "Covariate Column")]
	[Description("Name of numeric column to use as covariate")]
	public string CovariateColumnName { get; set; } = "";

	/// <summary>
	/// Hidden values list for the covariate; null until assigned, like the other null! lists.
	/// </summary>
	[Browsable(false)]
	public List<double> CovariateColumn { get; set; } = null!;

	[Category("Model")]
	[Display(Name = "Random Slopes")]
	[Description("Allow cluster-specific slopes (experimental)")]
	public bool UseRandomSlopes { get; set; }

	[Category("Model")]
	[Display(Name = "Model Comparison")]
	[Description("Compare nested vs. non-nested models via AIC/BIC")]
	public bool PerformModelComparison { get; set; }

	[Category("Model")]
	[Display(Name = "Crossed Random Effects")]
	[Description("Non-hierarchical random effects design (e.g., Subject × Item)")]
	public bool UseCrossedEffects { get; set; }

	[Category("Model")]
	[Display(Name = "Crossed Factor Column")]
	[Description("Column name for the crossed random factor (e.g., Item, Rater)")]
	public string CrossedFactorColumn { get; set; } = "";

	/// <summary>
	/// Hidden values list for the crossed factor; follows the same null-until-assigned pattern as
	/// AdditionalNestingValues.
	/// </summary>
	[Browsable(false)]
	public List<string> CrossedFactorValues { get; set; } = null!;

	[Category("Diagnostics")]
	[Display(Name = "Parametric Bootstrap")]
	[Description("Bootstrap-based p-values and CIs for the group effect")]
	public bool PerformParametricBootstrap { get; set; }

	[Category("Diagnostics")]
	[Display(Name = "Bootstrap N")]
	[Description("Number of parametric bootstrap resamples (500–50000)")]
	public int ParametricBootstrapN { get; set; } = 1000;

	/// <summary>
	/// Starts as a fresh options object. ImportOptions can replace it with the caller's instance,
	/// after which ExportOptions writes into that shared instance.
	/// </summary>
	public NestedOneWayAnovaOutputOptions OutputOptions { get; set; } = new();

	#region INotifyPropertyChanged

	/// <summary>
	/// Declared to satisfy INotifyPropertyChanged; OnPropertyChanged is the only member that raises
	/// it.
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// CallerMemberName supplies the calling member's name when no argument is given, so a call
	/// made inside a UseREML setter would pass "UseREML". The null-conditional invoke skips the
	/// raise when no handler is attached.
	/// </summary>
	protected void OnPropertyChanged([CallerMemberName] string? name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	#endregion

	#region IPresentationOptionsSource

	/// <summary>
	/// Writes the listed switches into the existing OutputOptions object and returns that same
	/// instance, not a copy. A caller that keeps the result therefore sees later exports overwrite
	/// it. Properties of OutputOptions that are not assigned here keep whatever they held before.
	/// </summary>
	public IPresentationOptions ExportOptions()
	{
		OutputOptions.UseREML = UseREML;
		OutputOptions.RequireSignificantOmnibus = RequireSignificantOmnibus;
		OutputOptions.PerformNormalityTest = PerformNormalityTest;
		OutputOptions.PerformLeveneTest = PerformLeveneTest;
		OutputOptions.PerformBrownForsytheTest = PerformBrownForsytheTest;
		OutputOptions.PerformPermutationTest = PerformPermutationTest;
		OutputOptions.PerformBartlettClusterTest = PerformBartlettClusterTest;
		OutputOptions.ShowResidualDiagnostics = ShowResidualDiagnostics;
		OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
		OutputOptions.ShowStandardizedResiduals = ShowStandardizedResiduals;
		OutputOptions.ShowR2 = ShowR2;
		OutputOptions.ShowVPC = ShowVPC;
		OutputOptions.ShowPower = ShowPower;
		OutputOptions.ComputeRequiredSampleSize = ComputeRequiredSampleSize;
		OutputOptions.ShowForestPlotData = ShowForestPlotData;
		OutputOptions.ShowCaterpillarPlotData = ShowCaterpillarPlotData;
		OutputOptions.ShowClusterBLUPs = ShowClusterBLUPs;
		OutputOptions.ShowExtendedDescriptives = ShowExtendedDescriptives;
		OutputOptions.ShowClusterImbalance = ShowClusterImbalance;
		OutputOptions.ShowLOCO = ShowLOCO;
		OutputOptions.ComputeCooksDistance = ComputeCooksDistance;
		OutputOptions.ComputeBayesFactor = ComputeBayesFactor;
		OutputOptions.ComputeProfileCI = ComputeProfileCI;
		OutputOptions.UseBootstrapCI = UseBootstrapCI;
		OutputOptions.UseBCaBootstrap = UseBCaBootstrap;
		OutputOptions.UseMultilevelBootstrap = UseMultilevelBootstrap;
		OutputOptions.UseSandwichSE = UseSandwichSE;
		OutputOptions.ComputeGlassDelta = ComputeGlassDelta;
		OutputOptions.ShowEtaSquaredCI = ShowEtaSquaredCI;
		OutputOptions.ShowICCBootstrapCI = ShowICCBootstrapCI;
		OutputOptions.PerformEquivalenceTest = PerformEquivalenceTest;
		OutputOptions.UseHeteroscedasticREML = UseHeteroscedasticREML;
		OutputOptions.UseWinsorizedMeans = UseWinsorizedMeans;
		OutputOptions.ShowEMMs = ShowEMMs;
		OutputOptions.UseDunnettComparisons = UseDunnettComparisons;
		OutputOptions.ShowPredictionIntervals = ShowPredictionIntervals;
		OutputOptions.ShowModelComparison = ShowModelComparison;
		OutputOptions.ShowMethodsSection = ShowMethodsSection;
		OutputOptions.ShowReproductionCode = ShowReproductionCode;
		// Returned as IPresentationOptions. ImportOptions accepts it back because it is still a
		// NestedOneWayAnovaOutputOptions, so running ExportOptions and then ImportOptions on the
		// result restores the same switches.
		return OutputOptions;
	}

	/// <summary>
	/// Takes the passed object as its own OutputOptions and then copies back the same switches that
	/// ExportOptions writes, so exporting and re-importing one object leaves those switches
	/// unchanged.
	/// </summary>
	public void ImportOptions(IPresentationOptions options)
	{
		// A null argument or any other options type fails the type pattern and returns without an
		// error, leaving this object and its OutputOptions untouched.
		if (options is not NestedOneWayAnovaOutputOptions o)
			return;

		// Assigned before the copying, so this object keeps the caller's instance by reference.
		// Switches outside the list below keep their current values here, while values on o
		// outside the list remain in OutputOptions.
		OutputOptions = o;
		UseREML = o.UseREML;
		RequireSignificantOmnibus = o.RequireSignificantOmnibus;
		PerformNormalityTest = o.PerformNormalityTest;
		PerformLeveneTest = o.PerformLeveneTest;
		PerformBrownForsytheTest = o.PerformBrownForsytheTest;
		PerformPermutationTest = o.PerformPermutationTest;
		PerformBartlettClusterTest = o.PerformBartlettClusterTest;
		ShowResidualDiagnostics = o.ShowResidualDiagnostics;
		ShowResidualPlotData = o.ShowResidualPlotData;
		ShowStandardizedResiduals = o.ShowStandardizedResiduals;
		ShowR2 = o.ShowR2;
		ShowVPC = o.ShowVPC;
		ShowPower = o.ShowPower;
		ComputeRequiredSampleSize = o.ComputeRequiredSampleSize;
		ShowForestPlotData = o.ShowForestPlotData;
		ShowCaterpillarPlotData = o.ShowCaterpillarPlotData;
		ShowClusterBLUPs = o.ShowClusterBLUPs;
		ShowExtendedDescriptives = o.ShowExtendedDescriptives;
		ShowClusterImbalance = o.ShowClusterImbalance;
		ShowLOCO = o.ShowLOCO;
		ComputeCooksDistance = o.ComputeCooksDistance;
		ComputeBayesFactor = o.ComputeBayesFactor;
		ComputeProfileCI = o.ComputeProfileCI;
		UseBootstrapCI = o.UseBootstrapCI;
		UseBCaBootstrap = o.UseBCaBootstrap;
		UseMultilevelBootstrap = o.UseMultilevelBootstrap;
		UseSandwichSE = o.UseSandwichSE;
		ComputeGlassDelta = o.ComputeGlassDelta;
		ShowEtaSquaredCI = o.ShowEtaSquaredCI;
		ShowICCBootstrapCI = o.ShowICCBootstrapCI;
		PerformEquivalenceTest = o.PerformEquivalenceTest;
		UseHeteroscedasticREML = o.UseHeteroscedasticREML;
		UseWinsorizedMeans = o.UseWinsorizedMeans;
		ShowEMMs = o.ShowEMMs;
		UseDunnettComparisons = o.UseDunnettComparisons;
		ShowPredictionIntervals = o.ShowPredictionIntervals;
		ShowModelComparison = o.ShowModelComparison;
		ShowMethodsSection = o.ShowMethodsSection;
		ShowReproductionCode = o.ShowReproductionCode;
	}

	#endregion
}
