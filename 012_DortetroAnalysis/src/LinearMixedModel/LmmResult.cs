using Dortetro.Analysis.Enums;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.TwoWayAnova;
using Dortetro.Main.Interfaces;
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.LinearMixedModel;

/// <summary>
/// One row per fixed-effect coefficient.
/// </summary>
public class LmmFixedEffect
{
	public string Name { get; set; } = null!;
	public double Coefficient { get; set; }
	public double StdError { get; set; }
	public double tStatistic { get; set; }
	public double PValue { get; set; }
	public double CILower { get; set; }
	public double CIUpper { get; set; }
	/// <summary>
	/// NaN means no Satterthwaite df was computed.
	/// </summary>
	public double SatterthwaiteDf { get; set; } = double.NaN;
	/// <summary>
	/// NaN until Kenward-Roger df are filled in.
	/// </summary>
	public double KenwardRogerDf { get; set; } = double.NaN;  // v0.2
}

/// <summary>
/// One variance component per random-effect term.
/// </summary>
public class LmmRandomEffect
{
	public string Name { get; set; } = null!;
	public double Variance { get; set; }
	public double StdDev { get; set; }
	/// <summary>
	/// Number of distinct grouping levels for this term.
	/// </summary>
	public int NumLevels { get; set; }
}

/// <summary>
/// One estimated marginal mean per level of a categorical fixed effect.
/// </summary>
public class LmmEMM
{
	public string EffectName { get; set; } = null!;
	public string Level { get; set; } = null!;
	public double Estimate { get; set; }
	public double SE { get; set; }
	public double CILower { get; set; }
	public double CIUpper { get; set; }
}

/// <summary>
/// One row per pair of levels within the same effect.
/// </summary>
public class LmmEMMPairwise
{
	public string EffectName { get; set; } = null!;
	public string Level1 { get; set; } = null!;
	public string Level2 { get; set; } = null!;
	public double Difference { get; set; }
	public double SE { get; set; }
	public double tStatistic { get; set; }
	public double PValue { get; set; }
}

/// <summary>
/// A least-squares mean for one level of a treatment factor, evaluated at one
/// level of the repeated factor (e.g. treatment-specific mean change from
/// baseline at a given visit in an MMRM). <see cref="IsReference"/> rows carry
/// no difference statistics; the experimental rows carry a difference versus
/// the reference at the same repeated level.
/// </summary>
public class LmmLsMean
{
	/// <summary>Treatment-factor level, e.g. "Drug" / "Placebo" (empty when no treatment factor is modelled).</summary>
	public string Treatment { get; set; } = "";
	/// <summary>Repeated-factor level, e.g. "Visit 2".</summary>
	public string RepeatedLevel { get; set; } = "";
	/// <summary>
	/// Estimate, SE and CI describe this row's own LS-mean, not the difference.
	/// </summary>
	public double Estimate { get; set; }
	public double SE { get; set; }
	public double CILower { get; set; }
	public double CIUpper { get; set; }
	/// <summary>Contrast denominator df; NaN → normal-z (or inherit the EMM convention).</summary>
	public double Df { get; set; } = double.NaN;
	/// <summary>
	/// When true, all Difference* fields stay NaN.
	/// </summary>
	public bool IsReference { get; set; }
	/// <summary>Treatment-minus-reference difference at this repeated level (NaN for the reference row).</summary>
	public double Difference { get; set; } = double.NaN;
	/// <summary>
	/// The Difference* fields default to NaN and are only filled on non-reference rows.
	/// </summary>
	public double DifferenceSE { get; set; } = double.NaN;
	public double DifferenceCILower { get; set; } = double.NaN;
	public double DifferenceCIUpper { get; set; } = double.NaN;
	public double DifferencePValue { get; set; } = double.NaN;
}

/// <summary>
/// Linear Mixed Model result.
/// Partitions total variance into fixed-effect part (σ²_f), random-effect part (σ²_r),
/// and residual variance (σ²_ε). Reports ICC, marginal R², conditional R².
/// Supports Satterthwaite denominator df approximation for fixed effect tests.
/// </summary>
public class LmmResult : IAnalysisResult
{
	/// <summary>
	/// Fixed to LinearMixedModel, matching the parameter type.
	/// </summary>
	public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.LinearMixedModel;
	/// <summary>
	/// Collects warnings without stopping the fit.
	/// </summary>
	public List<string> ValidationWarnings { get; set; } = new();

	// Fixed effects
	public List<LmmFixedEffect> FixedEffects { get; set; } = new();

