using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Entry for automatic model selection results: stores AIC/BIC and derived
    /// Akaike weights for each candidate model in the autoModel feature.
    /// </summary>
    public class AutoModelSelectionEntry
    {
        /// <summary>Short model name (e.g. "4PL", "3PL_B=0").</summary>
        public string ModelName { get; set; }
        /// <summary>Akaike Information Criterion. Lower is better.</summary>
        public double AIC { get; set; }
        /// <summary>Second-order corrected AIC (AICc). Recommended for small samples.</summary>
        public double AICc { get; set; }
        /// <summary>Bayesian Information Criterion. Lower is better.</summary>
        public double BIC { get; set; }
        /// <summary>R-squared (proportion of variance explained).</summary>
        public double R2 { get; set; }
        /// <summary>Adjusted R-squared (accounts for number of parameters).</summary>
        public double AdjR2 { get; set; }
        /// <summary>Root mean squared error (fit quality measure).</summary>
        public double RMSE { get; set; }
        /// <summary>Whether the optimizer converged successfully.</summary>
        public bool Converged { get; set; }
        /// <summary>Number of free parameters in this model candidate.</summary>
        public int ParameterCount { get; set; }
        /// <summary>Akaike weight w_i — posterior probability of this model (0–1, sum over all models = 1).</summary>
        public double AkaikeWeight { get; set; } = double.NaN;
    }

    /// <summary>
    /// Entry for shared-parameter configuration search.
    /// </summary>
    public class SharedParameterConfigEntry
    {
        /// <summary>Names of parameters held shared across all groups in this configuration.</summary>
        public IReadOnlyList<string> SharedParameters { get; set; } = System.Array.Empty<string>();
        /// <summary>AICc of the joint model with this sharing configuration.</summary>
        public double JointAICc { get; set; } = double.NaN;
        /// <summary>BIC of the joint model with this sharing configuration.</summary>
        public double JointBIC { get; set; } = double.NaN;
        /// <summary>Number of free parameters in the joint model.</summary>
        public int JointParamCount { get; set; }
        /// <summary>AICc difference relative to the best configuration (Δ = 0 for best).</summary>
        public double DeltaAICc { get; set; } = double.NaN;
        /// <summary>Whether all groups converged.</summary>
        public bool AllConverged { get; set; }
    }

    /// <summary>
    /// Pairwise group comparison result for nonlinear regression (parameter-based).
    /// Tests whether two groups have equal parameter values via Extra-SS F-test.
    /// </summary>
    public class PairwiseGroupTestResult
    {
        /// <summary>
        /// Group1 and Group2 pass unchanged into the summary's AllPairs tuples.
        /// </summary>
        public string Group1 { get; set; }
        public string Group2 { get; set; }
        /// <summary>
        /// Build groups comparisons by this name, so rows that differ in spelling or case count as
        /// different parameters.
        /// </summary>
        public string ParameterName { get; set; }
        /// <summary>
        /// Build does not read the F statistic. It is kept here for display alongside the p-values.
        /// </summary>
        public double FStatistic { get; set; }
        public double PValue { get; set; }
        /// <summary>
        /// Build reads this value, not PValue, for both the minimum and the significance decision.
        /// It should hold the multiplicity-adjusted p; NaN marks a comparison with no usable
        /// result.
        /// </summary>
        public double PValueAdjusted { get; set; }
        /// <summary>
        /// The summary builder does not read this flag. It recomputes significance from
        /// PValueAdjusted and its own alpha.
        /// </summary>
        public bool IsSignificant { get; set; }
    }

    /// <summary>
    /// Per-parameter summary: overall significance and list of significant group pairs.
    /// </summary>
    public sealed class ParameterComparisonSummary
    {
        /// <summary>
        /// Build never stores null here, because a null parameter name becomes "".
        /// </summary>
        public string ParameterName { get; set; } = "";
        /// <summary>
        /// Build sets this to true only when MinPValueAdjusted is a number strictly below
        /// AlphaThreshold.
        /// </summary>
        public bool IsSignificantlyDifferent { get; set; }
        /// <summary>
        /// This stays NaN when none of the parameter's pairs had a numeric adjusted p. Display code
        /// should expect that.
        /// </summary>
        public double MinPValueAdjusted { get; set; } = double.NaN;
        /// <summary>
        /// Build overwrites this with the alpha it was called with. The 0.05 default applies only
        /// to instances made outside Build.
        /// </summary>
        public double AlphaThreshold { get; set; } = 0.05;
        /// <summary>All pairwise comparisons for this parameter. Group1/Group2, pValueAdj.</summary>
        public System.Collections.Generic.List<(string Group1, string Group2, double PValueAdjusted)> AllPairs { get; set; }
            = new System.Collections.Generic.List<(string, string, double)>();
    }

    /// <summary>
    /// Builds a sorted list of ParameterComparisonSummary from pairwise results.
    /// Significant parameters (lowest adjusted p) come first.
    /// </summary>
    public static class ParameterComparisonSummaryBuilder
    {
        /// <summary>
        /// Returns a new list every time. A null input gives an empty list, never null. alpha sets
        /// both the significance cut and the AlphaThreshold recorded on each summary.
        /// </summary>
        public static System.Collections.Generic.List<ParameterComparisonSummary> Build(
            System.Collections.Generic.IEnumerable<PairwiseGroupTestResult> pairwise,
            double alpha = 0.05)
        {
            // Summaries are added in first-seen parameter order, then re-sorted in place before
            // return.
            var result = new System.Collections.Generic.List<ParameterComparisonSummary>();
            // A null input returns an empty list, so callers can bind or iterate the result
            // without a null check.
            if (pairwise == null) return result;

            // Rows are grouped by ParameterName, so one summary comes out per distinct parameter.
            // LINQ allows a null key here, and it becomes "" in the summary below. Within each
            // group, the pairs keep their input order.
            foreach (var g in pairwise.GroupBy(p => p.ParameterName))
            {
                var pairs = g.Select(p => (p.Group1, p.Group2, p.PValueAdjusted)).ToList();
                // GroupBy never yields an empty group, so pairs always holds at least one entry
                // here.
                if (pairs.Count == 0) continue;
                // minAdj starts as NaN and takes the smallest adjusted p that is not NaN. If every
                // pair's adjusted p is NaN, minAdj stays NaN. For example, pairs with p = {NaN,
                // 0.03, 0.2} give minAdj = 0.03.
                double minAdj = double.NaN;
                // The tuple is deconstructed only to reach its adjusted p. The group names play no
                // part in choosing the minimum.
                foreach (var (_, _, p) in pairs)
                    if (!double.IsNaN(p) && (double.IsNaN(minAdj) || p < minAdj)) minAdj = p;

                // A parameter counts as significant only when minAdj is a number and strictly
                // below alpha. With the default alpha = 0.05, minAdj = 0.05 is not significant,
                // and neither is an all-NaN group. Only each row's PValueAdjusted is read. The
                // rows' IsSignificant and raw PValue are ignored, so this flag can disagree with
                // IsSignificant if those were set with a different alpha.
                result.Add(new ParameterComparisonSummary
                {
                    ParameterName = g.Key ?? "",
                    IsSignificantlyDifferent = !double.IsNaN(minAdj) && minAdj < alpha,
                    MinPValueAdjusted = minAdj,
                    AlphaThreshold = alpha,
                    AllPairs = pairs
                });
            }

            // Sort: significant first (ascending adjusted p), then non-significant
            result.Sort((a, b) =>
            {
                // Every significant summary sorts before every non-significant one, whatever their
                // p-values.
                if (a.IsSignificantlyDifferent != b.IsSignificantlyDifferent)
                    return a.IsSignificantlyDifferent ? -1 : 1;
                // Inside each block, a NaN minimum is ranked as p = 1.0, which puts all-NaN
                // parameters last. The stored MinPValueAdjusted keeps NaN; 1.0 is used only for
                // ordering.
                double pa = double.IsNaN(a.MinPValueAdjusted) ? 1.0 : a.MinPValueAdjusted;
                double pb = double.IsNaN(b.MinPValueAdjusted) ? 1.0 : b.MinPValueAdjusted;
                // List.Sort is not stable, so parameters with equal minimum p, including several
                // all-NaN ones, may come out in any relative order.
                return pa.CompareTo(pb);
            });

            // The list is already sorted, with significant parameters first and the lowest minimum
            // adjusted p first within each block.
            return result;
        }

        /// <summary>Star rating: ★★★ p&lt;.001, ★★ p&lt;.01, ★ p&lt;.05, "n.s." p≥.05, "" for NaN.</summary>
        public static string StarRating(double minPValueAdjusted)
        {
            // NaN gives an empty string, not "n.s.", so a parameter with no usable p shows no
            // marker.
            if (double.IsNaN(minPValueAdjusted)) return "";
            // Each bound is strict, so a value equal to a threshold drops to the lower tier. For
            // example, 0.001 gives "★★", 0.01 gives "★", and 0.05 gives "n.s.".
            if (minPValueAdjusted < .001) return "★★★";
            if (minPValueAdjusted < .01) return "★★";
            if (minPValueAdjusted < .05) return "★";
            // The cut-offs are fixed and do not read AlphaThreshold. If Build ran with an alpha
            // other than 0.05, this label can disagree with IsSignificantlyDifferent. For example,
            // with alpha = 0.01 and p = 0.03, the flag is false but the rating is "★".
            return "n.s.";
        }
    }

    /// <summary>
    /// Top-level result container for a nonlinear regression analysis.
    /// Contains per-group parameter estimates (<see cref="NonlinearRegressionResultEntry"/>),
    /// hypothesis tests for parameter differences across groups, EC50 ratio test,
    /// relative potency, Schild regression, joint-model diagnostics, and optional AIC-based model selection.
    /// </summary>
    public class NonlinearRegressionResult : IAnalysisResult
    {
        /// <summary>Selected <see cref="AllAnalysisTypes"/> for this run.</summary>
        public AllAnalysisTypes AnalysisType { get; set; }

        /// <summary>One entry per data group (or per model-group combination for hypothesis tests).
        /// Contains fitted parameters, standard errors, CIs, goodness-of-fit statistics, etc.</summary>
        public List<NonlinearRegressionResultEntry> GroupResults { get; set; }

        /// <summary>Non-null when the analysis type requests a hypothesis test.</summary>
        public NonlinearGroupComparisonResults GroupComparisonResults { get; set; }

        /// <summary>Predictions attached to the primary dataset.</summary>
        public List<XYPrediction> Predictions { get; set; }

        /// <summary>
        /// Only the members set here, plus those with property initializers, are non-null after
        /// construction.
        /// </summary>
        public NonlinearRegressionResult()
        {
            // A new result always starts as plain NonlinearRegression. Callers that run another
            // analysis type must overwrite this.
            AnalysisType = AllAnalysisTypes.NonlinearRegression;
            // GroupResults and Predictions always start as empty lists. EC50RatioTests,
            // RelativePotencyResults, SchildPoints and the array members stay null until something
            // assigns them, so readers must null-check those.
            GroupResults = new List<NonlinearRegressionResultEntry>();
            Predictions = new List<XYPrediction>();
        }

        /// <summary>
        /// Human-readable notes from validation and related checks.
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = new();

        /// <summary>
        /// All pairwise parameter comparisons across experimental groups (OLS/joint NLR path).
        /// </summary>
        public List<PairwiseGroupTestResult> PairwiseResults { get; set; } = new();

        /// <summary>
        /// Per-parameter grouped summaries of pairwise results.
        /// </summary>
        public List<ParameterComparisonSummary> ParameterComparisonSummaries { get; set; } = new();

        // ─────────────────────────────────────────────────────────
        // Model hierarchy and automatic model selection results
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Model-selection entries from the autoModel / automatic sigmoidal family search.
        /// Each entry corresponds to one tested model family or hierarchy level: model name,
        /// R², AIC, AICc, BIC, Akaike weight, convergence status, and parameter count.
        /// </summary>
        public List<AutoModelSelectionEntry> ModelSelectionResults { get; set; } = new();

        // ─────────────────────────────────────────────────────────
        // Nested model comparison (extra sum-of-squares F-test)
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Extra sum-of-squares F-tests comparing nested model pairs (e.g. 4PL→3PL,
        /// shared slope in parallel test).
        /// </summary>
        public List<NonlinearModelComparisonResult> ModelComparisons { get; set; } = new();

        /// <summary>Residual sum of squares of the joint model fit.</summary>
        public double JointSS { get; set; } = double.NaN;
        /// <summary>Total sum of squares of the joint dataset.</summary>
        public double JointSSTotal { get; set; } = double.NaN;
        public double JointSy { get; set; } = double.NaN;
        public double JointRmse { get; set; } = double.NaN;
        /// <summary>Overall R² from the joint model.</summary>
        public double JointR2 { get; set; } = double.NaN;
        /// <summary>Adjusted R² from the joint model (accounts for degrees of freedom).</summary>
        public double JointAdjR2 { get; set; } = double.NaN;
        /// <summary>AIC of the joint model (penalizes parameter count; lower is better).</summary>
        public double JointAIC { get; set; } = double.NaN;
        /// <summary>Corrected AIC (AICc) of the joint model — recommended for small samples (lower is better).</summary>
        public double JointAICc { get; set; } = double.NaN;
        /// <summary>BIC of the joint model (stronger parameter penalty than AIC; lower is better).</summary>
        public double JointBIC { get; set; } = double.NaN;
        /// <summary>Total number of data points in the joint dataset.</summary>
        public int JointN { get; set; }
        /// <summary>Total number of free parameters in the joint model.</summary>
        public int JointParamCount { get; set; }
        /// <summary>Residual degrees of freedom (JointN − JointParamCount) for the joint model.</summary>
        public int JointDf { get; set; }

        // ─────────────────────────────────────────────────────────
        // Derived potency metrics
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// F-tests comparing EC50 between experimental group pairs.
        /// Tuple: (GroupA, GroupB, F, pValue, ec50A, ec50B, ratio).
        /// </summary>
        public List<(string GroupA, string GroupB, double F, double PValue, double EC50A, double EC50B, double Ratio)> EC50RatioTests { get; set; }

        /// <summary>
        /// Relative potency results (one per experimental group vs. its
        /// reference). Tuple: (DoseGroup, RefGroup, RP, Lower_95, Upper_95).
        /// </summary>
        public List<(string DoseGroup, string RefGroup, double RP, double Lower95, double Upper95)> RelativePotencyResults { get; set; }

        /// <summary>Schild plot slope — should be ≈1 for a true competitive antagonist. Used for Schild regression.</summary>
        public double SchildSlope { get; set; } = double.NaN;
        /// <summary>Standard error of the Schild slope.</summary>
        public double SchildSlopeSE { get; set; } = double.NaN;

        /// <summary>Schild plot intercept.</summary>
        public double SchildIntercept { get; set; } = double.NaN;

        /// <summary>Schild pA2 — negative log of the antagonist concentration producing a two-fold shift in agonist EC50.</summary>
        public double SchildPA2 { get; set; } = double.NaN;

        /// <summary>
        /// Whether the Schild slope supports competitive antagonism.
        /// </summary>
        public bool SchildIsCompetitive { get; set; }

        /// <summary>
        /// Pre-computed Schild plot data points.
        /// Provided so the renderer can show actual experimental points.
        /// </summary>
        public List<(double X, double Y)> SchildPoints { get; set; }

        // ─────────────────────────────────────────────────────────
        // Random-effects parameter estimates (hierarchical / multilevel mode)
        // ─────────────────────────────────────────────────────────

        /// <summary>Population-level (fixed) parameter estimates from hierarchical NLR.</summary>
        public double[] FixedEffects { get; set; }

        /// <summary>Standard errors of the fixed effects.</summary>
        public double[] FixedEffectsSE { get; set; }

        /// <summary>Between-subject variance (σ²) for each random-effect parameter.</summary>
        public double[] RandomEffectVariance { get; set; }

        // ─────────────────────────────────────────────────────────
        // AIC weighting and multi-model averaging (autoModel enhanced)
        // ─────────────────────────────────────────────────────────

        /// <summary>Model-averaged AIC-weighted predictions across all tested models.</summary>
        public double[] ModelAveragedPredictions { get; set; }

        /// <summary>Model-averaged standard error for each prediction.</summary>
        public double[] ModelAveragedSE { get; set; }
    }

    /// <summary>
    /// NLR result entry for a single dataset (one experimental group).
    /// Stores the fitted regression model, parameter estimates, goodness-of-fit metrics,
    /// confidence intervals, and derived quantities.
    /// </summary>
    public class NonlinearRegressionResultEntry : RegressionResultEntryBase
    {
        /// <summary>Root mean squared error.</summary>
        public double RootMSE { get; set; }

        /// <summary>Starting values for the optimizer (initial guesses used before fitting).</summary>
        public double[] StartValues { get; set; }

        /// <summary>In-memory NonlinearRegression object.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public NonlinearRegression Regression { get; set; }

        /// <summary>Reference to the fitted NonlinearLeastSquares model.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public NonlinearLeastSquares Model { get; set; }

        /// <summary>Whether the optimizer converged to a solution within the allotted iterations.</summary>
        public bool HasConverged { get; set; }

        /// <summary>Number of multi-start trials performed.</summary>
        public int MultiStartTotal { get; set; }

        /// <summary>Number of multi-start trials that converged successfully.</summary>
        public int MultiStartConverged { get; set; }

        /// <summary>Best (lowest) residual sum of squares achieved during multi-start search.</summary>
        public double MultiStartBestRSS { get; set; } = double.NaN;

        /// <summary>Predicted Y values (ŷ) for each observation in this group.</summary>
        public double[] Predictions { get; set; }

        /// <summary>Lower 95% confidence interval for predicted Y values.</summary>
        public List<double> LowerCIs { get; set; }

        /// <summary>Upper 95% confidence interval for predicted Y values.</summary>
        public List<double> UpperCIs { get; set; }

        /// <summary>Asymptotic covariance matrix of the parameter estimates.</summary>
        public double[,] CovarianceMatrix { get; set; }

        /// <summary>Fitted values; same array as <see cref="Predictions"/>.</summary>
        public double[] FittedValues
        {
            // FittedValues holds no storage of its own. It returns the same array reference as
            // Predictions, so changing an element through either name changes both.
            get { return Predictions; }
            // Assigning FittedValues replaces Predictions, and the reverse holds too. The two can
            // never point at different arrays.
            set { Predictions = value; }
        }

        /// <summary>Estimation method used for this entry. "OLS", "Huber", "LAD", or "MultiStart".</summary>
        public string MethodUsed { get; set; } = "OLS";

        /// <summary>ED50 — the concentration producing 50% of maximal effect. NaN for pure binding (Hill label) and other models.</summary>
        public double ED50 { get; set; } = double.NaN;
        /// <summary>95% CI lower bound for ED50.</summary>
        public double ED50_Lower { get; set; } = double.NaN;
        /// <summary>95% CI upper bound for ED50.</summary>
        public double ED50_Upper { get; set; } = double.NaN;

        /// <summary>Corrected Akaike Information Criterion (AICc) — recommended over AIC for small samples (Burnham &amp; Anderson 2002). Lower is better.</summary>
        public double AICc { get; set; }

        /// <summary>Akaike weight w_i — posterior probability of each model (0–1, all weights sum to 1). Higher means better supported relative to the candidate set.</summary>
        public double AkaikeWeight { get; set; } = double.NaN;

        /// <summary>
        /// Gradient norm at convergence — useful for diagnosing whether the
        /// optimizer reached a true stationary point.
        /// </summary>
        public double GradientNorm { get; set; } = double.NaN;

        /// <summary>Final per-observation Huber robustness weights (only for robust methods).</summary>
        public double[] HuberWeights { get; set; }

        /// <summary>Final per-observation fit weights.</summary>
        public double[] FitWeights { get; set; }

        /// <summary>Number of IRLS iterations performed (robust methods).</summary>
        public int IterationsUsed { get; set; }

        // ─────────────────────────────────────────────────────────
        // 1. Bootstrap confidence intervals (percentile method)
        // ─────────────────────────────────────────────────────────

        /// <summary>Lower 95% percentile bootstrap CI for each fitted parameter.</summary>
        public double[] BootstrapCILower { get; set; }
        /// <summary>Upper 95% percentile bootstrap CI for each fitted parameter.</summary>
        public double[] BootstrapCIUpper { get; set; }

        // ─────────────────────────────────────────────────────────
        // 2 + 13. Likelihood-ratio profile curves and robust (profile-based) CIs
        // ─────────────────────────────────────────────────────────

        /// <summary>Cross-validated root mean squared error — estimate of out-of-sample error.</summary>
        public double CVRMSE { get; set; } = double.NaN;

        /// <summary>Lower 95% likelihood-ratio profile CI for each parameter — more accurate than asymptotic Wald CIs for nonlinear models.</summary>
        public double[] ProfileCILower { get; set; }
        /// <summary>Upper 95% likelihood-ratio profile CI for each parameter.</summary>
        public double[] ProfileCIUpper { get; set; }
        /// <summary>Profile likelihood curves for each parameter: (parameterValue, RSS) pairs across the grid. Used to visualize confidence interval asymmetry.</summary>
        public List<(double Theta, double RSS)>[] ProfileCurves { get; set; }

        // ─────────────────────────────────────────────────────────
        // 3. Bayesian posterior (Metropolis-Hastings MCMC)
        // ─────────────────────────────────────────────────────────

        /// <summary>Metropolis-Hastings MCMC acceptance rate (fraction of proposals accepted).</summary>
        public double MCMC_AcceptanceRate { get; set; } = double.NaN;
        /// <summary>Posterior mean for each parameter (from MCMC samples).</summary>
        public double[] PosteriorMean { get; set; }
        /// <summary>Posterior median for each parameter.</summary>
        public double[] PosteriorMedian { get; set; }
        /// <summary>Lower bound of the 95% Bayesian highest density interval (HDI) for each parameter.</summary>
        public double[] HDILower { get; set; }
        /// <summary>Upper bound of the 95% Bayesian highest density interval (HDI) for each parameter.</summary>
        public double[] HDIUpper { get; set; }

        // ─────────────────────────────────────────────────────────
        // 8. Lack-of-fit statistics
        // ─────────────────────────────────────────────────────────

        /// <summary>Lack of fit F-statistic — used to assess whether model complexity is adequate. Large F indicates model inadequacy.</summary>
        public double LackOfFitF { get; set; } = double.NaN;
        /// <summary>P-value for the lack-of-fit F-test. Small p suggests the model does not adequately describe the data (consider a more complex model).</summary>
        public double LackOfFitP { get; set; } = double.NaN;
        /// <summary>Degrees of freedom for lack-of-fit.</summary>
        public int LackOfFitDfLoF { get; set; }
        /// <summary>Degrees of freedom for pure error (within-replicate variability).</summary>
        public int LackOfFitDfPE { get; set; }

        // ─────────────────────────────────────────────────────────
        // 10. Runs test (random-scatter diagnostic)
        // ─────────────────────────────────────────────────────────

        /// <summary>Number of observed runs (consecutive sequences of same sign) in residuals. Fewer than expected suggests systematic pattern (autocorrelation, misspecification).</summary>
        public int RunsCount { get; set; }
        /// <summary>Expected number of runs under the null hypothesis of random scatter.</summary>
        public double RunsExpected { get; set; } = double.NaN;
        /// <summary>Z-statistic for the Wald-Wolfowitz runs test. Large |Z| indicates non-random pattern in residuals.</summary>
        public double RunsTestZ { get; set; } = double.NaN;
        /// <summary>P-value for the runs test. Small p suggests systematic residual pattern.</summary>
        public double RunsTestP { get; set; } = double.NaN;

        // ─────────────────────────────────────────────────────────
        // 11. Parameter correlation matrix
        // ─────────────────────────────────────────────────────────

        /// <summary>Correlation matrix ρ(θᵢ, θⱼ) derived from asymptotic covariance V. High |ρ| (>0.95) indicates near-collinear parameters — consider reparameterization.</summary>
        public double[,] ParameterCorrelationMatrix { get; set; }
        /// <summary>Whether any parameter is non-identifiable (very high correlation with others, often |ρ| > 0.95).</summary>
        public bool[] IsAmbiguous { get; set; }

        // ─────────────────────────────────────────────────────────
        // 17. Fitted equation as a .NET-parseable expression string
        // ─────────────────────────────────────────────────────────

        /// <summary>The fitted regression model expressed as a parseable expression string.</summary>
        public string FittedEquation { get; set; }

        // ─────────────────────────────────────────────────────────
        // 18. Assumption checks summary (human-readable)
        // ─────────────────────────────────────────────────────────

        /// <summary>Human-readable summary of assumption checks: (Statistic, ValueString, Conclusion). Useful for display in UI without exposing raw statistics.</summary>
        public List<(string Statistic, string ValueString, string Conclusion)> AssumptionSummary { get; set; }

        // ─────────────────────────────────────────────────────────
        // 21. Nested model comparison — entry-level LRT summary
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Test statistic between the full model and its nested reduced alternative.
        /// Large values indicate the extended model is a significantly better fit.
        /// </summary>
        public double LRT_Statistic { get; set; } = double.NaN;

        /// <summary>P-value for the LRT statistic (reduced model must be truly nested in full model).</summary>
        public double LRT_PValue { get; set; } = double.NaN;

        /// <summary>Degrees of freedom for the numerator of the LRT statistic (number of extra parameters in the full model).</summary>
        public int LRT_Df { get; set; }

        /// <summary>Human-readable name of the reduced model used as the null hypothesis.</summary>
        public string LRT_ReducedModel { get; set; }

        // ─────────────────────────────────────────────────────────
        // 22. MCMC diagnostics
        // ─────────────────────────────────────────────────────────

        /// <summary>Effective sample size for each parameter's MCMC chain.</summary>
        public double[] MCMC_ESS { get; set; }

        /// <summary>Gelman-Rubin R-hat potential scale reduction factors. Values near 1.0 indicate convergence; >1.1 indicates the chain has not reached stationarity.</summary>
        public double[] MCMC_Rhat { get; set; }

        /// <summary>DIC (Deviance Information Criterion) — Bayesian model comparison, accounting for parameter effective degrees of freedom. Lower DIC indicates better predictive model.</summary>
        public double DIC { get; set; } = double.NaN;

        /// <summary>WAIC (Watanabe-Akaike Information Criterion) — accounts for posterior predictive distribution, preferred over DIC in Bayesian workflows.</summary>
        public double WAIC { get; set; } = double.NaN;

        /// <summary>Effective number of parameters p_DIC in the Bayesian model.</summary>
        public double pDIC { get; set; } = double.NaN;

        // ─────────────────────────────────────────────────────────
        // 24. Lack-of-fit F-test and replicates test (heteroscedasticity)
        // ─────────────────────────────────────────────────────────

        /// <summary>F-statistic of the replicates test.</summary>
        public double ReplicatesTestF { get; set; } = double.NaN;

        /// <summary>P-value of the replicates test.</summary>
        public double ReplicatesTestP { get; set; } = double.NaN;

        /// <summary>Breusch-Pagan statistic for heteroscedasticity of residuals.</summary>
        public double BreuschPaganStat { get; set; } = double.NaN;

        /// <summary>P-value of the Breusch-Pagan test.</summary>
        public double BreuschPaganP { get; set; } = double.NaN;

        // ─────────────────────────────────────────────────────────
        // 25–27. Influence diagnostics: DFFITS, Hougaard skewness, derived parameters
        // ─────────────────────────────────────────────────────────

        /// <summary>DFFITS (Difference of Fits) — standardized measure of the influence of observation i on its own fitted value. High values (>2 × sqrt(p/n)) warrant scrutiny.</summary>
        public double[] DFFITS { get; set; }

        /// <summary>Indices and values of influential observations.</summary>
        public List<(int Index, double DFFITS, double CooksDCalc, double LeverageH, string Conclusion)> InfluentialObs { get; set; }

        // ─────────────────────────────────────────────────────────
        // 28. Condition indices (collinearity diagnostic)
        // ─────────────────────────────────────────────────────────

        /// <summary>Condition indices of the scaled Jacobian. Values > 15–30 indicate high collinearity among parameters.</summary>
        public double[] ConditionIndices { get; set; }

        // ─────────────────────────────────────────────────────────
        // 29. Hougaard skewness
        // ─────────────────────────────────────────────────────────

        /// <summary>Hougaard skewness measure for each parameter — indicates whether the estimate's distribution is symmetric or skewed, suggesting appropriate transformations.</summary>
        public double[] HougaardSkewness { get; set; }

        // ─────────────────────────────────────────────────────────
        // 30. Derived biological parameters
        // ─────────────────────────────────────────────────────────

        /// <summary>Derived biological parameters such as EC50, half-life, clearance — computed from fitted parameters when applicable.</summary>
        public List<(string Label, double Value, double SE, double CI_Low, double CI_High)> DerivedParameters { get; set; }

        // ─────────────────────────────────────────────────────────
        // 32. Multi-parameter confidence region (pairwise projections)
        // ─────────────────────────────────────────────────────────

        /// <summary>Confidence region points for each parameter pair (θᵢ, θⱼ) around the optimum.</summary>
        public List<(int Param1, int Param2, List<(double X, double Y)> HDRPoints)> ConfidenceRegions { get; set; }

        // ─────────────────────────────────────────────────────────
        // 33. Influence function
        // ─────────────────────────────────────────────────────────

        /// <summary>Change to each parameter estimate when that observation is deleted (LOO influence function).
        /// Matrix dimensions: [nObservations × nParameters].</summary>
        public double[,] LOOParameterShifts { get; set; }

        /// <summary>Shrunk parameter estimates.</summary>
        public double[] ShrunkCoefficients { get; set; }
    }
}
