/*
 * Carries the output of a power analysis, covering the echoed inputs, the solved values, and
 * optional curves, tables, texts and simulation checks. Optional double outputs start as NaN, so a
 * value that was never computed can be told apart from a real zero. Most optional lists have no
 * initialiser and stay null until assigned. PowerCurve and ValidationWarnings start as empty lists
 * instead. Helper types for curve points and table rows follow the result type.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.PowerAnalysis
{
    /// <summary>
    /// A plain property bag with no behaviour of its own.
    /// </summary>
    public class PowerAnalysisResult : IAnalysisResult
    {
        /// <summary>
        /// Preset to PowerAnalysis by the initialiser.
        /// </summary>
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.PowerAnalysis;
        public string TestDescription { get; set; }

        // Solved values
        public string SolvedFor { get; set; }
        /// <summary>
        /// The Input* properties hold values the analysis received. They sit beside the Result*
        /// properties, which hold computed values.
        /// </summary>
        public double InputAlpha { get; set; }
        public double InputEffectSize { get; set; }
        public double InputPower { get; set; }
        public int InputN { get; set; }

        /// <summary>
        /// Unlike the NaN-initialised doubles, the int results default to 0, so an unset value
        /// reads as 0.
        /// </summary>
        public int ResultN { get; set; }
        public double ResultPower { get; set; }
        public double ResultEffectSize { get; set; }
        public double ResultAlpha { get; set; }

        // Power curve data (optional)
        public List<PowerCurvePoint> PowerCurve { get; set; } = new List<PowerCurvePoint>();

        // Sample-size table rows
        public List<SampleSizeTableRow> SampleSizeTable { get; set; }

        // Multi-effect power curve
        public List<MultiEffectCurve> MultiEffectCurves { get; set; }

        // Bayesian assurance
        public double BayesianAssurance { get; set; } = double.NaN;

        // Sensitivity curve data (ES vs Power at fixed N)
        public List<SensitivityCurvePoint> SensitivityCurve { get; set; }

        // Precision-based N
        public int PrecisionBasedN { get; set; }
        /// <summary>
        /// This starts as NaN, but its companion PrecisionBasedN is an int that starts at 0.
        /// </summary>
        public double PrecisionCIHalfWidth { get; set; } = double.NaN;

        // Allocation ratio result (Group 2 N)
        public int ResultN_Group2 { get; set; }

        // Dropout-adjusted N
        public int DropoutAdjustedN { get; set; }

        // Multiplicity-corrected alpha
        public double CorrectedAlpha { get; set; } = double.NaN;
        /// <summary>
        /// An int with no initialiser, so it starts at 0 while CorrectedAlpha starts at NaN.
        /// </summary>
        public int CorrectedN { get; set; }

        // Effect size conversions
        public List<(string FromMetric, double Value)> EffectSizeConversions { get; set; }

        // Assumption summary
        public List<(string Assumption, string Status, string Reason)> AssumptionSummary { get; set; }

        // APA text generator
        public string APAText { get; set; }

        // Cross-test comparison
        public List<(string TestType, int N)> CrossTestComparison { get; set; }

        // G*Power notation
        public string GPowerNotation { get; set; }

        // R/Python code generation
        public string RCode { get; set; }
        /// <summary>
        /// Like RCode, this is null until assigned.
        /// </summary>
        public string PythonCode { get; set; }

        // Natural language interpretation
        public string InterpretationText { get; set; }

        // Simulation validation
        public int SimValidation_NSimulations { get; set; }
        /// <summary>
        /// All SimValidation doubles start as NaN. The Power, TypeIError and CI bounds stay NaN
        /// unless assigned.
        /// </summary>
        public double SimValidation_Power { get; set; } = double.NaN;
        public double SimValidation_PowerCILower { get; set; } = double.NaN;
        public double SimValidation_PowerCIUpper { get; set; } = double.NaN;
        public double SimValidation_TypeIError { get; set; } = double.NaN;
        public double SimValidation_TypeIErrorCILower { get; set; } = double.NaN;
        public double SimValidation_TypeIErrorCIUpper { get; set; } = double.NaN;
        /// <summary>
        /// Starts as NaN like the other simulation figures.
        /// </summary>
        public double SimValidation_Discrepancy { get; set; } = double.NaN;
        public double SimValidation_MeanPValue { get; set; } = double.NaN;
        public double SimValidation_MedianPValue { get; set; } = double.NaN;
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public string SimValidation_Verdict { get; set; }
        // Alt. test comparison in simulation
        public double SimValidation_Power_Welch { get; set; } = double.NaN;
        /// <summary>
        /// Starts as NaN, as does the Welch figure above it.
        /// </summary>
        public double SimValidation_Power_MannWhitney { get; set; } = double.NaN;

        // Warnings
        public List<string> ValidationWarnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// A single (N, Power) pair. PowerCurve and MultiEffectCurve.Points both hold lists of these.
    /// </summary>
    public class PowerCurvePoint
    {
        /// <summary>
        /// An int, so fractional sample sizes cannot be stored here.
        /// </summary>
        public int N { get; set; }
        public double Power { get; set; }
    }

    // ── Sample-size table row (effect size × multiple power levels) ─────
    public class SampleSizeTableRow
    {
        /// <summary>
        /// Each row holds one effect size, with NPerPower mapping each desired power to the
        /// required N.
        /// </summary>
        public double EffectSize { get; set; }
        /// <summary>Key = desired power (e.g. 0.80), Value = N required</summary>
        public Dictionary<double, int> NPerPower { get; set; } = new Dictionary<double, int>();
    }

    // ── Multi-effect power curve ────────────────────────────────────────
    public class MultiEffectCurve
    {
        /// <summary>
        /// Each curve pairs one effect size and label with its own list of points, which starts
        /// empty.
        /// </summary>
        public double EffectSize { get; set; }
        public string Label { get; set; }
        public List<PowerCurvePoint> Points { get; set; } = new List<PowerCurvePoint>();
    }

    // ── Sensitivity curve point ─────────────────────────────────────────
    public class SensitivityCurvePoint
    {
        /// <summary>
        /// Unlike PowerCurvePoint, this pairs an effect size, not an N, with a power value.
        /// </summary>
        public double EffectSize { get; set; }
        public double Power { get; set; }
    }
}
