/*
 * Holds the output of a survival analysis: per-group tables, log-rank family tests, Cox fits and
 * diagnostics, parametric and AFT fits, competing risks and report text. SurvivalAnalysisResult
 * keeps these as settable properties, and the small entry classes below give the row shapes for
 * its lists. No computation happens here. Many scalar statistics start as NaN, and most
 * collections start as null rather than empty, so readers must check for both before use.
 */
using System.Collections.Generic;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.SurvivalAnalysis;
/// <summary>
/// Implements IAnalysisResult. AnalysisType is preset to SurvivalAnalysis but stays settable, so a
/// caller can overwrite it.
/// </summary>
public class SurvivalAnalysisResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.SurvivalAnalysis;
    /// <summary>
    /// Degrees-of-freedom fields such as this one are ints that default to 0, not NaN. An unset
    /// value therefore cannot be told apart from a real zero.
    /// </summary>
    public int LogRankDf { get; set; }
    public List<PairwiseLogRankEntry> PairwiseLogRank { get; set; }
    public List<RMSTEntry> RMSTResults { get; set; }
    public List<MedianSurvivalEntry> MedianSurvivals { get; set; }
    public List<CoxCoefficientEntry> CoxCoefficients { get; set; }
    public int CoxLikelihoodRatioDf { get; set; }
    public int CoxN { get; set; }
    public int CoxNEvents { get; set; }
    public double[,] CoxParameterCorrelation { get; set; }
    public double[] CoxVIF { get; set; }
    public List<SchoenfeldTestEntry> SchoenfeldTests { get; set; }
    public int GlobalPHDf { get; set; }
    public List<LogLogPlotData> LogLogData { get; set; }
    public double[] CoxSnellResiduals { get; set; }
    public double[] MartingaleResiduals { get; set; }
    public double[] DevianceResiduals { get; set; }
    /// <summary>
    /// DfBeta and CoxCovariateValues are jagged arrays, so rows may differ in length.
    /// CoxParameterCorrelation is a rectangular two-dimensional array instead.
    /// </summary>
    public double[][] DfBeta { get; set; }
    public double[][] CoxCovariateValues { get; set; }
    public string[] CoxCovariateNames { get; set; }
    /// <summary>
    /// CoxTimes and CoxEvents are separate arrays with nothing tying their lengths to each other or
    /// to CoxCovariateValues. Code that indexes them together must check the lengths itself.
    /// </summary>
    public double[] CoxTimes { get; set; }
    public bool[] CoxEvents { get; set; }
    public List<ParametricModelGroupResult> ParametricResults { get; set; }
    public bool IsStratified { get; set; }
    public List<string> Strata { get; set; }
    public string CoxPenaltyUsed { get; set; }
    public double CoxPenaltyLambda { get; set; }
    public bool HasFrailty { get; set; }
    public string FrailtyVariable { get; set; }
    public Dictionary<string, double> FrailtyValues { get; set; }
    public bool IsTimeDependentCox { get; set; }
    public List<string> TimeDependentCovariateNames { get; set; }
    public List<CompetingRiskEntry> CompetingRiskResults { get; set; }
    public int[] CompetingRiskEventTypes { get; set; }
    public double[] CompetingRiskTimes { get; set; }
    /// <summary>
    /// Keyed by string, each entry holding a list of (Time, CIF) points. The dictionary starts as
    /// null.
    /// </summary>
    public Dictionary<string, List<(double Time, double CIF)>> CIFData { get; set; }
    public List<SurvivalGroupResult> LandmarkGroupResults { get; set; }
    public List<AFTModelEntry> AFTResults { get; set; }
    public List<(double Time, double AUC)> TimeDependentAUC { get; set; }
    public List<BootstrapHREntry> BootstrapHRCIs { get; set; }
    public List<(double Time, double Survival, double Lower, double Upper)> AdjustedSurvivalCurve { get; set; }
    /// <summary>
    /// CureRate and its SE default to NaN even though they sit among the collections. Any sum or
    /// comparison on an unset value stays NaN or evaluates false.
    /// </summary>
    public double CureRate { get; set; } = double.NaN;
    public double CureRateSE { get; set; } = double.NaN;
    public bool IsFirthCox { get; set; }
    public List<MedianSurvivalEntry> MedianSurvivalsLogTransform { get; set; }
    public List<CIFTableEntry> CIFTable { get; set; }
    public int GrayTestDf { get; set; }
    public List<(string Assumption, string Test, string Conclusion)> AssumptionSummary { get; set; }
    public string APAText { get; set; }
    public List<double> CustomTimepoints { get; set; }
    public List<(string Group, double Time, double Survival, double Lower, double Upper)> CustomTimepointResults { get; set; }
    public List<(double Time, double Residual, string CovariateName)> SchoenfeldPlotData { get; set; }
    public List<(double X, double Y)> MartingalePlotData { get; set; }
    public string RCode { get; set; }
    public string PythonCode { get; set; }

    // ── Advanced Cox analytics ─────────────────────────────────────────
    public List<RiskDecileEntry> RiskDeciles { get; set; }
    /// <summary>
    /// An array of lists, one list per array slot. The array itself starts as null, and each slot
    /// is null until assigned.
    /// </summary>
    public List<(double Time, double CumHaz, double Lower)>[] NelsonAalenByGroup { get; set; }
    public List<(double PredictedSurvival, double ObservedSurvival, int N)> CalibrationData { get; set; }
    public List<(string Subgroup, string Level, double HR, double HRLower, double HRUpper, double PValue)> SubgroupResults { get; set; }
    public List<(string Model, int NCovariates, double CIndex, double CIndexSE, double AIC, double LRTP)> CoxModelComparison { get; set; }
    /// <summary>
    /// Starts as an empty list, so warnings can be appended without a null check, unlike most other
    /// lists here.
    /// </summary>
    public List<string> ValidationWarnings { get; set; } = new();

    /// <summary>
    /// Also starts empty. A result with no groups therefore enumerates as zero items instead of
    /// throwing.
    /// </summary>
    public List<SurvivalGroupResult> GroupResults { get; set; } = new();
    /// <summary>
    /// Every double from here to the end of the class starts as NaN. An unset statistic compares
    /// false against any threshold, so a check like PValue &lt; 0.05 reads as not significant
    /// rather than failing.
    /// </summary>
    public double LogRankChiSquared { get; set; } = double.NaN;
    public double LogRankPValue { get; set; } = double.NaN;
    public double WilcoxonChiSquared { get; set; } = double.NaN;
    public double WilcoxonPValue { get; set; } = double.NaN;
    public double TaroneWareChiSquared { get; set; } = double.NaN;
    public double TaroneWarePValue { get; set; } = double.NaN;
    public double LogRankTrendChiSquared { get; set; } = double.NaN;
    public double LogRankTrendPValue { get; set; } = double.NaN;
    public double RMSTDifference { get; set; } = double.NaN;
    public double RMSTDiffSE { get; set; } = double.NaN;
    public double RMSTDiffPValue { get; set; } = double.NaN;
    public double CoxLikelihoodRatioChi2 { get; set; } = double.NaN;
    public double CoxLikelihoodRatioPValue { get; set; } = double.NaN;
    public double CoxLogLikelihood { get; set; } = double.NaN;
    public double CoxConcordance { get; set; } = double.NaN;
    public double CoxLogLikelihood0 { get; set; } = double.NaN;
    public double CoxAIC { get; set; } = double.NaN;
    public double CoxWaldChi2 { get; set; } = double.NaN;
    public double CoxWaldPValue { get; set; } = double.NaN;
    public double CoxScoreChi2 { get; set; } = double.NaN;
    public double CoxScorePValue { get; set; } = double.NaN;
    public double CoxNeg2LL { get; set; } = double.NaN;
    public double CoxPseudoR2 { get; set; } = double.NaN;
    public double GlobalPHChi2 { get; set; } = double.NaN;
    public double GlobalPHPValue { get; set; } = double.NaN;
    public double FrailtyVariance { get; set; } = double.NaN;
    public double LandmarkTime { get; set; } = double.NaN;
    public double NRI { get; set; } = double.NaN;
    public double NRIEvents { get; set; } = double.NaN;
    public double NRINonEvents { get; set; } = double.NaN;
    public double NRIPValue { get; set; } = double.NaN;
    public double UnoCStatistic { get; set; } = double.NaN;
    public double UnoCStatisticSE { get; set; } = double.NaN;
    public double GrayTestStatistic { get; set; } = double.NaN;
    public double GrayTestPValue { get; set; } = double.NaN;
}
/// <summary>
/// Groups one set of fitted parametric models under a group name. Models starts empty, while
/// BestModel is a plain string with nothing here linking it to an entry in Models.
/// </summary>
public class ParametricModelGroupResult
{
    public string GroupName { get; set; }
    public List<ParametricModelFit> Models { get; set; } = new();
    public string BestModel { get; set; }
}

