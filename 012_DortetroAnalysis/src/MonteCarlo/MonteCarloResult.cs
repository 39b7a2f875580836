/*
 * Carries everything one Monte Carlo run produces: the generated columns with their descriptive
 * statistics, the power-simulation totals and p-values, optional studies, diagnostics, and
 * generated text. Most optional scalars default to NaN, so a study that did not run can be told
 * apart from a real zero. Three small classes at the end hold the points of the power curves, the
 * robustness rows and the convergence trace.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.MonteCarlo;

public class MonteCarloResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.MonteCarloSimulation;
    public double[][] GeneratedData { get; set; }
    public string[] ColumnNames { get; set; }
    public double[] Means { get; set; }
    public double[] SDs { get; set; }
    public double[] Mins { get; set; }
    public double[] Maxs { get; set; }
    public double[] Medians { get; set; }
    public double[] Skewness { get; set; }
    public double[] Kurtosis { get; set; }

    /// <summary>
    /// These core figures have no NaN default. They start at 0, so an unset value looks the same as
    /// a computed zero.
    /// </summary>
    public int NSimulations { get; set; }
    public int NSignificant { get; set; }
    public double SimulatedPower { get; set; }
    public double AnalyticalPower { get; set; }
    public double MeanPValue { get; set; }
    public double MedianPValue { get; set; }
    public double PowerCILower { get; set; }
    public double PowerCIUpper { get; set; }
    public double[] PValues { get; set; }
    /// <summary>
    /// The curve and robustness lists start as null, unlike ValidationWarnings, which starts empty.
    /// Readers must check them for null before iterating.
    /// </summary>
    public List<SimPowerCurvePoint> PowerCurveByN { get; set; }
    public List<RobustnessEntry> RobustnessResults { get; set; }
    public List<SimPowerCurvePoint> PowerCurveByES { get; set; }

    // ── Type I error with CI ──
    public double TypeIErrorRate { get; set; } = double.NaN;
    public double TypeIErrorCILower { get; set; } = double.NaN;
    public double TypeIErrorCIUpper { get; set; } = double.NaN;

    // ── Permutation test power ──
    public double PermutationPower { get; set; } = double.NaN;

    // ── Bootstrap coverage ──
    public double BootstrapCoverage_Percentile { get; set; } = double.NaN;
    public double BootstrapCoverage_BCa { get; set; } = double.NaN;

    // ── Welch + Mann-Whitney power ──
    public double Power_Welch { get; set; } = double.NaN;
    public double Power_MannWhitney { get; set; } = double.NaN;
    public double Power_Parametric { get; set; } = double.NaN;

    // ── CI width tracking ──
    public double MeanCIWidth { get; set; } = double.NaN;
    public double MedianCIWidth { get; set; } = double.NaN;

    // ── Analytical power computed ──
    public double AnalyticalPowerComputed { get; set; } = double.NaN;
    /// <summary>
    /// Defaults to NaN, like AnalyticalPowerComputed, so a missing comparison is not read as
    /// perfect agreement.
    /// </summary>
    public double PowerDiscrepancy { get; set; } = double.NaN;

    // ── P-value quantiles ──
    public double PValue_P5 { get; set; } = double.NaN;
    public double PValue_P25 { get; set; } = double.NaN;
    public double PValue_P75 { get; set; } = double.NaN;
    public double PValue_P95 { get; set; } = double.NaN;

    // ── P-value histogram ──
    public int[] PValueHistogramCounts { get; set; }
    public double[] PValueHistogramEdges { get; set; }

    // ── Convergence ──
    public List<ConvergencePoint> ConvergenceCurve { get; set; }

    // ── Assumption warnings ──
    public List<string> ValidationWarnings { get; set; } = new();

    // ── Assumption summary ──
    public List<(string TestName, string Assumptions, string Checks)> AssumptionSummary { get; set; }

    // ── APA format ──
    public string APAText { get; set; }

    // ── R code ──
    public string RCode { get; set; }
    public string PythonCode { get; set; }
    public string InterpretationText { get; set; }
}

// ── DTOs ──

public class SimPowerCurvePoint
{
    /// <summary>
    /// The same point type serves both the by-N and by-effect-size curves, so X holds either a
    /// sample size or an effect size.
    /// </summary>
    public double X { get; set; }
    public string Label { get; set; }
    public double Power { get; set; }
}

public class RobustnessEntry
{
    public string Distribution { get; set; }
    public double SimulatedPower { get; set; }
    public double TypeIError { get; set; } = double.NaN;
}

public class ConvergencePoint
{
    public int Iteration { get; set; }
    public double CumulativePower { get; set; }
}
