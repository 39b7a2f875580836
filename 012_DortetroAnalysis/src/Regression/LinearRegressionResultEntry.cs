using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Runtime.Serialization;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Result container for one linear regression report; every statistic is a settable property so the
/// whole entry can be serialized apart from the live model object.
/// </summary>
public class LinearRegressionResultEntry : RegressionResultEntryBase
{
    /// <summary>
    /// The active MultipleLinearRegression instance; excluded from serialization.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public MultipleLinearRegression? Regression { get; set; }

    /// <summary>
    /// Predicted R2 - estimates out-of-sample R2.
    /// </summary>
    public double PredictedR2 { get; set; }

    /// <summary>
    /// Numerator degrees of freedom for the overall F-statistic.
    /// </summary>
    public int DFn { get; set; }

    /// <summary>
    /// Denominator degrees of freedom for the overall F-statistic.
    /// </summary>
    public int DFd { get; set; }

    /// <summary>
    /// Residual standard deviation.
    /// </summary>
    public double ResidualSD { get; set; }

    /// <summary>
    /// Standard error of the estimate.
    /// </summary>
    public double StandardErrorEstimate { get; set; }

    /// <summary>
    /// t-statistics per model term.
    /// </summary>
    public double[] TStatistics { get; set; }

    /// <summary>
    /// p-values per model term.
    /// </summary>
    public double[] PValues { get; set; }

    /// <summary>
    /// Confidence interval for each term as (lower, upper).
    /// </summary>
    public (double Lower, double Upper)[] ConfidenceIntervals { get; set; }

    /// <summary>
    /// Standardized (beta) coefficients.
    /// </summary>
    public double[] StandardizedBetas { get; set; }

    // <summary>
    // F-statistic for the overall model F-test.
    // </summary>
    public double FStatistic { get; set; }

    // <summary>
    // P-value of the overall model F-test.
    // </summary>
    public double FTestPValue { get; set; }

    /// <summary>
    /// Coding parameters per predictor.
    /// </summary>
    public Dictionary<string, (double Center, double Scale)> PredictorCoding { get; set; }

    /// <summary>
    /// Mallows' Cp statistic.
    /// </summary>
    public double MallowsCp { get; set; }

    /// <summary>
    /// Variance Inflation Factor per predictor.
    /// </summary>
    public double[] VIF { get; set; }

    /// <summary>
    /// DFFITS per observation.
    /// </summary>
    public double[] DFFITS { get; set; }

    /// <summary>
    /// DFBETAS matrix [observation][coefficient].
    /// </summary>
    public double[][] DFBETAS { get; set; }

    /// <summary>
    /// Lower bound of the prediction interval per observation.
    /// </summary>
    public double[] PredictionIntervalLower { get; set; }

    /// <summary>
    /// Upper bound of the prediction interval per observation.
    /// </summary>
    public double[] PredictionIntervalUpper { get; set; }

    /// <summary>
    /// PRESS residuals per observation.
    /// </summary>
    public double[] PRESSResiduals { get; set; }

    /// <summary>
    /// Type III F-tests per predictor.
    /// </summary>
    public List<RegressionAnovaEntry> AnovaTypeIII { get; set; }

    /// <summary>
    /// Expanded coefficients table per predictor level (for categorical predictors).
    /// </summary>
    public List<ExpandedEstimateEntry> ExpandedEstimates { get; set; }

    /// <summary>
    /// Least Squares Means (adjusted group means) per level.
    /// </summary>
    public List<LsMeanEntry> LsMeans { get; set; }

    /// <summary>
    /// Cross-validated RMSE (k-fold).
    /// </summary>
    public double CV_RMSE { get; set; }

    /// <summary>
    /// Cross-validated R² from the same k-fold run as CV_RMSE.
    /// </summary>
    public double CV_R2 { get; set; }

    /// <summary>
    /// Cross-validated mean absolute error from the same k-fold run as CV_RMSE.
    /// </summary>
    public double CV_MAE { get; set; }

    /// <summary>
    /// Number of folds used for the CV_RMSE, CV_R2 and CV_MAE values.
    /// </summary>
    public int CV_K { get; set; }

    /// <summary>
    /// Relative importance per predictor (LMG method).
    /// </summary>
    public List<RelativeImportanceEntry> RelativeImportance { get; set; }

    /// <summary>
    /// Assumption checks.
    /// </summary>
    public List<AssumptionCheck> AssumptionChecks { get; set; }

