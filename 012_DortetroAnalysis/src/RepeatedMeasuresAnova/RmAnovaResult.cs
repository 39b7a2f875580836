/*
 * Holds the output of a repeated-measures ANOVA with one within-subject factor and an optional
 * between-subject factor, together with the small row types its tables use. The properties cover
 * univariate effect tables, sphericity corrections, multivariate tests, Friedman tests, post hoc
 * results, effect sizes, power, REML estimates and generated script text. None of the types
 * compute anything, apart from HasBetweenFactor. Defaults mark what has not been filled: most
 * p-values start at 1 and epsilons at 1.0, while many optional statistics start at NaN.
 * Collections are either initialized empty or left null.
 */
using System.Text.Json.Serialization;
using Dortetro.Main.Interfaces;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.MultipleComparisons;

namespace Dortetro.Analysis.RepeatedMeasuresAnova;

/// <summary>
/// Every property is freely settable without validation, so consistency between related values such
/// as SS, df, MS and F depends entirely on the code that fills the object.
/// </summary>
public class RmAnovaResult : IAnalysisResult
{
    public string WithinFactorName { get; set; }
    /// <summary>
    /// HasBetweenFactor is derived from this name, so null or empty means a within-only design.
    /// </summary>
    public string BetweenFactorName { get; set; }

    public double SSBetween { get; set; }
    public int DfBetween { get; set; }
    public double MSBetween { get; set; }
    public double FBetween { get; set; }

    public double SSSubjectsWithinGroups { get; set; }
    public int DfSubjectsWithinGroups { get; set; }
    public double MSSubjectsWithinGroups { get; set; }

    public double SSWithin { get; set; }
    public int DfWithin { get; set; }
    public double MSWithin { get; set; }
    public double FWithin { get; set; }

    public double SSInteraction { get; set; }
    public int DfInteraction { get; set; }
    public double MSInteraction { get; set; }
    public double FInteraction { get; set; }

    /// <summary>
    /// These p-values default to 1 instead of 0 or NaN, so an effect that is never assigned reads
    /// as non-significant.
    /// </summary>
    public double PValueBetween { get; set; } = 1;
    public double PValueWithin { get; set; } = 1;
    public double PValueInteraction { get; set; } = 1;

    /// <summary>
    /// Each effect carries both a partial and a generalized eta-squared; they default to 0 like the
    /// other effect-table numbers.
    /// </summary>
    public double PartialEtaSqWithin { get; set; }
    public double GenEtaSqWithin { get; set; }

    public double PartialEtaSqBetween { get; set; }
    public double GenEtaSqBetween { get; set; }

    public double PartialEtaSqInteraction { get; set; }
    public double GenEtaSqInteraction { get; set; }

    public double SSWithinError { get; set; }
    public int DfWithinError { get; set; }
    public double MSWithinError { get; set; }

    public double SSTotal { get; set; }
    public int DfTotal { get; set; }

    public bool SphericityViolated { get; set; }

    /// <summary>
    /// These integer df accompany the top-level multivariate statistics below, which default to NaN
    /// rather than to 0.
    /// </summary>
    public int PillaisDf1 { get; set; }
    public int PillaisDf2 { get; set; }
    public int WilksDf1 { get; set; }
    public int WilksDf2 { get; set; }
    public int HotellingsDf1 { get; set; }
    public int HotellingsDf2 { get; set; }
    public int RoysDf1 { get; set; }
    public int RoysDf2 { get; set; }

    /// <summary>
    /// An epsilon of 1.0 leaves degrees of freedom unchanged, so the defaults amount to assuming
    /// sphericity.
    /// </summary>
    public double Epsilon_GG { get; set; } = 1.0;
    public double Epsilon_HF { get; set; } = 1.0;
    public double Epsilon_LB { get; set; } = 1.0;

    /// <summary>
    /// The corrected within and interaction p-values default to 1.0, matching the uncorrected ones.
    /// </summary>
    public double PValueWithin_GG { get; set; } = 1.0;
    public double PValueWithin_HF { get; set; } = 1.0;
    public double PValueWithin_LB { get; set; } = 1.0;

    public double PValueInteraction_GG { get; set; } = 1.0;
    public double PValueInteraction_HF { get; set; } = 1.0;
    public double PValueInteraction_LB { get; set; } = 1.0;

