/*
 * Holds every setting and column selection for a linear mixed model analysis. Attributes on the
 * members drive presentation: Category, Display and Description label editable options,
 * Browsable(false) hides raw data, ReadOnly(true) locks derived text, and WizardSlot marks the
 * dependent (Y), fixed-effect (X) and grouping (Subject) column slots. ExportOptions copies 25 of
 * the boolean toggles onto the shared OutputOptions object and returns it. ImportOptions does the
 * reverse and adopts the passed object as the new OutputOptions. Toggles outside that set, such as
 * the plot switches, ShowBLUPs, ShowInformationCriteria and ShowModelComparison, are kept only on
 * this object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.LinearMixedModel;

/// <summary>
/// Parameters for Linear Mixed Model (LMM) analysis.
/// Fits models of the form: y = Xβ + Zu + ε
/// where u ~ N(0, G) and ε ~ N(0, σ²I).
/// </summary>
public class LmmParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
{
	/// <summary>
	/// Shown but locked against editing in the grid; it has no initializer, so it stays null until
	/// assigned.
	/// </summary>
	[ReadOnly(true)] public string TableName { get; set; }
	/// <summary>
	/// Hidden from the grid and, unlike the list properties further down, not initialized, so it is
	/// null until a caller assigns it.
	/// </summary>
	[Browsable(false)] public List<string> ColumnReferences { get; set; }
	/// <summary>
	/// Set only through the constructor (default 4) or the public setter; it has no grid attributes
	/// and no range check.
	/// </summary>
	public uint RoundTo { get; set; }

	// === DISPLAY PROPERTIES FOR PROPERTY GRID ===
	// Random Effects Options
	[Category("Random Effects"), Display(Name = "Random Slopes"), Description("Include random slopes in addition to random intercepts (e.g., 1 + X | Subject)")]
	public bool IncludeRandomSlopes { get; set; }

	/// <summary>
	/// Crossed and nested are independent flags; nothing in this class stops both from being true
	/// at once.
	/// </summary>
	[Category("Random Effects"), Display(Name = "Crossed Random Effects"), Description("Multiple random factors that are not nested (e.g., Subject + Item)")]
	public bool CrossedRandomEffects { get; set; }

	[Category("Random Effects"), Display(Name = "Nested Random Effects"), Description("Random factor nested within another (e.g., Class within School)")]
	public bool NestedRandomEffects { get; set; }

	// Estimation Options
	[Category("Estimation"), Display(Name = "ML Estimation"), Description("Also fit with Maximum Likelihood (needed for comparing models with different fixed effects)")]
	public bool UseML { get; set; }

	// Advanced
	[Category("Advanced"), Display(Name = "Cluster-Mean Centering"), Description("Decompose predictors into between-cluster and within-cluster components")]
	public bool UseClusterMeanCentering { get; set; }

	// Bootstrap
	[Category("Confidence"), Display(Name = "Bootstrap CI for Variance"), Description("Parametric bootstrap CI for variance components")]
	public bool PerformBootstrapCI { get; set; }

	// Post-hoc
	[Category("Post-hoc"), Display(Name = "Estimated Marginal Means"), Description("EMMs for categorical fixed effects with pairwise comparisons")]
	public bool ShowEMMs { get; set; }

	// Diagnostics (boolean toggles)
	[Category("Diagnostics"), Display(Name = "Group-Level Influence"), Description("Leave-one-group-out Cook's Distance and ΔAIC")]
	public bool PerformGroupInfluence { get; set; }

	/// <summary>
	/// This flag and the ones that follow are mirrored both ways by ExportOptions and
	/// ImportOptions.
	/// </summary>
	[Category("Diagnostics"), Display(Name = "Observation Diagnostics"), Description("Leverage and Cook's D per observation")]
	public bool ComputeObservationDiagnostics { get; set; }

	[Category("Diagnostics"), Display(Name = "Robust Standard Errors"), Description("Cluster-robust (sandwich) SEs for fixed effects")]
	public bool ComputeRobustSE { get; set; }

	// Output
	[Category("Output"), Display(Name = "Prediction Intervals"), Description("Compute prediction intervals for new observations")]
	public bool ComputePredictionIntervals { get; set; }

	[Category("Output"), Display(Name = "Residual Plot Data"), Description("Export Q-Q and Residual-vs-Fitted data")]
	public bool ShowResidualPlotData { get; set; }

	[Category("Output"), Display(Name = "R/Python Code"), Description("Generate lmer() / mixedlm() reproduction code")]
	public bool ShowReproductionCode { get; set; }

	// Advanced
	[Category("Advanced"), Display(Name = "Model Comparison"), Description("Backward elimination of fixed effects using LRT or AIC")]
	public bool PerformModelComparison { get; set; }

	// === PRIMARY COLUMNS (Y) ===
	[ReadOnly(true)]
	[Display(Name = "Dependent Variable")]
	[WizardSlot(WizardSlot.Y, order: 0)]
	public string NumericColumnName { get; set; }
	/// <summary>
	/// Raw values kept out of the grid; null until assigned, since it has no initializer.
	/// </summary>
	[Browsable(false)] public double[] NumericVector { get; set; }

	// === FIXED EFFECTS (X) ===
	[Browsable(false)]
	[WizardSlot(WizardSlot.X, order: 0)]
	public List<string> FixedEffectColumnNames { get; set; } = [];
	/// <summary>
	/// This list and the next two start empty rather than null, so entries can be appended right
	/// after construction.
	/// </summary>
	[Browsable(false)] public List<string[]> FixedEffectCatData { get; set; } = [];
	[Browsable(false)] public List<double[]> FixedEffectNumData { get; set; } = [];
	[Browsable(false)] public List<bool> FixedEffectIsCategorical { get; set; } = [];

	/// <summary>
	/// Computed on every read with no setter, so it always reflects the current list; e.g. ["Age",
	/// "Dose"] gives "Age, Dose" and an empty list gives "". The list must not be replaced with
	/// null, because string.Join throws on a null collection.
	/// </summary>
	[ReadOnly(true)]
	[Display(Name = "Fixed Effects")]
	public string FixedEffectsDisplay => string.Join(", ", FixedEffectColumnNames);

	// === RANDOM EFFECTS (Subject/Cluster columns) ===
	[Browsable(false)]
	[WizardSlot(WizardSlot.Subject, order: 0)]
	public List<string> RandomEffectColumnNames { get; set; } = [];
	/// <summary>
	/// Same pattern as FixedEffectsDisplay: joined with ", " on each read, and it needs a non-null
	/// RandomEffectColumnNames.
	/// </summary>
	[ReadOnly(true)]
	[Display(Name = "Random Effects")]
	public string RandomEffectsDisplay => string.Join(", ", RandomEffectColumnNames);
	/// <summary>
	/// Hidden from the grid and empty by default, like the fixed-effect data lists.
	/// </summary>
	[Browsable(false)] public List<string[]> RandomEffectData { get; set; } = [];

	// === VISUALIZATION OPTIONS ===
	[Category("Visualization"), Display(Name = "Show QQ-Plot"), Description("Add Q-Q plot as child element")]
	public bool ShowQQPlot { get; set; } = true;

	/// <summary>
	/// Like ShowQQPlot above, this and the following plot switches default to true and are not
	/// copied by ExportOptions or ImportOptions.
	/// </summary>
	[Category("Visualization"), Display(Name = "Show Box-Cox Plot"), Description("Add Box-Cox transformation plot as child element")]
	public bool ShowBoxCoxPlot { get; set; } = true;

	[Category("Visualization"), Display(Name = "Show Residuals vs Fitted"), Description("Scatter plot of residuals against fitted values")]
	public bool ShowResidualVsFitted { get; set; } = true;

	[Category("Visualization"), Display(Name = "Show Random Effects Caterpillar"), Description("Caterpillar plot of random effect BLUPs with CIs")]
	public bool ShowCaterpillarPlot { get; set; } = true;

	[Category("Visualization"), Display(Name = "Show Predicted vs Observed"), Description("Predicted vs observed values with identity line")]
	public bool ShowPredictedVsObserved { get; set; } = true;

	[Category("Visualization"), Display(Name = "Show Spaghetti Plot"), Description("Subject-level trajectories with population trend")]
	public bool ShowSpaghettiPlot { get; set; } = true;

	/// <summary>
	/// Starts as a fresh instance. ExportOptions writes into this same object and returns it, and
	/// ImportOptions replaces it with the caller's object, so whoever holds the returned reference
	/// sees later exports.
	/// </summary>
	public LinearMixedModelOutputOptions OutputOptions { get; set; } = new();

	/// <summary>
	/// Only RoundTo is set here; every other member keeps its property initializer, so a
	/// parameterless call gives RoundTo = 4 with the defaults shown.
	/// </summary>
	public LmmParameter(uint roundTo = 4)
	{
		// No validation is done, so zero is accepted as given.
		RoundTo = roundTo;
	}

	/// <summary>
	/// Locked in the grid, but the setter is public, so code can still change it.
	/// </summary>
	[ReadOnly(true)]
	public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.LinearMixedModel;

	// === OUTPUT OPTIONS ===
	[Display(Name = "Alpha")] public double Alpha { get; set; } = 0.05;
	/// <summary>
	/// Alpha above is a fraction (0.05), while ConfidenceLevel below is a percentage (95). This
	/// class keeps the two separately, so changing one does not update the other.
	/// </summary>
	public bool PerformNormalDistributionTests { get; set; } = true;

	// === ADVANCED OPTIONS ===
	[Display(Name = "Max Iterations"), Description("Maximum REML iterations.")]
	public int MaxIterations { get; set; } = 100;
	/// <summary>
	/// Stored as given with no range check; MaxIterations above defaults to 100.
	/// </summary>
	[Display(Name = "Convergence Tolerance")] public double Tolerance { get; set; } = 1e-6;

	// === STATISTICAL ESTIMATION ===
	[Category("Estimation"), Display(Name = "Estimation Method"), Description("REML (default, unbiased variance) or ML (for model comparison via LR test)")]
	[SelectableValues("REML", "ML")]
	public string EstimationMethod { get; set; } = "REML";

	/// <summary>
	/// Holds the literal display text, so the values carry their exact spelling, e.g. "AR(1)" with
	/// parentheses and "Compound Symmetry" with a space.
	/// </summary>
	[Category("Estimation"), Display(Name = "Covariance Structure"),
	 Description("Independent (default, G-side random effects). R-side repeated-measures (MMRM, needs a Repeated Factor): Unstructured, Compound Symmetry, AR(1), Toeplitz.")]
	[SelectableValues("Independent", "Unstructured", "Compound Symmetry", "AR(1)", "Toeplitz")]
	public string CovarianceStructure { get; set; } = "Independent";

	/// <summary>
	/// An empty string, not null, is the unset value here.
	/// </summary>
	[Category("Estimation"), Display(Name = "Repeated Factor"),
	 Description("Within-subject repeated factor (e.g. Visit) for an MMRM. When set together with an R-side Covariance Structure, the within-subject correlation is modelled directly on the residual side and the grouping column is treated as the subject (no G-side random effect).")]
	public string RepeatedMeasuresFactor { get; set; } = "";

	/// <summary>
	/// Also defaults to an empty string rather than null when no treatment factor is chosen.
	/// </summary>
	[Category("Estimation"), Display(Name = "Treatment Factor (LS-means)"),
	 Description("Optional categorical factor whose least-squares means are reported per level of the Repeated Factor (e.g. treatment-by-visit change from baseline). Most useful with a Treatment:Repeated interaction term.")]
	public string TreatmentFactor { get; set; } = "";

	// === RANDOM SLOPE COLUMNS (when IncludeRandomSlopes is true) ===
	[Category("Random Effects"), Display(Name = "Random Slope Columns"), Description("Comma-separated column names for random slopes")]
	[ColumnListSelect(ColumnListSelectMode.Columns)]
	public string RandomSlopeColumnNames { get; set; } = "";

	// === GLMM ===
	[Category("GLMM"), Display(Name = "Link Function"), Description("Identity (standard LMM), Logit (binomial), Log (Poisson)")]
	[SelectableValues("Identity", "Logit", "Log")]
	public string LinkFunction { get; set; } = "Identity";

	// === CONFIDENCE INTERVALS ===
	[Category("Confidence"), Display(Name = "Confidence Level (%)"), Description("Confidence level for CI (90, 95, or 99)")]
	public double ConfidenceLevel { get; set; } = 95;
	/// <summary>
	/// Any integer is accepted here; the 1000 default is the only value this class supplies.
	/// </summary>
	[Category("Confidence"), Display(Name = "Bootstrap Samples"), Description("Number of bootstrap resamples (default 1000)")]
	public int BootstrapSamples { get; set; } = 1000;

	// === POST-HOC ===
	[Category("Post-hoc"), Display(Name = "Type III ANOVA"), Description("F-tests for fixed effects with Satterthwaite df")]
	public bool PerformTypeIIITests { get; set; } = true;

	/// <summary>
	/// Defaults to true while UseML defaults to false; no code in this class ties the two together.
	/// </summary>
	[Category("Post-hoc"), Display(Name = "Likelihood Ratio Test"), Description("Compare full model vs model without each fixed effect (requires ML)")]
	public bool PerformLRTest { get; set; } = true;

	// === DIAGNOSTICS ===
	[Category("Diagnostics"), Display(Name = "Satterthwaite df"), Description("Use Satterthwaite approximation for denominator df instead of N-p")]
	public bool UseSatterthwaiteDf { get; set; } = true;

	/// <summary>
	/// Defaults to on and is mirrored by ExportOptions and ImportOptions.
	/// </summary>
	[Category("Diagnostics"), Display(Name = "Homoscedasticity Check"), Description("Levene test on residuals across random effect levels")]
	public bool PerformHomoscedasticity { get; set; } = true;

	/// <summary>
	/// Defaults to on and is mirrored as well.
	/// </summary>
	[Category("Diagnostics"), Display(Name = "Durbin-Watson"), Description("Test for autocorrelation in residuals")]
	public bool PerformDurbinWatson { get; set; } = true;

	// === OUTPUT OPTIONS ===
	[Category("Output"), Display(Name = "BLUPs (Random Effect Predictions)"), Description("Show predicted random effects per subject/cluster")]
	public bool ShowBLUPs { get; set; } = true;

	/// <summary>
	/// Part of the exported set, unlike ShowInformationCriteria below.
	/// </summary>
	[Category("Output"), Display(Name = "ICC / VPC"), Description("Intraclass Correlation / Variance Partition Coefficient")]
	public bool ShowICC { get; set; } = true;

	/// <summary>
	/// Not among the flags copied to or from OutputOptions.
	/// </summary>
	[Category("Output"), Display(Name = "Information Criteria"), Description("AIC, BIC, Log-Likelihood (REML + ML)")]
	public bool ShowInformationCriteria { get; set; } = true;

	/// <summary>
	/// Mirrored in both directions as ShowR2.
	/// </summary>
	[Category("Output"), Display(Name = "Marginal & Conditional R²"), Description("Nakagawa-Schielzeth R²m (fixed) and R²c (fixed + random)")]
	public bool ShowR2 { get; set; } = true;

	/// <summary>
	/// Mirrored in both directions.
	/// </summary>
	[Category("Output"), Display(Name = "APA Format"), Description("APA-formatted fixed effects results")]
	public bool ShowAPAFormat { get; set; } = true;

	/// <summary>
	/// Separate from PerformModelComparison, which is mirrored; this display flag is not copied by
	/// either method.
	/// </summary>
	[Category("Output"), Display(Name = "Model Comparison Table"), Description("Compare multiple LMMs by AIC/BIC/LogLik")]
	public bool ShowModelComparison { get; set; } = true;

	/// <summary>
	/// Mirrored in both directions.
	/// </summary>
	[Category("Output"), Display(Name = "Assumption Summary"), Description("Traffic-light summary of convergence, normality, homoscedasticity")]
	public bool ShowAssumptionSummary { get; set; } = true;

	/// <summary>
	/// Mirrored in both directions.
	/// </summary>
	[Category("Output"), Display(Name = "Omnibus Summary"), Description("All diagnostic tests in one table")]
	public bool ShowOmnibusSummary { get; set; } = true;

	/// <summary>
	/// A comma-separated list of colon-joined pairs; an empty string means no interaction terms.
	/// </summary>
	[Category("Fixed Effects"), Display(Name = "Interaction Terms"),
	 Description("Comma-separated interaction terms, each a colon-separated pair of fixed-effect columns, e.g. \"Treatment:Visit\". Categorical×categorical expands to all level-pair products; categorical×numeric and numeric×numeric are supported too.")]
	[ColumnListSelect(ColumnListSelectMode.Pairs)]
	public string InteractionTerms { get; set; } = "";

	// === OUTPUT OPTIONS ===
	public IPresentationOptions ExportOptions()
	{
		// Each assignment copies one flag; the assignments are independent, so their order does
		// not matter.
		OutputOptions.UseClusterMeanCentering = UseClusterMeanCentering;
		OutputOptions.NestedRandomEffects = NestedRandomEffects;
		OutputOptions.CrossedRandomEffects = CrossedRandomEffects;
		OutputOptions.IncludeRandomSlopes = IncludeRandomSlopes;
		OutputOptions.UseML = UseML;
		OutputOptions.UseSatterthwaiteDf = UseSatterthwaiteDf;
		OutputOptions.ShowICC = ShowICC;
		OutputOptions.ShowR2 = ShowR2;
		OutputOptions.PerformTypeIIITests = PerformTypeIIITests;
		OutputOptions.PerformLRTest = PerformLRTest;
		OutputOptions.ShowEMMs = ShowEMMs;
		OutputOptions.PerformBootstrapCI = PerformBootstrapCI;
		OutputOptions.ComputeObservationDiagnostics = ComputeObservationDiagnostics;
		OutputOptions.PerformHomoscedasticity = PerformHomoscedasticity;
		OutputOptions.PerformGroupInfluence = PerformGroupInfluence;
		OutputOptions.PerformDurbinWatson = PerformDurbinWatson;
		OutputOptions.ShowAPAFormat = ShowAPAFormat;
		OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
		OutputOptions.ShowOmnibusSummary = ShowOmnibusSummary;
		OutputOptions.ShowResidualPlotData = ShowResidualPlotData;
		OutputOptions.ShowReproductionCode = ShowReproductionCode;
		OutputOptions.PerformNormalDistributionTests = PerformNormalDistributionTests;
		OutputOptions.ComputeRobustSE = ComputeRobustSE;
		OutputOptions.ComputePredictionIntervals = ComputePredictionIntervals;
		OutputOptions.PerformModelComparison = PerformModelComparison;
		// Returns the same instance held in OutputOptions, not a copy, so each call overwrites the
		// flags a caller saw earlier.
		return OutputOptions;
	}

	/// <summary>
	/// Accepts any IPresentationOptions but acts only on the LMM-specific type.
	/// </summary>
	public void ImportOptions(IPresentationOptions options)
	{
		// A null argument or any other options type fails the pattern, so the method returns
		// without changing anything.
		if (options is not LinearMixedModelOutputOptions lmmOpts) return;
		// Keeps the caller's object by reference, so the next ExportOptions call writes into it.
		OutputOptions = lmmOpts;

		// Copies back the same 25 flags that ExportOptions writes. An import followed by an export
		// therefore returns the imported object with its values unchanged.
		UseClusterMeanCentering = lmmOpts.UseClusterMeanCentering;
		NestedRandomEffects = lmmOpts.NestedRandomEffects;
		CrossedRandomEffects = lmmOpts.CrossedRandomEffects;
		IncludeRandomSlopes = lmmOpts.IncludeRandomSlopes;
		UseML = lmmOpts.UseML;
		UseSatterthwaiteDf = lmmOpts.UseSatterthwaiteDf;
		ShowICC = lmmOpts.ShowICC;
		ShowR2 = lmmOpts.ShowR2;
		PerformTypeIIITests = lmmOpts.PerformTypeIIITests;
		PerformLRTest = lmmOpts.PerformLRTest;
		ShowEMMs = lmmOpts.ShowEMMs;
		PerformBootstrapCI = lmmOpts.PerformBootstrapCI;
		ComputeObservationDiagnostics = lmmOpts.ComputeObservationDiagnostics;
		PerformHomoscedasticity = lmmOpts.PerformHomoscedasticity;
		PerformGroupInfluence = lmmOpts.PerformGroupInfluence;
		PerformDurbinWatson = lmmOpts.PerformDurbinWatson;
		ShowAPAFormat = lmmOpts.ShowAPAFormat;
		ShowAssumptionSummary = lmmOpts.ShowAssumptionSummary;
		ShowOmnibusSummary = lmmOpts.ShowOmnibusSummary;
		ShowResidualPlotData = lmmOpts.ShowResidualPlotData;
		ShowReproductionCode = lmmOpts.ShowReproductionCode;
		PerformNormalDistributionTests = lmmOpts.PerformNormalDistributionTests;
		ComputeRobustSE = lmmOpts.ComputeRobustSE;
		ComputePredictionIntervals = lmmOpts.ComputePredictionIntervals;
		// Last mirrored flag. Properties not listed here keep whatever values they had before the
		// import.
		PerformModelComparison = lmmOpts.PerformModelComparison;
	}
}
