using Dortetro.Analysis.Enums;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.VarianceTests;
using Dortetro.Main.Interfaces;
using System.Collections.Concurrent;

namespace Dortetro.Analysis.TwoWayAnova;

/// <summary>
/// Holds every output of a factorial ANOVA run. The scalar blocks, cell dictionaries and post-hoc
/// lists are all mutable and default to empty or null, so readers must tolerate entries that were
/// never filled.
/// </summary>
public class TwoWayAnovaResult : IAnalysisResult
{
    // ----- SSE-level scalars required by extensions -----
    public double SSE { get; set; }
    /// <summary>
    /// Error degrees of freedom. With MSE this is the denominator shared by F-tests, simple effects
    /// and post-hoc standard errors.
    /// </summary>
    public int DfE { get; set; }
    public double MSE { get; set; }

    // ----- Subject effects and within-subject tables -----
    public double SSSubjectBetween { get; set; }
    /// <summary>
    /// Between-subjects degrees of freedom, held separately from DfE so subject variation can be
    /// kept apart from the residual.
    /// </summary>
    public int DfSubjectBetween { get; set; }
    public double MSSubjectBetween { get; set; }

    // ----- Total -----
    public double SST { get; set; }
    /// <summary>
    /// Total degrees of freedom, normally N − 1 over all observations.
    /// </summary>
    public int DfT { get; set; }


    // ----- Model summary -----
    public double RSquared { get; set; }
    /// <summary>
    /// Adjusted R² penalises model terms, so it can fall below zero when the effects explain
    /// little.
    /// </summary>
    public double AdjustedRSquared { get; set; }

    // ----- Data for assumption checks -----
    public double GrandMean { get; set; }
    /// <summary>
    /// Parallel arrays: index i in Residuals, FittedValues, StudentizedResiduals, Leverage and
    /// CooksDistance refers to the same observation.
    /// </summary>
    public double[] Residuals { get; set; }
    public double[] FittedValues { get; set; }
    public double[] StudentizedResiduals { get; set; }
    public double[] Leverage { get; set; }
    public double[] CooksDistance { get; set; }
    public int NOutliers { get; set; }

    // ---- cell-level data ----
    public Dictionary<string, int> CellCounts { get; set; } = new();
    public Dictionary<string, double> CellSDs { get; set; } = new();
    /// <summary>
    /// The Marginal* dictionaries share keys, so a level's mean, SD and count come from matching
    /// entries.
    /// </summary>
    public Dictionary<string, double> MarginalMeans { get; set; } = new();
    public Dictionary<string, double> MarginalSDs { get; set; } = new();
    public Dictionary<string, int> MarginalCounts { get; set; } = new();

    // ----- Assumption checks -----
    public NormalDistributionTestResult NormalDistributionTestResult { get; set; }
    public VarianceTestResult VarianceTestResult { get; set; }

    // ----- Post-hoc results -----
    public TukeyTestResult TukeyTestResult { get; set; }
    public DunnettsTestResult DunnetsTestResult { get; set; }
    public DunnsTestResult DunnsTestResult { get; set; }
    public List<SimpleEffectResult> SimpleEffects { get; set; }
    public List<CellComparisonEntry> CellComparisons { get; set; }
    public List<ANOMEntry> ANOMResults { get; set; }
    public List<InteractionContrastEntry> InteractionContrasts { get; set; }

    // ----- Type I SS -----
    public Dictionary<string, double> TypeISS { get; set; }

    // ----- Type II SS -----
    public Dictionary<string, double> TypeIISS { get; set; }

    // ----- Contrast analysis -----
    public List<ContrastResult> ContrastResults { get; set; }
    /// <summary>
    /// Number of permutations behind PermutationPValues. The resolution of those p-values depends
    /// on this count.
    /// </summary>
    public int PermutationCount { get; set; }
    public List<(string ModelName, double AIC, double BIC)> ModelComparisonAIC { get; set; }
    /// <summary>
    /// Rank-based results: epsilon squared is the effect size for each H statistic.
    /// </summary>
    public List<(string Effect, double H, double Df, double PValue, double EpsilonSq)> ScheirerRayHareResults { get; set; }
    /// <summary>
    /// Aligned-rank-transform F tests, with their own denominator df per effect.
    /// </summary>
    public List<(string Effect, double FR, double Df, double DenominatorDf, double PValue, double PartialEtaSq)> ARTResults { get; set; }
    public List<(string Test, double FStatistic, double NumDf, double DenDf, double PValue, double PartialEtaSq)> MultivariateTests { get; set; }
    public List<(string Effect, double VarianceComponent, double PercentOfTotal)> VarianceComponents { get; set; }
    /// <summary>
    /// Script text that reproduces the analysis outside the application. It is stored as a string
    /// and not executed here.
    /// </summary>
    public string RCode { get; set; }
    public string PythonCode { get; set; }