    /// <summary>
    /// W defaults to 1, the value it takes under perfect sphericity, with a p-value of 1.
    /// </summary>
    public double MauchlyW { get; set; } = 1.0;
    public double MauchlyPValue { get; set; } = 1.0;

    /// <summary>
    /// These top-level multivariate values default to NaN, unlike MultivariateTestStats, whose
    /// statistics start at 0 and p-values at 1.
    /// </summary>
    public double PillaisTrace { get; set; } = double.NaN;
    public double PillaisF { get; set; } = double.NaN;
    public double PillaisPValue { get; set; } = double.NaN;

    public double WilksLambda { get; set; } = double.NaN;
    public double WilksF { get; set; } = double.NaN;
    public double WilksPValue { get; set; } = double.NaN;

    public double HotellingsT2 { get; set; } = double.NaN;
    public double HotellingsF { get; set; } = double.NaN;
    public double HotellingsPValue { get; set; } = double.NaN;

    public double RoysLargestRoot { get; set; } = double.NaN;
    public double RoysF { get; set; } = double.NaN;
    public double RoysPValue { get; set; } = double.NaN;

    /// <summary>
    /// The per-effect multivariate results stay null until assigned.
    /// </summary>
    public MultivariateTestStats BetweenMultivariate { get; set; }
    public MultivariateTestStats InteractionMultivariate { get; set; }

    /// <summary>
    /// The string keys of both dictionaries use whatever format the filling code chooses; nothing
    /// here ties the two together.
    /// </summary>
    public Dictionary<string, double> CellMeans { get; set; } = new();
    public Dictionary<string, int> CellCounts { get; set; } = new();

    public double GrandMean { get; set; }
    /// <summary>
    /// These level and subject lists start empty rather than null.
    /// </summary>
    public List<string> WithinLevels { get; set; } = new();
    public List<string> BetweenLevels { get; set; } = new();
    public List<string> Subjects { get; set; } = new();

    /// <summary>
    /// The Friedman statistics default to NaN and the df to 0, while the pairwise list stays null
    /// until set.
    /// </summary>
    public double FriedmanChi2 { get; set; } = double.NaN;
    public double FriedmanPValue { get; set; } = double.NaN;
    public double KendallW { get; set; } = double.NaN;
    public int FriedmanDf { get; set; }
    public List<FriedmanPairwise> FriedmanPairwiseTests { get; set; }

    /// <summary>
    /// PostHocResults starts as an empty dictionary keyed by PostHocKey, whereas the other post hoc
    /// containers in this group remain null until assigned.
    /// </summary>
    public Dictionary<PostHocKey, PostHocTable> PostHocResults { get; set; } = new();
    public TukeyTestResult TukeyTestResult { get; set; }
    public DunnsTestResult DunnsTestResult { get; set; }
    public List<PairedComparisonEntry> PairedComparisons { get; set; }
    public List<TrendContrastEntry> TrendContrasts { get; set; }
    public List<SimpleEffectEntry> SimpleEffects { get; set; }
    public List<EMMEntry> EstimatedMarginalMeans { get; set; }

    /// <summary>
    /// The raw subject-by-condition matrix and the per-subject group labels are excluded from JSON
    /// output, whereas Residuals and Outliers below are serialized.
    /// </summary>
    [JsonIgnore]
    public double[,] SubjectDataMatrix { get; set; }
    [JsonIgnore]
    public string[] SubjectBetweenGroups { get; set; }
    public double[] Residuals { get; set; }
    public List<OutlierEntry> Outliers { get; set; }

    public Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestResult NormalDistributionTestResult { get; set; }
    public Dortetro.Analysis.VarianceTests.VarianceTestResult VarianceTestResult { get; set; }

    /// <summary>
    /// The interval bounds stay NaN until computed, one pair for each effect.
    /// </summary>
    public double EtaSqCIWithinLower { get; set; } = double.NaN;
    public double EtaSqCIWithinUpper { get; set; } = double.NaN;
    public double EtaSqCIBetweenLower { get; set; } = double.NaN;
    public double EtaSqCIBetweenUpper { get; set; } = double.NaN;
    public double EtaSqCIInteractionLower { get; set; } = double.NaN;
    public double EtaSqCIInteractionUpper { get; set; } = double.NaN;

