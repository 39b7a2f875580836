/*
 * Carries the outcome of a multinomial logistic regression run: coefficient tables, fit
 * statistics, diagnostics, classification metrics and optional exports. Many optional statistics
 * default to double.NaN rather than 0. ValidationWarnings, CoeffGroups and CategoryLevels start
 * empty, while other collections and arrays stay null until assigned. MultinomialCoeffGroup
 * collects MultinomialCoefficient rows under one category name, and CategoryMetrics holds one
 * category's classification scores.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Main.Interfaces;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.MultinomialRegression
{
    /// <summary>
    /// Only stores values and computes nothing. ReferenceCategory, VIF, ConfusionMatrix,
    /// PerCategoryMetrics and the tuple lists stay null unless the code building the result assigns
    /// them.
    /// </summary>
    public class MultinomialRegressionResult : IAnalysisResult
    {
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.MultinomialLogisticRegression;

        /// <summary>
        /// Starts empty, as do CoeffGroups and CategoryLevels, so entries can be appended without a
        /// null check.
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = [];

        public List<MultinomialCoeffGroup> CoeffGroups { get; set; } = [];

        public List<string> CategoryLevels { get; set; } = [];

        public string ReferenceCategory { get; set; }

        // ── Model fit ──

        public double LogLikelihood { get; set; }
        public double NullLogLikelihood { get; set; }
        public double AIC { get; set; }
        public double BIC { get; set; }

        // ── Pseudo-R² ──

        public double McFaddenR2 { get; set; }
        public double CoxSnellR2 { get; set; }
        public double NagelkerkeR2 { get; set; }
        /// <summary>
        /// Defaults to NaN, unlike McFaddenR2, CoxSnellR2 and NagelkerkeR2, which start at 0. An
        /// unset count measure therefore reads differently from a real zero.
        /// </summary>
        public double CountR2 { get; set; } = double.NaN;
        public double AdjustedCountR2 { get; set; } = double.NaN;

        // ── Likelihood Ratio Test ──

        public double LRChi2 { get; set; } = double.NaN;
        /// <summary>
        /// LRDf, WaldDf and HLDf start at 0 while their statistics start at NaN. To see whether a
        /// test was filled, check the statistic, not the degrees of freedom.
        /// </summary>
        public int LRDf { get; set; }
        public double LRPValue { get; set; } = double.NaN;
        /// <summary>
        /// Each entry pairs a name with its chi-square, degrees of freedom and p-value; the list is
        /// null until assigned.
        /// </summary>
        public List<(string Name, double Chi2, int Df, double PValue)> PredictorLRTests { get; set; }

        // ── Multicollinearity ──

        public double[] VIF { get; set; }
        public double ConditionNumber { get; set; } = double.NaN;

        // ── Classification ──

        public int[,] ConfusionMatrix { get; set; }
        public double Accuracy { get; set; }
        public List<CategoryMetrics> PerCategoryMetrics { get; set; }
        public double MacroF1 { get; set; } = double.NaN;
        public double CohensKappa { get; set; } = double.NaN;

        // ── Predicted probabilities (export) ──

        [JsonIgnore]
        public double[,] PredictedProbabilities { get; set; }

        // ── Post-hoc Power ──

        public double PostHocPower { get; set; } = double.NaN;

        // ── Sample size ──

        public int N { get; set; }
        public int NParameters { get; set; }

        // ── Wald test (overall) ──

        public double WaldChi2 { get; set; } = double.NaN;
        public int WaldDf { get; set; }
        public double WaldPValue { get; set; } = double.NaN;

        // ── Hosmer-Lemeshow ──

        public double HLChi2 { get; set; } = double.NaN;
        public int HLDf { get; set; }
        public double HLPValue { get; set; } = double.NaN;

        // ── Cross-Validation ──

        public double CVAccuracy { get; set; } = double.NaN;
        public double CVLogLoss { get; set; } = double.NaN;

        // ── Robust coefficient groups ──

        public List<MultinomialCoeffGroup> RobustCoeffGroups { get; set; }

        // ── Normal distribution tests ──

        public NormalDistributionTestResult NormalDistributionTestResult { get; set; }

        // ── APA / Assumption / Omnibus ──

        public string APAText { get; set; }
        public List<(string Assumption, string Status, string Detail)> AssumptionSummary { get; set; }
        public List<(string Test, string Statistic, double Value, double PValue, string Decision)> OmnibusSummary { get; set; }

        // ── Residual plot export ──

        public List<(string Category, List<(double Fitted, double ResidualOrPearson)> Points)> ResidualPlotData { get; set; }

        // ── Reproduction code ──

        public string RCode { get; set; }
        public string PythonCode { get; set; }
    }

    /// <summary>
    /// Groups coefficient rows under CategoryName; the list starts empty.
    /// </summary>
    public class MultinomialCoeffGroup
    {
        public string CategoryName { get; set; }
        public List<MultinomialCoefficient> Coefficients { get; set; } = [];
    }

    /// <summary>
    /// One row of a coefficient table: estimate, standard error, z, p-value, and RRR with its
    /// confidence bounds. The class stores these values without checking how they relate.
    /// </summary>
    public class MultinomialCoefficient
    {
        public string Name { get; set; }
        public double Beta { get; set; }
        public double SE { get; set; }
        public double Z { get; set; }
        public double PValue { get; set; }
        public double RRR { get; set; }
        public double RRRLowerCI { get; set; }
        public double RRRUpperCI { get; set; }
    }

    /// <summary>
    /// Support is an int count, while the scores are doubles with no initializer, so an unset score
    /// reads 0 rather than NaN.
    /// </summary>
    public class CategoryMetrics
    {
        public string CategoryName { get; set; }
        public double Sensitivity { get; set; }
        public double Specificity { get; set; }
        public double Precision { get; set; }
        public double F1Score { get; set; }
        public int Support { get; set; }
    }
}
