/*
 * Carries the outputs of a one-sample analysis. Every numeric statistic starts as NaN, and each
 * test group has a Performed flag that stays false unless the manager fills that group. Consumers
 * should check the flag before reading its values, because a group can be left at its defaults
 * even when its option was switched on.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using System.Collections.Generic;

namespace Dortetro.Analysis.OneSampleAnalysis;

public class OneSampleAnalysisResult: IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.OneSampleAnalysis;
    public string ColumnName { get; set; } = string.Empty;

    // Descriptive stats row-level passthrough
    public double Mean { get; set; } = double.NaN;
    public double SD { get; set; } = double.NaN;
    public double SEM { get; set; } = double.NaN;
    public double Median { get; set; } = double.NaN;
    public double MeanCILower { get; set; } = double.NaN;
    public double MeanCIUpper { get; set; } = double.NaN;
    public double MedianCILower { get; set; } = double.NaN;
    public double MedianCIUpper { get; set; } = double.NaN;
    public double Min { get; set; } = double.NaN;
    public double Max { get; set; } = double.NaN;
    public double FirstQuartile { get; set; } = double.NaN;
    public double ThirdQuartile { get; set; } = double.NaN;

    // One-sample t-test
    public bool TPerformed { get; set; }
    public double TStatistic { get; set; } = double.NaN;
    public double TPValue { get; set; } = double.NaN;
    /// <summary>
    /// Being an int, this cannot use NaN, so it defaults to 0, the same value the manager treats as
    /// no t-test result.
    /// </summary>
    public int TDegreesOfFreedom { get; set; }
    public double CohensD { get; set; } = double.NaN;
    public double HedgesG { get; set; } = double.NaN;
    public double CohensDCILower { get; set; } = double.NaN;
    public double CohensDCIUpper { get; set; } = double.NaN;

    // Wilcoxon signed-rank
    public bool WilcoxonPerformed { get; set; }
    public double WilcoxonW { get; set; } = double.NaN;
    public double WilcoxonZ { get; set; } = double.NaN;
    public double WilcoxonPValue { get; set; } = double.NaN;
    public double WilcoxonR { get; set; } = double.NaN;

    // Sign test
    public bool SignPerformed { get; set; }
    public int SignPositive { get; set; }
    public int SignNegative { get; set; }
    /// <summary>
    /// This is a two-sided binomial p with the count tied to the reference excluded, capped at 1.
    /// </summary>
    public double SignPValue { get; set; } = double.NaN;

    // Equivalence
    public bool TostPerformed { get; set; }
    public double TostP { get; set; } = double.NaN;
    public string TostConclusion { get; set; } = string.Empty;

    // Bayes
    public bool BayesPerformed { get; set; }
    /// <summary>
    /// BF₁₀ is NaN when N ≤ 1, t is NaN, or the numerical average is not a positive finite number.
    /// </summary>
    public double BayesFactor10 { get; set; } = double.NaN;

    // Power
    public bool PowerPerformed { get; set; }
    /// <summary>
    /// The approximate observed power is clamped to [0, 1].
    /// </summary>
    public double Power { get; set; } = double.NaN;

    // Bootstrap
    public bool BootstrapPerformed { get; set; }
    public double BootstrapDLower { get; set; } = double.NaN;
    public double BootstrapDUpper { get; set; } = double.NaN;

    // Robust
    public bool RobustPerformed { get; set; }
    public double HuberLocation { get; set; } = double.NaN;
    public double TrimmedMean10 { get; set; } = double.NaN;
    public double WinsorizedMean10 { get; set; } = double.NaN;

    // Normality
    public bool ShapiroPerformed { get; set; }
    public double ShapiroW { get; set; } = double.NaN;
    public double ShapiroP { get; set; } = double.NaN;
    /// <summary>
    /// True when the Shapiro-Wilk p is at least Alpha, and set only if ShapiroPerformed.
    /// </summary>
    public bool ShapiroPassed { get; set; }
    public bool ADPerformed { get; set; }
    public double ADStatistic { get; set; } = double.NaN;
    public bool ADPassed { get; set; }
    public bool LillieforsPerformed { get; set; }
    public double LillieforsP { get; set; } = double.NaN;
    public bool LillieforsPassed { get; set; }

    // Diagnostic
    public List<(double Theoretical, double Sample)>? QQData { get; set; }

    // Reporting
    public string ApaText { get; set; } = string.Empty;

    // Validation warnings
    public List<string> ValidationWarnings { get; set; } = new();

    public double ReferenceValue { get; set; }
    /// <summary>
    /// N is the raw value count, set even when the input is empty, before any statistic is
    /// computed.
    /// </summary>
    public int N { get; set; }
}