    /// <summary>
    /// Power, minimum detectable effect and Bayes factor are each given per effect and default to
    /// NaN.
    /// </summary>
    public double PostHocPowerWithin { get; set; } = double.NaN;
    public double PostHocPowerBetween { get; set; } = double.NaN;
    public double PostHocPowerInteraction { get; set; } = double.NaN;

    public double MDEWithin { get; set; } = double.NaN;
    public double MDEBetween { get; set; } = double.NaN;
    public double MDEInteraction { get; set; } = double.NaN;
    public double BayesFactorWithin { get; set; } = double.NaN;
    public double BayesFactorBetween { get; set; } = double.NaN;
    public double BayesFactorInteraction { get; set; } = double.NaN;

    /// <summary>
    /// Permutation p-values exist only for the within and interaction effects; PermutationCount
    /// starts at 0.
    /// </summary>
    public int PermutationCount { get; set; }
    public double PermutationPValueWithin { get; set; } = double.NaN;
    public double PermutationPValueInteraction { get; set; } = double.NaN;

    public GamesHowellTestResult GamesHowellBetween { get; set; }
    public List<Dortetro.Analysis.OneWayAnova.ContrastResult> ContrastResults { get; set; }

    /// <summary>
    /// The warnings list and the assumption summary start empty; each summary tuple names an
    /// assumption, its test result and the decision taken.
    /// </summary>
    public List<string> ValidationWarnings { get; set; } = new();
    public List<(string Assumption, string Result, string Decision)> AssumptionSummary { get; set; } = new();
    public string RCode { get; set; }
    public string PythonCode { get; set; }
    public string SphericityAutoDecision { get; set; }

    public double[,] ObservedCovarianceMatrix { get; set; }

    public string[] CovarianceLabels { get; set; }

    /// <summary>
    /// The REML block keeps full and reduced −2 log-likelihoods alongside a chi-square, its df and
    /// p-value. Its df are doubles, unlike the int df elsewhere, so fractional values survive.
    /// </summary>
    public double REML_SubjectVariance { get; set; } = double.NaN;
    public double REML_ResidualVariance { get; set; } = double.NaN;
    public double REML_SubjectSD { get; set; } = double.NaN;
    public double REML_ResidualSD { get; set; } = double.NaN;
    public double REML_Neg2LogLik { get; set; } = double.NaN;
    public double REML_Neg2LogLik_Reduced { get; set; } = double.NaN;
    public double REML_MatchingChi2 { get; set; } = double.NaN;
    public double REML_MatchingDf { get; set; } = double.NaN;
    public double REML_MatchingPValue { get; set; } = double.NaN;
    public double REML_FWithin { get; set; } = double.NaN;
    public double REML_PValueWithin { get; set; } = double.NaN;
    public double REML_PValueWithin_GG { get; set; } = double.NaN;
    public double REML_DfNumerator { get; set; } = double.NaN;
    public double REML_DfDenominator { get; set; } = double.NaN;
    public double REML_DfNumerator_GG { get; set; } = double.NaN;
    public double REML_DfDenominator_GG { get; set; } = double.NaN;

    /// <summary>
    /// ICCType defaults to an empty string, while the numeric fields default to NaN.
    /// </summary>
    public double ICC { get; set; } = double.NaN;
    public double ICCCILower { get; set; } = double.NaN;
    public double ICCCIUpper { get; set; } = double.NaN;
    public string ICCType { get; set; } = "";

    public double PartialOmegaSqWithin { get; set; } = double.NaN;
    public double OmegaSquaredWithinCILower { get; set; } = double.NaN;
    public double OmegaSquaredWithinCIUpper { get; set; } = double.NaN;

    /// <summary>
    /// Both lists hold unnamed tuples of two strings and two doubles, and their meaning is set by
    /// whatever code fills them.
    /// </summary>
    public List<(string, string, double, double)> DurbinConoverResults { get; set; }
    public List<(string, string, double, double)> BayesianPairwiseResults { get; set; }

    /// <summary>
    /// This value is computed from BetweenFactorName on every read and has no setter.
    /// </summary>
    public bool HasBetweenFactor => !string.IsNullOrEmpty(BetweenFactorName);

    /// <summary>
    /// Defaults to RepeatedMeasuresAnova, so a new instance already reports its analysis type.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.RepeatedMeasuresAnova;
}

