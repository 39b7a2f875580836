/*
 * Enumerations naming the application's analyses at two levels: AnalysisGroups for the top-level
 * category, one type enum per group, and the flat AllAnalysisTypes catalogue, plus HypothesisType.
 * Display attributes supply the names users see, and Browsable and Obsolete mark retired members.
 * Members without an explicit value count up from the previous member, so each enum's integers
 * depend on declaration order. The group enums and AllAnalysisTypes give the same analysis
 * different numbers.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Dortetro.Analysis.Enums;

public enum AnalysisGroups
{
    GroupComparisons,
    SimpleRegression,
    Multivariate,
    DescriptiveStatistics,
    /// <summary>
    /// Value 4 is skipped, so SurvivalAnalysis is 5 and the next two members follow as 6 and 7; no
    /// member here has value 4.
    /// </summary>
    SurvivalAnalysis = 5,

    ContingencyAnalysis,

    Other
}

/// <summary>
/// TTest is 0 here but 2 in AllAnalysisTypes, so a group-specific value cannot be turned into the
/// flat enum by a plain integer cast.
/// </summary>
public enum GroupComparisonAnalysisTypes
{
    [Display(Name = "T-Test and alternatives")]
    TTest,

    [Display(Name = "One-Way Anova")]
    OneWayAnova,

    [Display(Name = "Multi-Factorial Anova")]
    MultiFactorialAnova,

    [Display(Name = "Repeated Measures ANOVA")]
    RepeatedMeasuresAnova,

    [Display(Name = "Multiple t-Tests (one per row)")]
    MultipleTTests,

    [Display(Name = "Nested t-Test")] NestedTTest,

    [Display(Name = "Nested One-Way ANOVA")] NestedOneWayAnova
}

public enum MultivariateAnalysisTypes
{
    [Display(Name = "K-Means Clustering")]
    KMeansClustering,

    [Display(Name = "Hierarchical Clustering")]
    HierarchicalClustering,

    [Display(Name = "Principal Component Analysis")]
    PCA
}

public enum RegressionTypes
{
    [Display(Name = "Linear Regression")]
    LinearRegression,

    [Display(Name = "Non Linear Regression")]
    NonLinearRegression,

    [Display(Name = "Polynomial Regression")]
    PolynomialRegression,

    [Display(Name = "Linear Mixed Model")]
    LinearMixedModel,

    [Display(Name = "Logistic Regression")]
    LogisticRegression,

    [Display(Name = "Poisson Regression")]
    PoissonRegression,

    /// <summary>
    /// Browsable(false) hides it from component-model browsing, and Obsolete makes the compiler
    /// warn on any new reference to it; it still holds value 6.
    /// </summary>
    [Browsable(false), Obsolete("Merged into LogisticRegression")]
    MultinomialLogisticRegression
}

public enum DescriptiveTypes
{
    DescriptiveStatistics,

    [Display(Name = "Fraction of Total")] FractionOfTotal
}

public enum SurvivalAnalysisTypes
{
    [Display(Name = "Kaplan-Meier")]
    KaplanMeier
}

public enum ContingencyAnalysisTypes
{
    [Display(Name = "Chi-Squared / Fisher's Exact")]
    ChiSquaredFisher
}

public enum OtherAnalysisTypes
{
    [Display(Name = "Outlier Test")]
    GrubbsOutlierTest,

    [Display(Name = "Power Analysis")]
    PowerAnalysis,

    [Display(Name = "Bland-Altman Analysis")]
    BlandAltman,

    [Display(Name = "Area Under Curve (AUC)")]
    AUC,

    [Display(Name = "Monte Carlo Simulation")]
    MonteCarloSimulation,

    [Display(Name = "ROC Curve")] ROCCurve
}

/// <summary>
/// NonlinearRegression here is cased differently from NonLinearRegression in RegressionTypes, so
/// converting between the two by name needs a case-insensitive match.
/// </summary>
public enum AllAnalysisTypes
{
    [Display(Name = "Linear Regression")] LinearRegression,

    [Display(Name = "Non Linear Regression")]
    NonlinearRegression,

    [Display(Name = "T-Test and alternatives")]
    TTest,

    [Display(Name = "One-Way Anova")]
    OneWayAnova,

    [Display(Name = "Multi-Factorial Anova")]
    MultiFactorialAnova,

    [Display(Name = "Descriptive Statistics")]
    DescriptiveStatistics,

    /// <summary>
    /// Pinned to 7, which leaves 6 unused; the members below count up from here, for example
    /// SurvivalAnalysis is 8 and AlignedRankTransformAnova is 31.
    /// </summary>
    [Display(Name = "Polynomial Regression")]
    PolynomialRegression = 7,

    [Display(Name = "Survival Analysis")] SurvivalAnalysis,

    [Display(Name = "Contingency Analysis")]
    ContingencyAnalysis,

    [Display(Name = "K-Means Clustering")] KMeansClustering,

    [Display(Name = "Hierarchical Clustering")]
    HierarchicalClustering,

    [Display(Name = "Outlier Test")]
    GrubbsOutlierTest,

    [Display(Name = "Linear Mixed Model")] LinearMixedModel,

    [Display(Name = "Repeated Measures ANOVA")]
    RepeatedMeasuresAnova,

    [Display(Name = "Logistic Regression")]
    LogisticRegression,

    [Display(Name = "Poisson Regression")] PoissonRegression,

    [Display(Name = "Principal Component Analysis")]
    PCA ,

    [Display(Name = "Power Analysis")] PowerAnalysis,

    [Display(Name = "Multinomial Logistic Regression")]
    MultinomialLogisticRegression,

    [Display(Name = "Bland-Altman Analysis")]
    BlandAltman,

    [Display(Name = "Area Under Curve (AUC)")]
    AUC,

    /// <summary>
    /// Obsolete and without a Display name, but it keeps value 22; removing it would renumber the
    /// nine members after it.
    /// </summary>
    [Obsolete("Use GrubbsOutlierTest with Method=ROUT")] ROUTOutlier,

    [Display(Name = "Multiple t-Tests")] MultipleTTests,

    [Display(Name = "Nested t-Test")] NestedTTest,

    [Display(Name = "Monte Carlo Simulation")]
    MonteCarloSimulation,

    [Display(Name = "Friedman Test")] FriedmanTest,

    [Display(Name = "Nested One-Way ANOVA")]
    NestedOneWayAnova,

    [Display(Name = "ROC Curve")] ROCCurve,

    [Display(Name = "Fraction of Total")]
    FractionOfTotal,

    [Display(Name = "One-Sample Analysis")]
    OneSampleAnalysis,

    [Display(Name = "ART-ANOVA (Aligned Rank Transform)")]
    AlignedRankTransformAnova
}

/// <summary>
/// OneTailed is value 0, so a HypothesisType field left at its default means one-tailed.
/// </summary>
public enum HypothesisType
{
    OneTailed,
    TwoTailed
}
