/*
 * Carries what a Poisson regression run reports: fit statistics, coefficient tables,
 * per-observation arrays, diagnostic test results, alternative-model fits and generated text. Many
 * numbers default to NaN and optional sections default to null, so a reader can tell a field that
 * was never set from a real zero. PoissonCoefficient holds one coefficient row and is reused for
 * the main, robust, ZIP count and ZIP inflation tables.
 */
using System.Text.Json.Serialization;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.PoissonRegression
{
    public class PoissonRegressionResult : IAnalysisResult
    {
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.PoissonRegression;
        public List<PoissonCoefficient> Coefficients { get; set; } = new();
        public double LogLikelihood { get; set; }
        public double NullLogLikelihood { get; set; }
        public double NullDeviance { get; set; }
        public double ResidualDeviance { get; set; }
        public double AIC { get; set; }
        public double BIC { get; set; }
        public double McFaddenR2 { get; set; }
        /// <summary>
        /// Defaults to 1.0, the plain Poisson case in which the variance equals the mean.
        /// </summary>
        public double DispersionParameter { get; set; } = 1.0;
        /// <summary>
        /// N and NParameters stay 0 until set, with no NaN marker like many of the fields below.
        /// </summary>
        public int N { get; set; }
        public int NParameters { get; set; }
        public double PearsonChi2 { get; set; }
        public double DevianceGOF { get; set; }
        /// <summary>
        /// NaN until a p-value is stored, while DevianceGOF itself defaults to 0.
        /// </summary>
        public double DevianceGOFPValue { get; set; } = double.NaN;
        public double PearsonGOFPValue { get; set; } = double.NaN;
        public int ObservedZeros { get; set; }
        public double ExpectedZeros { get; set; }
        public bool SuggestZeroInflated { get; set; }
        public double CameronTrivediT { get; set; }
        public double CameronTrivediP { get; set; }
        public string MethodUsed { get; set; } = "Poisson";
        /// <summary>
        /// The per-observation arrays are marked JsonIgnore, so System.Text.Json leaves them out,
        /// and a serialized result keeps only the summary values.
        /// </summary>
        [JsonIgnore] public double[]? FittedValues { get; set; }
        [JsonIgnore] public double[]? Residuals { get; set; }
        [JsonIgnore] public double[]? DevianceResiduals { get; set; }
        [JsonIgnore] public double[]? PearsonResiduals { get; set; }
        [JsonIgnore] public double[]? CooksDistance { get; set; }
        [JsonIgnore] public double[]? Leverage { get; set; }
        /// <summary>
        /// Observed counts stored as ints, unlike the double arrays above.
        /// </summary>
        [JsonIgnore] public int[]? ObservedY { get; set; }

        /// <summary>
        /// Not marked JsonIgnore, so the VIF values are kept when the result is serialized.
        /// </summary>
        public double[]? VIF { get; set; }
        public double ConditionNumber { get; set; } = double.NaN;
        /// <summary>
        /// One entry per predictor, holding a log-likelihood, a change in degrees of freedom and a
        /// p-value.
        /// </summary>
        public List<(string Predictor, double LogLik, int DeltaDf, double PValue)>? LRTests { get; set; }
        public double PostHocPower { get; set; } = double.NaN;
        public double CVDeviance { get; set; } = double.NaN;
        public double CVMAE { get; set; } = double.NaN;
        public double VuongZ { get; set; } = double.NaN;
        public double VuongPValue { get; set; } = double.NaN;
        public string? VuongConclusion { get; set; }
        public double WaldChi2 { get; set; } = double.NaN;
        public double WaldPValue { get; set; } = double.NaN;
        /// <summary>
        /// Stays 0 while WaldChi2 and WaldPValue stay NaN.
        /// </summary>
        public int WaldDf { get; set; }
        public List<PoissonCoefficient>? RobustCoefficients { get; set; }
        public double LRChi2 { get; set; } = double.NaN;
        public double LRPValue { get; set; } = double.NaN;
        public double NBTheta { get; set; } = double.NaN;
        public double NBAIC { get; set; } = double.NaN;
        public double NBLogLikelihood { get; set; } = double.NaN;
        public double ZIPAIC { get; set; } = double.NaN;
        public double ZIPLogLikelihood { get; set; } = double.NaN;
        public List<PoissonCoefficient>? ZIPCountCoefficients { get; set; }
        public List<PoissonCoefficient>? ZIPInflationCoefficients { get; set; }
        public NormalDistributionTestResult? NormalDistributionTestResult { get; set; }
        public string? APAText { get; set; }
        /// <summary>
        /// Starts empty rather than null, so warnings can be appended directly.
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = new();

        /// <summary>
        /// Each named tuple pairs a test with its result text and a Status label.
        /// </summary>
        public List<(string Test, string Result, string Status)>? AssumptionSummary { get; set; }
        public List<(string Test, string Statistic, double PValue, double EffectSize, string Interpretation)>? OmnibusSummary { get; set; }

        public List<(double Fitted, double Residual)>? DevianceResidualVsFitted { get; set; }
        public List<(double Fitted, double Residual)>? PearsonResidualVsFitted { get; set; }
        public List<(double Theoretical, double Observed)>? QQPlotData { get; set; }
        public string? RCode { get; set; }
        public string? PythonCode { get; set; }
    }

    /// <summary>
    /// One row of a coefficient table: estimate, standard error, z statistic, p-value, and the IRR
    /// with its lower and upper interval bounds.
    /// </summary>
    public class PoissonCoefficient
    {
        public string Name { get; set; }
        public double Beta { get; set; }
        public double SE { get; set; }
        public double Z { get; set; }
        public double PValue { get; set; }
        public double IRR { get; set; }
        public double IRRLowerCI { get; set; }
        public double IRRUpperCI { get; set; }
    }
}