    /// <summary>
    /// Full model equation as a LaTeX string.
    /// </summary>
    public string EquationLaTeX { get; set; }

    /// <summary>
    /// Partial regression (added-variable) plot data per predictor.
    /// </summary>
    public List<PartialRegressionData> PartialPlots { get; set; }

    /// <summary>
    /// AIC values at each stepwise step.
    /// </summary>
    public double[] StepwiseAICHistory { get; set; }

    /// <summary>
    /// Stepwise labels corresponding to each AIC value.
    /// </summary>
    public string[] StepwiseStepLabels { get; set; }

    /// <summary>
    /// Segmented regression breakpoints (x-values where slope changes).
    /// </summary>
    public double[] SegmentedBreakpoints { get; set; }

    /// <summary>
    /// Slopes for each segment in segmented regression.
    /// </summary>
    public double[] SegmentedSlopes { get; set; }

    /// <summary>
    /// Intercepts for each segment in segmented regression.
    /// </summary>
    public double[] SegmentedIntercepts { get; set; }

    /// <summary>
    /// Quantile regression coefficients per quantile level.
    /// </summary>
    public Dictionary<double, double[]> QuantileCoefficients { get; set; }

    /// <summary>
    /// Quantile levels fitted.
    /// </summary>
    public double[] QuantileTaus { get; set; }

    /// <summary>
    /// Bootstrap coefficient estimates.
    /// </summary>
    public double[][] BootstrapCoefficients { get; set; }

    /// <summary>
    /// Bootstrap confidence intervals (lower, upper) per coefficient.
    /// </summary>
    public (double Lower, double Upper)[] BootstrapCIs { get; set; }

    /// <summary>
    /// HC3 robust standard errors per coefficient.
    /// </summary>
    public double[] RobustSE_HC3 { get; set; }

    /// <summary>
    /// HC3 t-statistics per coefficient.
    /// </summary>
    public double[] RobustTStats { get; set; }

    /// <summary>
    /// HC3 p-values per coefficient.
    /// </summary>
    public double[] RobustPValues { get; set; }

    /// <summary>
    /// Robust SE variant used.
    /// </summary>
    public string RobustSEVariant { get; set; }

    /// <summary>
    /// Squared partial correlations per predictor.
    /// </summary>
    public double[] PartialCorrelationsSq { get; set; }

    /// <summary>
    /// Squared semi-partial correlations per predictor.
    /// </summary>
    public double[] SemiPartialCorrelationsSq { get; set; }

    /// <summary>
    /// Bayes factors for each predictor.
    /// </summary>
    public double[] BayesFactors { get; set; }

    /// <summary>
    /// Permutation p-values for each coefficient.
    /// </summary>
    public double[] PermutationPValues { get; set; }

    /// <summary>
    /// Number of permutations used.
    /// </summary>
    public int PermutationCount { get; set; }

    /// <summary>
    /// Nested model F-tests per predictor removed from the model.
    /// </summary>
    public List<NestedModelTestEntry> NestedModelTests { get; set; }

    /// <summary>
    /// Cluster-robust standard errors per coefficient.
    /// </summary>
    public double[] ClusterRobustSE { get; set; }

    /// <summary>
    /// Cluster-robust t-statistics.
    /// </summary>
    public double[] ClusterRobustT { get; set; }

    /// <summary>
    /// Cluster-robust p-values.
    /// </summary>
    public double[] ClusterRobustP { get; set; }

    /// <summary>
    /// Number of clusters used for cluster-robust SEs.
    /// </summary>
    public int NumberOfClusters { get; set; }

    /// <summary>
    /// Simultaneous CI lower bounds per coefficient.
    /// </summary>
    public List<XYTuple> SimultaneousCILower { get; set; }

    /// <summary>
    /// Simultaneous CI upper bounds per coefficient.
    /// </summary>
    public List<XYTuple> SimultaneousCIUpper { get; set; }

    /// <summary>
    /// Simultaneous PI lower bounds for new observations.
    /// </summary>
    public List<XYTuple> SimultaneousPredLower { get; set; }

    /// <summary>
    /// Simultaneous PI upper bounds for new observations.
    /// </summary>
    public List<XYTuple> SimultaneousPredUpper { get; set; }

    // <summary>
    // Tolerance per predictor.
    // </summary>
    public double[] Tolerance { get; set; }

    // <summary>
    // Variance decomposition proportions matrix.
    // </summary>
    public double[][] VarDecompProportions { get; set; }