/// <summary>
/// LogLikelihood, AIC and BIC default to 0, while the KS and AD statistics default to NaN. A zero
/// AIC cannot be told apart from one never filled in.
/// </summary>
public class ParametricModelFit
{
    public string ModelName { get; set; }
    public double LogLikelihood { get; set; }
    public int NParameters { get; set; }
    public double AIC { get; set; }
    public double BIC { get; set; }
    public double MedianSurvival { get; set; }
    public double MeanSurvival { get; set; }
    public Dictionary<string, double> Parameters { get; set; } = new();
    public List<(double Expected, double Observed)> QQData { get; set; }
    public double KSStatistic { get; set; } = double.NaN;
    public double KSPValue { get; set; } = double.NaN;
    public double ADStatistic { get; set; } = double.NaN;
    public double ADPValue { get; set; } = double.NaN;
    /// <summary>
    /// Nullable, so a missing iteration count (null) stays distinct from zero iterations.
    /// </summary>
    public int? ConvergenceIterations { get; set; }
    public List<string> Notes { get; set; } = new();
}
/// <summary>
/// Holds raw, Bonferroni and Holm p-values side by side. Significant is stored rather than derived,
/// so it follows whichever rule its writer used.
/// </summary>
public class PairwiseLogRankEntry
{
    public string Group1 { get; set; }
    public string Group2 { get; set; }
    public double Chi2 { get; set; }
    public double PValue { get; set; }
    public double PValueBonferroni { get; set; }
    public double PValueHolm { get; set; }
    public bool Significant { get; set; }
}
public class SchoenfeldTestEntry
{
    public string CovariateName { get; set; }
    public double Rho { get; set; }
    public double Chi2 { get; set; }
    /// <summary>
    /// Defaults to one degree of freedom, unlike the result-level Df fields that default to 0.
    /// </summary>
    public int Df { get; set; } = 1;
    public double PValue { get; set; }
    /// <summary>
    /// A stored flag, not recomputed from PValue here.
    /// </summary>
    public bool PHViolated { get; set; }
}
/// <summary>
/// LogTime and LogLogSurvival are two independent lists. Nothing here enforces equal length, so
/// plotting code must pair them by index with care.
/// </summary>
public class LogLogPlotData
{
    public string GroupName { get; set; }
    public List<double> LogTime { get; set; } = new();
    public List<double> LogLogSurvival { get; set; } = new();
}
/// <summary>
/// Describes one covariate's effect on one event type. Both strings together identify the row.
/// </summary>
public class CompetingRiskEntry
{
    public string EventType { get; set; }
    public string CovariateName { get; set; }
    public double Coefficient { get; set; }
    public double SubdistributionHR { get; set; }
    public double SE { get; set; }
    public double PValue { get; set; }
    public double HRLowerCI { get; set; }
    public double HRUpperCI { get; set; }
}
public class RMSTEntry
{
    public string GroupName { get; set; }
    public double RMST { get; set; }
    public double SE { get; set; }
    public double LowerCI { get; set; }
    public double UpperCI { get; set; }
}
public class MedianSurvivalEntry
{
    public string GroupName { get; set; }
    public double Median { get; set; }
    public double LowerCI { get; set; }
    public double UpperCI { get; set; }
}
public class CoxCoefficientEntry
{
    public string Name { get; set; }
    public double Coefficient { get; set; }
    /// <summary>
    /// Stored separately from Coefficient, so nothing here keeps HazardRatio equal to
    /// exp(Coefficient). When set consistently, a coefficient of 0.693 gives a hazard ratio of
    /// about 2.0.
    /// </summary>
    public double HazardRatio { get; set; }
    public double StandardError { get; set; }
    public double ZScore { get; set; }
    public double PValue { get; set; }
    public double HRLowerCI { get; set; }
    public double HRUpperCI { get; set; }
}
public class AFTModelEntry
{
    public string Distribution { get; set; }
    public string CovariateName { get; set; }
    public double Coefficient { get; set; }
    /// <summary>
    /// Kept independent of Coefficient in the same way. Its CI bounds are separate fields too.
    /// </summary>
    public double AccelerationFactor { get; set; }
    public double SE { get; set; }
    public double PValue { get; set; }
    public double AFLowerCI { get; set; }
    public double AFUpperCI { get; set; }
    public double LogLikelihood { get; set; }
    /// <summary>
    /// AIC and LogLikelihood repeat on every covariate row of the same fitted model.
    /// </summary>
    public double AIC { get; set; }
}
public class BootstrapHREntry
{
    public string CovariateName { get; set; }
    public double HR { get; set; }
    public double BootstrapCILower { get; set; }
    public double BootstrapCIUpper { get; set; }
    /// <summary>
    /// BootstrapSE is stored alongside the percentile-style bounds, and none of the three is
    /// derived from another here.
    /// </summary>
    public double BootstrapSE { get; set; }
}
/// <summary>
/// One row per combination of time, event type and group. Variance is kept rather than a standard
/// error, so a confidence band needs its square root.
/// </summary>
public class CIFTableEntry
{
    public double Time { get; set; }
    public string EventType { get; set; }
    public string Group { get; set; }
    public double CIF { get; set; }
    public double Variance { get; set; }
}
public class RiskDecileEntry
{
    public int Decile { get; set; }
    public int N { get; set; }
    public int ObservedEvents { get; set; }
    public double ExpectedEvents { get; set; }
    public double MeanRiskScore { get; set; }
    /// <summary>
    /// MedianSurvival is a plain double with default 0, not NaN.
    /// </summary>
    public double MedianSurvival { get; set; }
}
/// <summary>
/// Summarises one group. Table starts empty, so a group with no rows enumerates cleanly.
/// </summary>
public class SurvivalGroupResult
{
    public string GroupName { get; set; }
    public int N { get; set; }
    public int NEvents { get; set; }
    public double MedianSurvival { get; set; }
    public List<KaplanMeierEntry> Table { get; set; } = new();
}