	// Random effects
	public List<LmmRandomEffect> RandomEffects { get; set; } = new();

	// Variance components
	public double ResidualVariance { get; set; }
	/// <summary>
	/// Kept next to ResidualVariance; nothing in this class keeps the two in step.
	/// </summary>
	public double ResidualStdDev { get; set; }

	// Type III test
	public List<AnovaEffect> TypeIIIEffects { get; set; } = [];

	// ICC (per random effect and total)
	public List<(string Name, double Variance, double PercentVariance)>? ICCTable { get; set; }

	// BLUPs (best linear unbiased predictions for random effects)
	public Dictionary<string, Dictionary<string, double>> BLUPs { get; set; } = [];

	// Estimated marginal means and their pairwise comparisons
	public List<LmmEMM>? EMMs { get; set; }
	/// <summary>
	/// Null when EMMs are not requested.
	/// </summary>
	public List<LmmEMMPairwise>? EMMPairwise { get; set; }

	// Likelihood ratio tests per fixed effect
	public List<(string Effect, double ChiSquare, int Df, double PValue)>? LRTests { get; set; }

	// Information Criteria
	public double LogLikelihood { get; set; }
	/// <summary>
	/// The REML criterion; LRTs between different fixed effects need the ML values.
	/// </summary>
	public double REMLLogLikelihood { get; set; }
	/// <summary>
	/// AIC and BIC here carry no ML label; the ML versions sit in ML_AIC and ML_BIC.
	/// </summary>
	public double AIC { get; set; }
	public double BIC { get; set; }
	/// <summary>
	/// Number of observations used in the fit.
	/// </summary>
	public int N { get; set; }
	/// <summary>
	/// Parameter counts feed the AIC and BIC penalties.
	/// </summary>
	public int NumFixedParams { get; set; }
	/// <summary>
	/// Number of random-effect parameters, counted apart from the fixed ones for the same
	/// penalties.
	/// </summary>
	public int NumRandomParams { get; set; }
	/// <summary>
	/// Iterations actually run; check Converged before relying on the estimates.
	/// </summary>
	public int Iterations { get; set; }
	/// <summary>
	/// False means the iteration limit was hit before the tolerance was met.
	/// </summary>
	public bool Converged { get; set; }

	// Predicted values and residuals (for diagnostic plots)
	public double[]? PredictedValues { get; set; }
	/// <summary>
	/// Marginal residuals, of the same length as PredictedValues.
	/// </summary>
	public double[]? Residuals { get; set; }
	/// <summary>
	/// Plot-only data that is left out of JSON serialization.
	/// </summary>
	[JsonIgnore] public Dictionary<string, List<(double x, double y)>>? SubjectTrajectories { get; set; }
	/// <summary>
	/// Population trend drawn with the trajectories; also not serialized.
	/// </summary>
	[JsonIgnore] public List<(double x, double y)>? PopulationCurve { get; set; }
	/// <summary>
	/// Null when the normality tests are skipped.
	/// </summary>
	public NormalDistributionTestResult? NormalDistributionTestResult { get; set; }

	// Satterthwaite denominator df for each fixed effect
	public double[]? SatterthwaiteDf { get; set; }

	// Marginal R² (fixed effects only) and Conditional R² (fixed + random)
	// Nakagawa & Smith (2013), Nakagawa et al. (2017)
	public double MarginalR2 { get; set; } = double.NaN;
	/// <summary>
	/// NaN means not computed.
	/// </summary>
	public double ConditionalR2 { get; set; } = double.NaN;

	// Levene test: homoscedasticity across random effect levels
	public double LeveneStatistic { get; set; } = double.NaN;
	/// <summary>
	/// NaN when the Levene test is skipped.
	/// </summary>
	public double LevenePValue { get; set; } = double.NaN;

	// Durbin-Watson: autocorrelation in residuals (for time-series random effects)
	public double DurbinWatsonStatistic { get; set; } = double.NaN;
	/// <summary>
	/// NaN when the Durbin-Watson test is skipped.
	/// </summary>
	public double DurbinWatsonPValue { get; set; } = double.NaN;

	// Random effect covariance structure (both random intercept and slope)
	public double RandomInterceptSlopeCorrelation { get; set; } = double.NaN;  // ρ