    // ----- Multi-factorial effects-first representation -----
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.MultiFactorialAnova;

    /// <summary>Factor names in order of addition (first = outermost row partition).</summary>
    public List<string> FactorNames { get; set; } = [];

    /// <summary>Ordered level labels for each factor.</summary>
    public List<List<string>> FactorLevels { get; set; } = [];

    /// <summary>All main effects and interactions with SS, df, η², etc.</summary>
    public List<AnovaEffect> Effects { get; set; } = [];

    /// <summary>
    /// Cell means keyed "level0|level1|..." for every combination of factor level indices.
    /// </summary>
    public Dictionary<string, double> CellMeans { get; set; } = [];

    /// <summary>Per-factor Tukey result, keyed by factor name.</summary>
    public Dictionary<string, TukeyTestResult> PerFactorTukey { get; set; } = [];

    /// <summary>Per-factor Games-Howell result, keyed by factor name.</summary>
    public Dictionary<string, GamesHowellTestResult> PerFactorGamesHowell { get; set; } = [];

    /// <summary>Estimated marginal means per factor, keyed by factor name.</summary>
    public Dictionary<string, List<EMMEntry>> EstimatedMarginalMeans { get; set; } = [];

    /// <summary>Pairwise contrasts of estimated marginal means, keyed by factor name.</summary>
    public Dictionary<string, List<EMMContrastEntry>> EMMContrasts { get; set; } = [];

    /// <summary>Per-factor Dunnett result, keyed by factor name.</summary>
    public Dictionary<string, DunnettsTestResult> PerFactorDunnett { get; set; } = [];

    /// <summary>One post-hoc table per (effect-name × method).</summary>
    public Dictionary<PostHocKey, PostHocTable> PostHocResults { get; set; } = [];

    /// <summary>
    /// Cell means (and SE / n) for each effect term.
    /// Outer key: effect name ("Chemistry", "Fertilizer", "Chemistry:Fertilizer", …).
    /// Inner key: cell label for that effect ("Level 1", "Level 1 : Basic", …).
    /// Value: (mean, SE, n).
    /// </summary>
    public Dictionary<EffectId, Dictionary<string, (double Mean, double SE, int N)>> EffectCellMeans { get; set; } = new();

    /// <summary>Per-factor Fisher LSD result (ignores multiplicity). Keyed by factor name.</summary>
    public Dictionary<string, FisherLSDTestResult> PerFactorFisherLSD { get; set; } = [];

    /// <summary>
    /// Two One-Sided Tests (TOST) equivalence results for group pairs.
    /// Keyed by factor name.
    /// </summary>
    public Dictionary<string, List<EquivalenceTestEntry>> EquivalenceTestResults { get; set; } = [];

    /// <summary>BF₁₀ per effect term, keyed by effect name.</summary>
    public Dictionary<string, double> BayesFactors { get; set; } = [];

    /// <summary>Permutation p-values per effect name.</summary>
    public Dictionary<string, double> PermutationPValues { get; set; } = [];

    /// <summary>Human-readable validation warnings.</summary>
    public List<string> ValidationWarnings { get; set; } = [];

    /// <summary>One row per assumption test: (testName, conclusion, details).</summary>
    public List<(string TestName, string Conclusion, string Details)> AssumptionSummary { get; set; } = [];