    // <summary>
    // Externally studentized residuals.
    // </summary>
    public double[] ExternallyStudentizedResiduals { get; set; }

    // <summary>
    // Predictor correlation matrix.
    // </summary>
    public double[][] PredictorCorrelationMatrix { get; set; }

    // <summary>
    // Header names of the predictor correlation matrix.
    // </summary>
    public List<string> PredictorCorrelationNames { get; set; }

    // <summary>
    // Covariance matrix of the coefficients.
    // </summary>
    public double[][] CovarianceMatrixBeta { get; set; }

    // <summary>
    // Condition indices.
    // </summary>
    public double[] ConditionIndices { get; set; }

    // <summary>
    // Partial eta-squared per predictor.
    // </summary>
    public double[] PartialEtaSquared { get; set; }

    // (lambda, log-likelihood) pairs across the scanned Box-Cox λ range.
    public List<(double Lambda, double LogLikelihood)> LambdaCurve { get; set; }

    // (row, studentized residual, leverage, Cook's distance, flags) for influential observations.
    public List<(int Row, double RStudent, double H, double CooksD, string Flags)> InfluentialObs { get; set; }

    // Component-plus-residual data per predictor.
    public List<(string TermName, double[] ComponentPlusResidual, double[] ComponentValue)> CRPlots { get; set; }

    /// <summary>
    /// Defaults to NaN so that a segmented fit that was never run reads as "not computed" rather
    /// than as a p-value of zero.
    /// </summary>
    public double SegmentedDaviesPValue { get; set; } = double.NaN;

    // <summary>
    // Segmented model R².
    // </summary>
    public double SegmentedR2 { get; set; } = double.NaN;

    // <summary>
    // Jarque-Bera normality test statistic on residuals.
    // </summary>
    public double JarqueBeraStatistic { get; set; } = double.NaN;

    // <summary>
    // Jarque-Bera normality test p-value on residuals.
    // </summary>
    public double JarqueBeraPValue { get; set; } = double.NaN;

    // <summary>
    // Residual skewness g1.
    // </summary>
    public double ResidualSkewness { get; set; } = double.NaN;

    // <summary>
    // Residual kurtosis g2.
    // </summary>
    public double ResidualKurtosis { get; set; } = double.NaN;

    // <summary>
    // F-based Cook's distance cutoff.
    // </summary>
    public double CooksDCutoffF { get; set; } = double.NaN;

    // <summary>
    // Post-hoc F-test power.
    // </summary>
    public double PostHocPower { get; set; } = double.NaN;

    // <summary>
    // Ramsey RESET F-statistic.
    // </summary>
    public double RESETFStat { get; set; } = double.NaN;

    // <summary>
    // Ramsey RESET p-value.
    // </summary>
    public double RESETPValue { get; set; } = double.NaN;

    // <summary>
    // Harvey-Collier t-statistic.
    // </summary>
    public double HarveyCollierT { get; set; } = double.NaN;

    // <summary>
    // Harvey-Collier p-value.
    // </summary>
    public double HarveyCollierP { get; set; } = double.NaN;

    // <summary>
    // Goldfeld-Quandt F.
    // </summary>
    public double GoldfeldQuandtF { get; set; } = double.NaN;

    // <summary>
    // Goldfeld-Quandt p-value.
    // </summary>
    public double GoldfeldQuandtP { get; set; } = double.NaN;

    // <summary>
    // White's heteroscedasticity test statistic.
    // </summary>
    public double WhiteTestStat { get; set; } = double.NaN;

    // <summary>
    // White's heteroscedasticity test p-value.
    // </summary>
    public double WhiteTestP { get; set; } = double.NaN;

    // <summary>
    // Eta squared (η²).
    // </summary>
    public double EtaSquared { get; set; } = double.NaN;

    // <summary>
    // Omega squared (ω²).
    // </summary>
    public double OmegaSquared { get; set; } = double.NaN;

    // <summary>
    // Optimal transformation exponent λ.
    // </summary>
    public double OptimalLambda { get; set; } = double.NaN;

    // <summary>
    // AIC of the full multi-predictor model.
    // </summary>
    public double FullModelAIC { get; set; } = double.NaN;

    // <summary>
    // AIC of the reduced model.
    // </summary>
    public double ReducedModelAIC { get; set; } = double.NaN;

    // <summary>
    // Raw optimal Box-Cox λ.
    // </summary>
    public double BoxCoxOptimalLambda { get; set; } = double.NaN;