	// v0.2 — Estimation
	public double ML_LogLikelihood { get; set; } = double.NaN;  // fit a second time with ML
	/// <summary>
	/// NaN unless the second, ML fit was run.
	/// </summary>
	public double ML_AIC { get; set; } = double.NaN;
	/// <summary>
	/// NaN unless the ML fit was run, like ML_AIC.
	/// </summary>
	public double ML_BIC { get; set; } = double.NaN;

	// v0.2 — Random effect covariance
	public double[,]? RandomEffectCovarianceMatrix { get; set; } // G matrix from REML
	/// <summary>
	/// Label of the G-side structure; the R-side one is kept separately below.
	/// </summary>
	public string CovarianceStructureUsed { get; set; } = "Independent";

	// v0.3 — R-side residual (repeated-measures) covariance.
	// Unlike the fields above (which describe the G / random-effect side), these
	// describe the R-side: the within-subject error covariance when one observation
	// exists per subject-time point (MMRM). Null / NaN when no R-side structure is fitted.
	public double[,]? ResidualCovarianceMatrix { get; set; } // semantic grid (m×m) in RepeatedFactorLevels order
	/// <summary>
	/// Its length equals m, the size of ResidualCovarianceMatrix.
	/// </summary>
	public string[]? RepeatedFactorLevels { get; set; }       // row/column labels for ResidualCovarianceMatrix
	/// <summary>
	/// Empty means no R-side structure was fitted.
	/// </summary>
	public string ResidualCovarianceStructure { get; set; } = "";  // e.g. "Independent", "AR(1)", "Unstructured"
	/// <summary>
	/// Only meaningful for AR(1).
	/// </summary>
	public double ResidualRho { get; set; } = double.NaN;     // AR(1) parameter (NaN otherwise)
	/// <summary>
	/// Zero when there is no R-side structure.
	/// </summary>
	public int ResidualCovarianceParamCount { get; set; } = 0;
	/// <summary>
	/// Null unless cluster-mean centering was applied.
	/// </summary>
	public List<(string Term, double Coefficient, double StdError, double Lower, double Upper)>? CenteredEffects { get; set; }

	/// <summary>
	/// One value per fixed effect, in FixedEffects order.
	/// </summary>
	public double[]? RobustSE { get; set; }
	/// <summary>
	/// The lower and upper bounds are per observation, matching PredictedValues.
	/// </summary>
	public double[]? PredictionLower { get; set; }
	/// <summary>
	/// Upper bound per observation; null with PredictionLower when intervals are not requested.
	/// </summary>
	public double[]? PredictionUpper { get; set; }
	/// <summary>
	/// One row per elimination step.
	/// </summary>
	public List<(string Step, double AIC, double BIC, double LogLik, double P)>? ModelComparisonSteps { get; set; }

	// Bootstrap variance CIs
	public List<(string Component, double Estimate, double SE)>? BootstrapVarCI { get; set; }

	// Conditional predictions (subject-specific: X*β + Z*u)
	public double[]? ConditionalPredicted { get; set; }

	// Influence diagnostics (per observation)
	public double[]? Leverage { get; set; }           // hat-matrix diagonal (approximation)
	/// <summary>
	/// Paired with Leverage index by index.
	/// </summary>
	public double[]? CooksDistance { get; set; }

	// Group-level influence (leave-one-group-out)
	public List<(string Group, double DeltaAIC, double MaxCooksD)>? GroupInfluence { get; set; }

	// APA formatted text
	public string? APAText { get; set; }
	/// <summary>
	/// Each entry holds a component, a status and a detail text.
	/// </summary>
	public List<(string Component, string Status, string Detail)>? AssumptionSummary { get; set; }
	public List<(string Test, string Statistic, double df, double P, string Decision)>? OmnibusSummary { get; set; }

	// QQ-plot data (theoretical vs sample quantiles)
	public List<(double Theoretical, double Sample)>? QQPlotData { get; set; }

	// Residual vs fitted data points
	public List<(double Fitted, double Residual)>? ResidualVsFitted { get; set; }

	// Reproduction code
	public string? RCode { get; set; }
	/// <summary>
	/// Null unless reproduction code was requested.
	/// </summary>
	public string? PythonCode { get; set; }

	// Least-squares means for a treatment factor, one per treatment level
	// (per repeated-measures visit when the model was fitted on an MMRM grid).
	// Populated for the MMRM path; null otherwise.
	public List<LmmLsMean>? LeastSquaresMeans { get; set; }
	/// <summary>
	/// Level that the Difference rows compare against; empty without LS-means.
	/// </summary>
	public string LsMeansReferenceTreatment { get; set; } = "";
}
