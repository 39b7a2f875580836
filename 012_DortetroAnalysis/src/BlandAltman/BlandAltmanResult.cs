/*
 * Carries every output of one Bland–Altman comparison between two methods: core bias and
 * limits-of-agreement figures, tests, regression fits, diagnostic plot data, generated R and
 * Python code, and text for reporting. It only holds values; nothing here computes them. Optional
 * measures start as NaN, so a section that was never filled reads NaN rather than a misleading 0.
 * Core figures start at 0, and lists other than ValidationWarnings start null. The Deming section
 * holds the DemingRegressionResult type that DemingRegressionManager.PerformDeming returns.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.BlandAltman;

/// <summary>
/// Enhanced Bland-Altman result with full statistical depth.
/// </summary>
public class BlandAltmanResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.BlandAltman;

    public string MethodAName { get; set; }
    public string MethodBName { get; set; }
    /// <summary>
    /// N is the pair count; Means, Differences, MethodA and MethodB are per-pair arrays, but
    /// nothing here forces their lengths to equal N.
    /// </summary>
    public int N { get; set; }

    // Core stats
    public double MeanDifference { get; set; }
    public double SDDifference { get; set; }
    public double SEBias { get; set; }
    public double UpperLoA { get; set; }
    public double LowerLoA { get; set; }
    public double BiasCI_Lower { get; set; }
    public double BiasCI_Upper { get; set; }
    public double UpperLoA_CI_Lower { get; set; }
    public double UpperLoA_CI_Upper { get; set; }
    public double LowerLoA_CI_Lower { get; set; }
    public double LowerLoA_CI_Upper { get; set; }
    /// <summary>
    /// The three acceptance flags default to false, indistinguishable from a failed check, while
    /// ClinicalAcceptanceUpper and ClinicalAcceptanceLower start as NaN until limits are assigned.
    /// </summary>
    public bool HasClinicalAcceptance { get; set; }
    public bool LoAWithinAcceptance { get; set; }
    public bool LoACIWithinAcceptance { get; set; }
    public double ClinicalAcceptanceUpper { get; set; } = double.NaN;
    public double ClinicalAcceptanceLower { get; set; } = double.NaN;
    /// <summary>
    /// 1.96 is the two-sided 95 % standard normal quantile; this class does not tie it to any
    /// confidence setting, so a different level needs it set explicitly.
    /// </summary>
    public double ZMultiplier { get; set; } = 1.96;

    // Bias test
    public double BiasT { get; set; }
    public double BiasPValue { get; set; }

    // Proportional bias regression
    public double PropBiasSlope { get; set; }
    public double PropBiasSlopeSE { get; set; }
    public double PropBiasIntercept { get; set; }
    public double PropBiasR2 { get; set; }
    public double PropBiasT { get; set; }
    public double PropBiasPValue { get; set; }

    // Correlation
    public double PearsonR { get; set; }
    public double PearsonP { get; set; }
    public double ICC { get; set; }

    // CCC
    public double CCC { get; set; } = double.NaN;
    /// <summary>
    /// CCC and its interval, precision and accuracy parts all start as NaN, so an unfilled CCC
    /// section reads NaN.
    /// </summary>
    public double CCC_CILower { get; set; } = double.NaN;
    public double CCC_CIUpper { get; set; } = double.NaN;
    public double CCC_Precision { get; set; } = double.NaN;
    public double CCC_Accuracy { get; set; } = double.NaN;

    // Non-parametric LoA
    public double NonParamUpperLoA { get; set; } = double.NaN;
    public double NonParamLowerLoA { get; set; } = double.NaN;
    public double NonParamUpperLoA_CILower { get; set; } = double.NaN;
    public double NonParamUpperLoA_CIUpper { get; set; } = double.NaN;
    public double NonParamLowerLoA_CILower { get; set; } = double.NaN;
    public double NonParamLowerLoA_CIUpper { get; set; } = double.NaN;

    // Repeatability
    public double WithinSubjectSD { get; set; } = double.NaN;
    public double RepeatabilityCoeff { get; set; } = double.NaN;
    public double CoefficientOfVariation { get; set; } = double.NaN;
    public double SmallestRealDifference { get; set; } = double.NaN;

    // Bootstrap CI
    public double BootstrapBias_CILower { get; set; } = double.NaN;
    public double BootstrapBias_CIUpper { get; set; } = double.NaN;
    public double BootstrapUpperLoA_CILower { get; set; } = double.NaN;
    public double BootstrapUpperLoA_CIUpper { get; set; } = double.NaN;
    public double BootstrapLowerLoA_CILower { get; set; } = double.NaN;
    public double BootstrapLowerLoA_CIUpper { get; set; } = double.NaN;

    // Heteroscedasticity
    public double BreuschPaganStat { get; set; } = double.NaN;
    public double BreuschPaganP { get; set; } = double.NaN;

    // Outlier detection
    public List<OutlierEntry> Outliers { get; set; }
    /// <summary>
    /// Outliers starts null, not empty; the outlier-free limits start as NaN.
    /// </summary>
    public double LoAWithoutOutliers_Upper { get; set; } = double.NaN;
    public double LoAWithoutOutliers_Lower { get; set; } = double.NaN;

    // Sample size
    public int NNeededForWidth { get; set; } = 0;
    /// <summary>
    /// NNeededForWidth above defaults to 0 rather than NaN because an int cannot hold NaN, so an
    /// unset value reads 0.
    /// </summary>
    public double SEOfLoA { get; set; } = double.NaN;

    // Extended ICC
    public double ICC_Agreement { get; set; } = double.NaN;
    public double ICC_CILower { get; set; } = double.NaN;
    public double ICC_CIUpper { get; set; } = double.NaN;

    // Tolerance interval
    public double ToleranceUpper { get; set; } = double.NaN;
    public double ToleranceLower { get; set; } = double.NaN;
    /// <summary>
    /// ToleranceBeta and ToleranceGamma default to 0.95 each, the coverage and confidence of a
    /// 95/95 tolerance interval.
    /// </summary>
    public double ToleranceBeta { get; set; } = 0.95;
    public double ToleranceGamma { get; set; } = 0.95;

    // Assumption summary
    public List<(string Assumption, string Status, string Details)> AssumptionSummary { get; set; }

    // APA format
    public string APAText { get; set; }

    // Omnibus summary
    public List<(string Measure, string Value)> OmnibusSummary { get; set; }

    // Data
    public double[] Means { get; set; }
    public double[] Differences { get; set; }
    public double[] MethodA { get; set; }
    public double[] MethodB { get; set; }

    // Shapiro-Wilk
    public double ShapiroW { get; set; }
    public double ShapiroP { get; set; }

    // Metadata
    public bool IsPercentage { get; set; }
    public bool IsRatio { get; set; }

    // Regression
    public DemingRegressionResult DemingResult { get; set; }
    public PassingBablokResult PassingBablok { get; set; }

    // Pairwise
    public List<PairwiseBAEntry> PairwiseMethodResults { get; set; }

    // Diagnostic plot data
    public double[] QQExpected { get; set; }
    public double[] QQObserved { get; set; }
    /// <summary>
    /// Integer bin counts; HistogramMin and HistogramBinWidth below give the scale needed to place
    /// them.
    /// </summary>
    public int[] HistogramBins { get; set; }
    public double HistogramBinWidth { get; set; }
    public double HistogramMin { get; set; }

    // Reproduction code
    public string RCode { get; set; }
    public string PythonCode { get; set; }

    // Interpretation & validation
    public string InterpretationText { get; set; }
    /// <summary>
    /// ValidationWarnings is the only list created up front, so warnings can be appended without a
    /// null check.
    /// </summary>
    public List<string> ValidationWarnings { get; set; } = new();

    // Mountain plot data (folded ECDF)
    public List<(double Value, double CumulativeProbability)> MountainPlotData { get; set; }
}