    // <summary>
    // Rounded Box-Cox λ.
    // </summary>
    public double BoxCoxRoundedLambda { get; set; } = double.NaN;

    // <summary>
    // Box-Cox transformation recommendation.
    // </summary>
    public string BoxCoxRecommendation { get; set; } = "";

    // <summary>
    // AR(1) correlation estimate used for GLS; NaN if GLS not performed.
    // </summary>
    public double GLSRhoEstimate { get; set; } = double.NaN;

    // <summary>
    // Name of the correlation structure used for GLS; empty when not performed.
    // </summary>
    public string GLSCorrelationUsed { get; set; } = "";

    /// <summary>
    /// Parameterless constructor for serializers; array, list and dictionary properties stay null
    /// until filled, so readers must handle null for any analysis that was not run.
    /// </summary>
    public LinearRegressionResultEntry() { }
}

/// <summary>
/// One row of the Type III ANOVA table; MS is expected to equal SS divided by Df, and F is the
/// term's MS over the residual MS.
/// </summary>
public class RegressionAnovaEntry
{
    public string Name { get; set; }

    public double SS { get; set; }

    public int Df { get; set; }

    public double MS { get; set; }

    public double F { get; set; }

    public double PValue { get; set; }

    public RegressionAnovaEntry() { }
}

/// <summary>
/// Coefficient row for one level-indicator column of a categorical predictor; Name identifies the
/// column, and BaseName and Level identify the factor and its level.
/// </summary>
public class ExpandedEstimateEntry
{
    public string BaseName { get; set; }

    public string Level { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// The reference level has no column of its own in the encoded design, so its row marks the
    /// baseline the other levels are measured against.
    /// </summary>
    public bool IsReferenceLevel { get; set; }

    public double Estimate { get; set; }

    public double StdError { get; set; }

    public double TStatistic { get; set; }

    public double PValue { get; set; }

    public double SS { get; set; }

    public double F { get; set; }

    public ExpandedEstimateEntry() { }
}

/// <summary>
/// Adjusted group mean for one factor level, with its CI and sample size.
/// </summary>
public class LsMeanEntry
{
    public string BaseName { get; set; }

    public string Level { get; set; }

    public string Name { get; set; }

    public bool IsReferenceLevel { get; set; }

    public double LsMean { get; set; }

    public double StdError { get; set; }

    public double CiLower { get; set; }

    public double CiUpper { get; set; }

    public int N { get; set; }

    /// <summary>
    /// Pooled and per-group standard errors and degrees of freedom are kept side by side, so either
    /// can back the interval; SePerGroup stays NaN when it is not computed.
    /// </summary>
    public double SePooled { get; set; }

    public int DfPooled { get; set; }

    public int DfPerGroup { get; set; }

    public double SePerGroup { get; set; } = double.NaN;

    public LsMeanEntry() { }
}

/// <summary>
/// LMG share of R² for one predictor; LMGPercent expresses the same share as a percentage of the
/// total.
/// </summary>
public class RelativeImportanceEntry
{
    public string Name { get; set; }

    public double LMG { get; set; }

    public double LMGPercent { get; set; }

    public RelativeImportanceEntry() { }
}

/// <summary>
/// One assumption-check row; all fields are display text, so Status is a label rather than a typed
/// outcome.
/// </summary>
public class AssumptionCheck
{
    public string Assumption { get; set; }

    public string Test { get; set; }

    public string Status { get; set; }

    public string Detail { get; set; }

    public AssumptionCheck() { }
}

/// <summary>
/// Added-variable plot data: XResiduals and YResiduals are paired by observation index and must
/// have the same length.
/// </summary>
public class PartialRegressionData
{
    public string PredictorName { get; set; }

    public double[] XResiduals { get; set; }

    public double[] YResiduals { get; set; }

    public PartialRegressionData() { }
}

/// <summary>
/// Comparison of the full model against the model with DroppedPredictor removed, using both the
/// F-test and the likelihood-ratio test; the Delta values are full minus reduced.
/// </summary>
public class NestedModelTestEntry
{
    public string DroppedPredictor { get; set; }

    public double FStat { get; set; }

    public int Df1 { get; set; }

    public int Df2 { get; set; }

    public double FPValue { get; set; }

    public double LRT { get; set; }

    public double LRTPValue { get; set; }

    public double DeltaR2 { get; set; }

    public double DeltaAIC { get; set; }

    public NestedModelTestEntry() { }
}