/// <summary>
/// Holds one row per pair of within levels, with several p-values side by side. The Holm–Šídák and
/// pooled fields default to NaN, while the others default to 0.
/// </summary>
public class PairedComparisonEntry
{
    public string Level1 { get; set; }
    public string Level2 { get; set; }
    public double MeanDiff { get; set; }
    public double SD { get; set; }
    public double TStatistic { get; set; }
    public int Df { get; set; }
    public double PValue { get; set; }
    public double PValueBonf { get; set; }
    public double PValueTukey { get; set; }
    public int DfPooled { get; set; }
    public double CohensD { get; set; }
    public bool Significant { get; set; }
    public double PValueHolmSidak { get; set; } = double.NaN;
    public double TStatisticPooled { get; set; } = double.NaN;
    public double PValuePooled { get; set; } = double.NaN;
}

/// <summary>
/// Holds one row per trend; the estimate, SE and F sit beside effect size and a significance flag.
/// </summary>
public class TrendContrastEntry
{
    public string TrendName { get; set; }
    public double Estimate { get; set; }
    public double SE { get; set; }
    public double FStatistic { get; set; }
    public int Df1 { get; set; }
    public int Df2 { get; set; }
    public double PValue { get; set; }
    public double PartialEtaSquared { get; set; }
    public bool Significant { get; set; }
}

/// <summary>
/// Holds one row per pair of conditions in the Friedman follow-up, carrying both raw and
/// Holm-adjusted p-values.
/// </summary>
public class FriedmanPairwise
{
    public string Group1 { get; set; }
    public string Group2 { get; set; }
    public double MeanRankDiff { get; set; }
    public double TestStat { get; set; }
    public double PValue { get; set; }
    public double PValueHolm { get; set; }
    public bool Significant { get; set; }
}

/// <summary>
/// Bundles the four multivariate tests for one effect, as filled by ComputeMultivariateStats. The
/// p-values default to 1, so a test that gets skipped for degenerate df reads as non-significant.
/// </summary>
public class MultivariateTestStats
{
    public double Pillai { get; set; }
    public double PillaiF { get; set; }
    public int PillaiDf1 { get; set; }
    public int PillaiDf2 { get; set; }
    public double PillaiP { get; set; } = 1;
    public double Wilks { get; set; }
    public double WilksF { get; set; }
    public int WilksDf1 { get; set; }
    public int WilksDf2 { get; set; }
    public double WilksP { get; set; } = 1;
    public double Hotelling { get; set; }
    public double HotellingF { get; set; }
    public int HotellingDf1 { get; set; }
    public int HotellingDf2 { get; set; }
    public double HotellingP { get; set; } = 1;
    public double Roy { get; set; }
    public double RoyF { get; set; }
    public int RoyDf1 { get; set; }
    public int RoyDf2 { get; set; }
    public double RoyP { get; set; } = 1;
}

/// <summary>
/// Pairs a result with a mode string; it has the same shape as RmDiagContext.
/// </summary>
public class RmAnovaPlotContext
{
    public RmAnovaResult Result { get; set; }
    public string Mode { get; set; }
}

public class RmDiagContext
{
    public RmAnovaResult Result { get; set; }
    public string Mode { get; set; }
}

/// <summary>
/// Holds one observation flagged as an outlier, with its raw value, its residual and its
/// studentized residual.
/// </summary>
public class OutlierEntry
{
    public string Subject { get; set; }
    public string Condition { get; set; }
    public string Group { get; set; }
    public double Value { get; set; }
    public double Residual { get; set; }
    public double StudentizedResidual { get; set; }
}

/// <summary>
/// Holds the within-subject effect tested inside one level of the between factor.
/// </summary>
public class SimpleEffectEntry
{
    public string GroupLevel { get; set; }
    public double SS { get; set; }
    public int Df { get; set; }
    public double MS { get; set; }
    public double FStatistic { get; set; }
    public int DfError { get; set; }
    public double PValue { get; set; }
    public double PartialEtaSq { get; set; }
    public bool Significant { get; set; }
}

/// <summary>
/// Holds one estimated marginal mean for a cell, with its SE, confidence interval and cell size.
/// </summary>
public class EMMEntry
{
    public string WithinLevel { get; set; }
    public string BetweenLevel { get; set; }
    public double Mean { get; set; }
    public double SE { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    public int N { get; set; }
}
