/*
 * Option types for the power-analysis tool: the quantity to solve for, which of fifty test
 * families the calculation targets, and an optional hook that checks a result by simulation. The
 * hook speaks in Monte Carlo types, taking a MonteCarloParameter and returning a MonteCarloResult,
 * so the MonteCarlo namespace is imported here. Defaults are SampleSize and TwoSampleT.
 */
using System.ComponentModel.DataAnnotations;
using Dortetro.Analysis.MonteCarlo;

namespace Dortetro.Analysis.PowerAnalysis;

/// <summary>
/// Picks the one quantity computed from the others; SampleSize is value 0 and so the default.
/// </summary>
public enum PowerSolveFor
{
    [Display(Name = "Sample Size (n)")] SampleSize,
    [Display(Name = "Power (1−β)")] Power,
    [Display(Name = "Effect Size")] EffectSize,
    [Display(Name = "Criterion (α)")] Criterion,
    [Display(Name = "Compromise (β/α ratio)")] Compromise
}

/// <summary>
/// Statistical test the power analysis is computed for.
/// </summary>
public enum PowerTestType
{
    /// <summary>
    /// Values run from 0 to 49 in declaration order. TwoSampleT and PairedT share values 0 and 1
    /// with SimTestType, but OneWayAnova is 3 here while OneWayANOVA is 2 there, so mapping between
    /// the two enums has to go by member, not by integer cast.
    /// </summary>
    [Display(Name = "Two-Sample t-Test")] TwoSampleT,
    [Display(Name = "Paired t-Test")] PairedT,
    [Display(Name = "One-Sample t-Test")] OneSampleT,
    [Display(Name = "One-Way ANOVA")] OneWayAnova,
    [Display(Name = "Repeated Measures ANOVA")] RepeatedMeasuresAnova,
    [Display(Name = "Linear Regression (R²)")] Regression,
    [Display(Name = "Logistic Regression")] LogisticRegression,
    [Display(Name = "Chi-Squared Test")] ChiSquared,
    [Display(Name = "Correlation")] Correlation,
    [Display(Name = "Survival (Log-Rank)")] SurvivalLogRank,
    [Display(Name = "McNemar Test")] McNemar,
    [Display(Name = "Equivalence (TOST)")] Equivalence,
    [Display(Name = "Proportion Test (Cohen's h)")] ProportionTest,
    [Display(Name = "Poisson Rate Test")] PoissonRate,
    [Display(Name = "ICC Reliability")] ICC,
    [Display(Name = "Non-Inferiority / Superiority")] NonInferiority,
    [Display(Name = "Crossover Design")] Crossover,
    [Display(Name = "Wilcoxon signed-rank (matched pairs)")] WilcoxonSignedRankPaired,
    [Display(Name = "Wilcoxon signed-rank (one sample)")] WilcoxonSignedRankOneSample,
    [Display(Name = "Wilcoxon-Mann-Whitney (two groups)")] WilcoxonMannWhitney,
    [Display(Name = "Point biserial correlation")] PointBiserialCorrelation,
    [Display(Name = "Linear bivariate regression: slope")] LinearBivariateSlope,
    [Display(Name = "Linear bivariate regression: two group intercepts")] LinearBivariateTwoGroupIntercepts,
    [Display(Name = "Linear bivariate regression: two group slopes")] LinearBivariateTwoGroupSlopes,
    [Display(Name = "Multiple regression: single coefficient")] MultipleRegressionCoefficient,
    [Display(Name = "Generic t test")] GenericTTest,
    [Display(Name = "Two-Way ANOVA")] TwoWayAnova,
    [Display(Name = "RM ANOVA: within factors")] AnovaRepeatedMeasuresWithin,
    [Display(Name = "RM ANOVA: between factors")] AnovaRepeatedMeasuresBetween,
    [Display(Name = "RM ANOVA: within-between interaction")] AnovaRepeatedMeasuresInteraction,
    [Display(Name = "Multiple regression: R² increase")] MultipleRegressionR2Increase,
    [Display(Name = "Multiple regression: R² deviation from zero")] MultipleRegressionR2Deviation,
    [Display(Name = "MANOVA: global effects")] MultivariateManova,
    [Display(Name = "ANCOVA: fixed effects")] CovarianceAncova,
    [Display(Name = "Chi² goodness of fit")] ChiSquaredGoodnessOfFit,
    [Display(Name = "Variance: one sample")] ChiSquaredVariance,
    [Display(Name = "Variance: two samples")] ChiSquaredTwoSampleVariance,
    [Display(Name = "Generic chi² test")] GenericChiSquared,
    [Display(Name = "Proportion: one sample")] ProportionOneSample,
    [Display(Name = "Proportion: two independent samples")] ProportionTwoSamples,
    [Display(Name = "Correlation: two independent Pearson r's")] CoefficientOfCorrelation,
    [Display(Name = "Logistic regression: coefficient")] LogisticRegressionCoefficient,
    [Display(Name = "Poisson regression: coefficient")] PoissonRegressionCoefficient,
    [Display(Name = "Generic z test")] GenericZTest,
    [Display(Name = "Binomial: one sample")] BinomialOneSample,
    [Display(Name = "Multinomial: goodness of fit")] MultinomialGoodnessOfFit,
    [Display(Name = "Sign test")] SignTest,
    [Display(Name = "Tetrachoric Correlation")] TetrachoricCorrelation,
    [Display(Name = "Dependent Correlations (Steiger's Z)")] DependentCorrelations,
    /// <summary>
    /// A member appended after this one keeps every existing value unchanged; inserting anywhere
    /// above shifts all later values by one.
    /// </summary>
    [Display(Name = "Multiple Regression: random model (exact)")] MultipleRegressionRandomModel,
}

/// <summary>
/// Optional simulation-based cross-check for Power Analysis.
/// </summary>
public interface IPowerSimulationValidator
{
    /// <summary>
    /// Takes one Monte Carlo parameter set and returns its simulated result; building that
    /// parameter from the power-analysis inputs is up to the caller.
    /// </summary>
    MonteCarloResult Validate(MonteCarloParameter parameter);
}
