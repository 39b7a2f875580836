/*
 * Collects the values of one analysis, tagged as TTest, in a single mutable record that implements
 * IAnalysisResult. Most double properties start as NaN, so a statistic that nothing fills in stays
 * NaN rather than reading as zero. The ints, the bools and a few doubles start at 0 or false
 * instead: the confidence bounds, TStat, PValue, FTestStatistic and FPValue. Arrays, strings,
 * SequentialResults and the index lists start null. ValidationWarnings and AssumptionSummary start
 * as empty lists. The normality and variance test results are nested as whole objects beside the
 * record's own fields.
 */
using Dortetro.Main.Interfaces;
namespace Dortetro.Analysis.TTest;

using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.VarianceTests;
using System.Collections.Generic;

public class TTestResult : IAnalysisResult
{
    /// <summary>
    /// Preset, so a newly created result is already tagged as a t-test without the caller setting
    /// it.
    /// </summary>
    public Dortetro.Analysis.Enums.AllAnalysisTypes AnalysisType { get; set; } = Dortetro.Analysis.Enums.AllAnalysisTypes.TTest;
    /// <summary>
    /// Unlike most doubles below, these bounds, TStat, PValue, FTestStatistic and FPValue start at
    /// 0, so an unset value cannot be told apart from a real zero.
    /// </summary>
    public double ConfidenceIntervalLowerBound { get; set; }
    public double ConfidenceIntervalUpperBound { get; set; }
    public double TStat { get; set; }
    public double PValue { get; set; }
    public bool RejectHypothesis { get; set; }
    public double FTestStatistic { get; set; }
    public double FPValue { get; set; }
    /// <summary>
    /// Stays null until assigned, so readers must check it before indexing.
    /// </summary>
    public double[] FConfidenceInterval { get; set; }
    public bool IsExact { get; set; }
    /// <summary>
    /// Both nested results stay null until assigned.
    /// </summary>
    public NormalDistributionTestResult NormalDistributionTestResult { get; set; }
    public VarianceTestResult VarianceTestResult { get; set; }
    public int APrioriN { get; set; }
    public int APrioriN90 { get; set; }
    public bool TOST_Equivalent { get; set; }
    public bool IsSuperior { get; set; }
    public bool IsNonInferior { get; set; }
    /// <summary>
    /// Each entry is a named tuple, read as entry.N, entry.Bias, entry.Power and so on; the list
    /// itself starts null, unlike ValidationWarnings.
    /// </summary>
    public List<(int N, double Bias, double MSE, double Power, double Alpha)> SequentialResults { get; set; }
    public int PermutationCount { get; set; }
    public int N1 { get; set; }
    public int N2 { get; set; }
    public int PrattZeroCount { get; set; }
    /// <summary>
    /// An int, whereas WelchDF and YuenDF below are doubles and can hold fractional degrees of
    /// freedom.
    /// </summary>
    public int DegreesOfFreedom { get; set; }
    public List<int> InfluentialIndices1 { get; set; }
    public List<int> InfluentialIndices2 { get; set; }
    public double[] CooksD1 { get; set; }
    public double[] CooksD2 { get; set; }
    /// <summary>
    /// From here on, doubles default to NaN, so a value that is never filled in stays NaN and turns
    /// any arithmetic done with it into NaN.
    /// </summary>
    public double PostHocPower { get; set; } = double.NaN;
    public double TOST_T1 { get; set; } = double.NaN;
    public double TOST_P1 { get; set; } = double.NaN;
    public double TOST_T2 { get; set; } = double.NaN;
    public double TOST_P2 { get; set; } = double.NaN;
    /// <summary>
    /// Stored on its own; nothing in this record derives it from TOST_P1 and TOST_P2.
    /// </summary>
    public double TOST_PValue { get; set; } = double.NaN;
    public double TOST_Margin { get; set; } = double.NaN;
    public double TOST_90CILower { get; set; } = double.NaN;
    public double TOST_90CIUpper { get; set; } = double.NaN;
    public double SuperiorityT { get; set; } = double.NaN;
    public double SuperiorityP { get; set; } = double.NaN;
    public double NonInferiorityT { get; set; } = double.NaN;
    public double NonInferiorityP { get; set; } = double.NaN;
    /// <summary>
    /// Each effect size has its own Lower and Upper pair with the same NaN default, so a point
    /// estimate can be set while its interval stays NaN.
    /// </summary>
    public double CohensD { get; set; } = double.NaN;
    public double CohensDCILower { get; set; } = double.NaN;
    public double CohensDCIUpper { get; set; } = double.NaN;
    public double HedgesG { get; set; } = double.NaN;
    public double HedgesGCILower { get; set; } = double.NaN;
    public double HedgesGCIUpper { get; set; } = double.NaN;
    public double GlassDelta { get; set; } = double.NaN;
    public double GlassDeltaCILower { get; set; } = double.NaN;
    public double GlassDeltaCIUpper { get; set; } = double.NaN;
    public double RankBiserialR { get; set; } = double.NaN;
    public double RankBiserialRCILower { get; set; } = double.NaN;
    public double RankBiserialRCIUpper { get; set; } = double.NaN;
    public double WilcoxonR { get; set; } = double.NaN;
    public double WilcoxonRCILower { get; set; } = double.NaN;
    public double WilcoxonRCIUpper { get; set; } = double.NaN;
    public double BayesFactor10 { get; set; } = double.NaN;
    public double PosteriorMean { get; set; } = double.NaN;
    public double PosteriorSD { get; set; } = double.NaN;
    public double CredibleIntervalLower { get; set; } = double.NaN;
    public double CredibleIntervalUpper { get; set; } = double.NaN;
    public double PosteriorProbGt0 { get; set; } = double.NaN;
    public double PermutationPValue { get; set; } = double.NaN;
    public double YuenT { get; set; } = double.NaN;
    public double YuenDF { get; set; } = double.NaN;
    public double YuenP { get; set; } = double.NaN;
    public double TrimmedMean1 { get; set; } = double.NaN;
    public double TrimmedMean2 { get; set; } = double.NaN;
    public double Mean1 { get; set; } = double.NaN;
    public double SD1 { get; set; } = double.NaN;
    public double SE1 { get; set; } = double.NaN;
    public double Median1 { get; set; } = double.NaN;
    public double Min1 { get; set; } = double.NaN;
    public double Max1 { get; set; } = double.NaN;
    public double MeanCILower1 { get; set; } = double.NaN;
    public double MeanCIUpper1 { get; set; } = double.NaN;
    public double Mean2 { get; set; } = double.NaN;
    public double SD2 { get; set; } = double.NaN;
    public double SE2 { get; set; } = double.NaN;
    public double Median2 { get; set; } = double.NaN;
    public double Min2 { get; set; } = double.NaN;
    public double Max2 { get; set; } = double.NaN;
    public double MeanCILower2 { get; set; } = double.NaN;
    public double MeanCIUpper2 { get; set; } = double.NaN;
    public double MannWhitneyU { get; set; } = double.NaN;
    public double MannWhitneyP { get; set; } = double.NaN;
    /// <summary>
    /// The Approx p-values are separate fields from MannWhitneyP and WilcoxonP and are set
    /// independently of them.
    /// </summary>
    public double MannWhitneyPApprox { get; set; } = double.NaN;
    public double WilcoxonW { get; set; } = double.NaN;
    public double WilcoxonP { get; set; } = double.NaN;
    public double WilcoxonPApprox { get; set; } = double.NaN;
    public double PrattW { get; set; } = double.NaN;
    public double PrattP { get; set; } = double.NaN;
    public double HodgesLehmann { get; set; } = double.NaN;
    public double HodgesLehmannCILower { get; set; } = double.NaN;
    public double HodgesLehmannCIUpper { get; set; } = double.NaN;
    public double MedianOfDifferences { get; set; } = double.NaN;
    public double MedianOfDiffCILower { get; set; } = double.NaN;
    public double MedianOfDiffCIUpper { get; set; } = double.NaN;
    public double DiffBetweenMedians { get; set; } = double.NaN;
    public double DiffBetweenMediansCILower { get; set; } = double.NaN;
    public double DiffBetweenMediansCIUpper { get; set; } = double.NaN;
    public double AIC_Parametric { get; set; } = double.NaN;
    public double AIC_Nonparametric { get; set; } = double.NaN;
    public double SpearmanR { get; set; } = double.NaN;
    public double SpearmanP { get; set; } = double.NaN;
    public double SpearmanPOneTailed { get; set; } = double.NaN;
    /// <summary>
    /// The Welch fields are independent of TStat, PValue and DegreesOfFreedom; setting one group
    /// leaves the other unchanged.
    /// </summary>
    public double WelchTValue { get; set; } = double.NaN;
    public double WelchPValue { get; set; } = double.NaN;
    public double WelchDF { get; set; } = double.NaN;
    /// <summary>
    /// A separate property from TStat above, and it starts as NaN rather than 0.
    /// </summary>
    public double TStatistic { get; set; } = double.NaN;
    public double RatioPairedGeoMean { get; set; } = double.NaN;
    public double RatioPairedR2 { get; set; } = double.NaN;
    public double RatioPairedSDLogRatios { get; set; } = double.NaN;
    public double RatioPairedSELogRatios { get; set; } = double.NaN;
    public double CliffsDelta { get; set; } = double.NaN;
    public double CliffsDeltaCILower { get; set; } = double.NaN;
    public double CliffsDeltaCIUpper { get; set; } = double.NaN;
    public double CLES { get; set; } = double.NaN;
    public double MinDetectableEffect { get; set; } = double.NaN;
    /// <summary>
    /// Null until assigned, like the other arrays.
    /// </summary>
    public double[] Residuals { get; set; }
    /// <summary>
    /// The report and code strings start null.
    /// </summary>
    public string APAText { get; set; }
    public string RCode { get; set; }
    public string PythonCode { get; set; }
    /// <summary>
    /// Starts as an empty list, so warnings can be added without a null check.
    /// </summary>
    public List<string> ValidationWarnings { get; set; } = new();
    /// <summary>
    /// Each entry is a (Check, Result, Note) tuple of strings, and the list starts empty.
    /// </summary>
    public List<(string Check, string Result, string Note)> AssumptionSummary { get; set; } = new();
}