    /// <summary>
    /// Compact letter display per post-hoc method per factor.
    /// Outer key: factor name (e.g. "Fertilizer" or the single factor name).
    /// Inner key: method tag ("Tukey", "Games-Howell", …).
    /// Value: dict of group label → CLD letter string (e.g. "a", "ab", "b").
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> CLDPerFactor { get; set; } = [];
}
/// <summary>
/// One simple-effect test: TestedFactor is compared within a single FixedLevel of FixedFactor.
/// </summary>
public class SimpleEffectResult
{
    public string FixedFactor { get; set; }      
    public string FixedLevel { get; set; }      
    public string TestedFactor { get; set; }     
    public double F { get; set; }
    /// <summary>
    /// Numerator df. Df2 is the error df used for that F.
    /// </summary>
    public int Df1 { get; set; }                
    public int Df2 { get; set; }                
    public double PValue { get; set; }
    public double PartialEtaSquared { get; set; }
}
/// <summary>
/// Estimated marginal mean for one factor level. CILower and CIUpper bracket Mean using SE.
/// </summary>
public class EMMEntry
{
    public string Level { get; set; }
    public double Mean { get; set; }
    public double SE { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    public int N { get; set; }
}
/// <summary>
/// Difference between two marginal means, Estimate = mean(Level1) − mean(Level2).
/// </summary>
public class EMMContrastEntry
{
    public string Level1 { get; set; }
    public string Level2 { get; set; }
    public double Estimate { get; set; }
    public double SE { get; set; }
    public double TStatistic { get; set; }
    public double PValue { get; set; }
    public bool Significant { get; set; }
}
/// <summary>
/// 2×2 interaction contrast built from two levels of each of two factors, compared as a difference
/// of differences.
/// </summary>
public class InteractionContrastEntry
{
    public string Factor1Level1 { get; set; }
    public string Factor1Level2 { get; set; }
    public string Factor2Level1 { get; set; }
    public string Factor2Level2 { get; set; }
    public double Estimate { get; set; }
    public double SE { get; set; }
    public double TStatistic { get; set; }
    public double PValue { get; set; }
    public bool Significant { get; set; }
}
/// <summary>
/// Analysis-of-means row: a level is flagged when Mean lies outside the decision limits around
/// GrandMean.
/// </summary>
public class ANOMEntry
{
    public string Factor { get; set; }
    public string Level { get; set; }
    public double Mean { get; set; }
    public double GrandMean { get; set; }
    /// <summary>
    /// Difference is Mean − GrandMean.
    /// </summary>
    public double Difference { get; set; }
    public double SE { get; set; }
    public double LowerDecisionLimit { get; set; }
    public double UpperDecisionLimit { get; set; }
    public bool Significant { get; set; }
}
/// <summary>
/// TOST row: equivalence holds within ±Margin when both one-sided tests reject.
/// </summary>
public class EquivalenceTestEntry
{
    public string GroupA { get; set; }
    public string GroupB { get; set; }
    public double MeanDiff { get; set; }
    public double Margin { get; set; }
    public double PUpper { get; set; }
    public double PLower { get; set; }
    /// <summary>
    /// PEquivalence is taken from the two one-sided p-values PUpper and PLower.
    /// </summary>
    public double PEquivalence { get; set; }
    public bool Equivalent { get; set; }
}

/// <summary>
/// One ANOVA term. Main effects and interactions are distinguished only by the number of
/// FactorIndices.
/// </summary>
public class AnovaEffect
{
    /// <summary>
    /// Indices into FactorNames / FactorLevels that define this effect.
    /// Single element = main effect; multiple elements = interaction.
    /// </summary>
    public int[] FactorIndices { get; set; }

    /// <summary>Human-readable name, e.g. "Chemistry" or "Chemistry:Fertilizer".</summary>
    public string Name { get; set; }

    /// <summary>Type II sum of squares.</summary>
    public double SS { get; set; }
    public int Df { get; set; }
    public double MS { get; set; }
    public double F { get; set; }
    /// <summary>
    /// Defaults to 1.0 so an effect that was never tested reads as non-significant.
    /// </summary>
    public double PValue { get; set; } = 1.0;

    public double PartialEtaSquared { get; set; }
    public double PartialOmegaSquared { get; set; }
    public double GeneralizedEtaSquared { get; set; }

    /// <summary>
    /// CI bounds and power default to NaN, marking "not computed" rather than zero.
    /// </summary>
    public double EtaPCILower { get; set; } = double.NaN;
    public double EtaPCIUpper { get; set; } = double.NaN;
    public double OmegaPCILower { get; set; } = double.NaN;
    public double OmegaPCIUpper { get; set; } = double.NaN;
    public double GenEtaCILower { get; set; } = double.NaN;
    public double GenEtaCIUpper { get; set; } = double.NaN;

    public double PostHocPower { get; set; } = double.NaN;
    public double MinDetectableEffect { get; set; } = double.NaN;

    /// <summary>
    /// Denominator df for the F-test.
    /// </summary>
    public double DenominatorDf { get; set; } = double.NaN;
}

/// <summary>
/// One row per two-cell comparison in the Cell Comparisons table.
/// N1/N2 are the number of observations in each cell.
/// </summary>
public class CellComparisonEntry
{
    public string Cell1 { get; set; }
    public string Cell2 { get; set; }
    public double Mean1 { get; set; }
    public double Mean2 { get; set; }
    public double MeanDiff { get; set; }
    /// <summary>Standard error of the mean difference.</summary>
    public double SE { get; set; }
    /// <summary>t statistic for this pair.</summary>
    public double T { get; set; }
    /// <summary>Degrees of freedom.</summary>
    public double Df { get; set; }
    /// <summary>Number of observations in Cell1.</summary>
    public int N1 { get; set; }
    /// <summary>Number of observations in Cell2.</summary>
    public int N2 { get; set; }
    public double RawPValue { get; set; }
    public double AdjustedPValue { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    public bool Significant { get; set; }
}
