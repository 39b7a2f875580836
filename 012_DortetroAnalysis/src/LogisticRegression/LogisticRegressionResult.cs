using System.Collections.Generic;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.LogisticRegression
{
    /// <summary>
    /// Pure math result record — no UI state, no persisted presentation options.
    /// </summary>
    public class LogisticRegressionResult : IAnalysisResult
    {
        /// <summary>
        /// Math-only result. Per-observation arrays marked JsonIgnore are not serialized, so they
        /// are null on a result restored from JSON.
        /// </summary>
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.LogisticRegression;

        public List<LogRegCoefficient> Coefficients { get; set; } = new();

        public double LogLikelihood { get; set; }
        public double NullLogLikelihood { get; set; }
        public double NullDeviance { get; set; }
        public double ResidualDeviance { get; set; }
        public double AIC { get; set; }
        public double BIC { get; set; }
        public double McFaddenR2 { get; set; }
        public double NagelkerkeR2 { get; set; }
        public double CoxSnellR2 { get; set; }
        public int N { get; set; }
        public int NParameters { get; set; }

        public double AUC { get; set; }
        public List<ROCPoint> ROCCurve { get; set; } = new();
        /// <summary>
        /// 0.5 is the default until a cutoff is chosen.
        /// </summary>
        public double OptimalCutoff { get; set; } = 0.5;

        public Analysis.ClusterValidation.OperatingPointResult OperatingPointAtDefault { get; set; }
        public Analysis.ClusterValidation.OperatingPointResult OperatingPointAtYouden { get; set; }

        public List<Analysis.ClusterValidation.OperatingPointResult> ThresholdSweep { get; set; }

        public int TP { get; set; }
        public int FP { get; set; }
        public int TN { get; set; }
        public int FN { get; set; }
        public double Accuracy { get; set; }
        public double Sensitivity { get; set; }
        public double Specificity { get; set; }

        /// <summary>
        /// Per-row arrays are kept out of JSON to keep saved results small. Anything that reads
        /// them must handle null after reload.
        /// </summary>
        [JsonIgnore] public double[] PredictedProbabilities { get; set; }
        [JsonIgnore] public double[] DevianceResiduals { get; set; }
        [JsonIgnore] public double[] PearsonResiduals { get; set; }
        [JsonIgnore] public double[] Leverage { get; set; }
        [JsonIgnore] public double[] CooksDistance { get; set; }
        [JsonIgnore] public int[] ObservedY { get; set; }

        /// <summary>
        /// FirstXName is serialized but FirstXValues is not. After reload the name can be present
        /// without its values.
        /// </summary>
        [JsonIgnore] public double[] FirstXValues { get; set; }
        public string FirstXName { get; set; }

        public double[] VIF { get; set; }
        public List<(string PredictorName, double TStatistic, double PValue)> BoxTidwellResults { get; set; }
        
        public List<(string Contrast, double ChiSq, int Df, double P)> LRTests { get; set; }
        public int WaldDf { get; set; }

        /// <summary>
        /// NaN marks "not computed", for example when the Hosmer-Lemeshow test is switched off.
        /// Consumers should test with double.IsNaN rather than comparing to 0.
        /// </summary>
        public double HosmerLemeshowChi2 { get; set; } = double.NaN;
        /// <summary>
        /// Eight degrees of freedom matches the ten-group Hosmer-Lemeshow design: 10 − 2 = 8.
        /// </summary>
        public int HosmerLemeshowDf { get; set; } = 8;
        public double HosmerLemeshowP { get; set; } = double.NaN;
        public double ConditionNumber { get; set; } = double.NaN;
        /// <summary>
        /// Empty string, not null, means no separation message. HasSeparation is the flag to branch
        /// on.
        /// </summary>
        public string SeparationWarning { get; set; } = "";

        public Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestResult NormalDistributionTestResult { get; set; }

        public string APAText { get; set; }

        public List<(string Name, string Assumption, string Detail)> AssumptionSummary { get; set; }

        public List<(string Test, string Statistic, double Value, double PValue, string Conclusion)> OmnibusSummary { get; set; }

        /// <summary>
        /// Post-hoc observed power for the logistic regression model.
        /// </summary>
        public double PostHocPower { get; set; } = double.NaN;

        /// <summary>
        /// False by default, so a result where the check was never run reads the same as one with
        /// no separation.
        /// </summary>
        public bool HasSeparation { get; set; } = false;

        public double OverdispersionRatio { get; set; } = double.NaN;

        public double OverdispersionPValue { get; set; } = double.NaN;

        public bool IsOverdispersed { get; set; } = false;

        /// <summary>
        /// Stay NaN unless cross-validation ran.
        /// </summary>
        public double CVAUC { get; set; } = double.NaN;
        public double CVBrierScore { get; set; } = double.NaN;

        /// <summary>
        /// Warnings generated during logistic regression preparation.
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = new();

        /// <summary>
        /// Standardized coefficients.
        /// </summary>
        [JsonIgnore]
        public double[] StandardizedCoefficients { get; set; }

        /// <summary>
        /// Average marginal effects per predictor.
        /// </summary>
        public List<(string PredictorName, double AME, double AME_SE, double AME_CI_Lower, double AME_CI_Upper)> MarginalEffects { get; set; }

        /// <summary>
        /// Wald chi-square statistic.
        /// </summary>
        public double WaldChi2 { get; set; } = double.NaN;

        /// <summary>
        /// Wald chi-square p-value.
        /// </summary>
        public double WaldPValue { get; set; } = double.NaN;

        /// <summary>
        /// Likelihood ratio chi-square = 2 * (LL_full - LL_null).
        /// </summary>
        public double LRChi2 { get; set; } = double.NaN;

        /// <summary>
        /// Likelihood ratio chi-square p-value.
        /// </summary>
        public double LRPValue { get; set; } = double.NaN;

        /// <summary>
        /// Precision score: TP / (TP + FP).
        /// </summary>
        public double Precision { get; set; } = double.NaN;

        /// <summary>
        /// Recall score: TP / (TP + FN) (same as sensitivity).
        /// </summary>
        public double Recall { get; set; } = double.NaN;

        /// <summary>
        /// F1 = 2 \u00D7 (Precision \u00D7 Recall) / (Precision + Recall).
        /// </summary>
        public double F1Score { get; set; } = double.NaN;

        /// <summary>
        /// Matthews Correlation Coefficient: 
        /// (TP*TN - FP*FN) / sqrt((TP+FP) * (TP+FN) * (TN+FP) * (TN+FN)).
        /// </summary>
        public double MCC { get; set; } = double.NaN;

        /// <summary>
        /// Brier Score: mean of (predicted - actual)^2. Lower is better.
        /// </summary>
        public double BrierScore { get; set; } = double.NaN;

        /// <summary>
        /// Log Loss (cross-entropy): -mean(y*log(p) + (1-y)*log(1-p)). Lower is better.
        /// </summary>
        public double LogLoss { get; set; } = double.NaN;

        /// <summary>
        /// These lists have no initializer and stay null when the corresponding feature did not
        /// run.
        /// </summary>
        public List<string> StepwiseLog { get; set; }

        public List<string> FinalPredictorNames { get; set; }

        public List<string> InteractionNames { get; set; }

        /// <summary>
        /// The logistic method used for computation.
        /// </summary>
        public string MethodUsed { get; set; }

        /// <summary>
        /// R code for reproducing the logistic regression.
        /// </summary>
        public string RCode { get; set; }

        /// <summary>
        /// Python code for reproducing the logistic regression.
        /// </summary>
        public string PythonCode { get; set; }

        public List<(double PredictedProbability, double DevianceResidual)> DevianceResidualVsFitted { get; set; }

        public List<(double LeverageValue, double StandardizedResidual)> LeveragePlotData { get; set; }
    }

    /// <summary>
    /// One row of the coefficient table. OddsRatio and its CI bounds are on the exp(β) scale, while
    /// Beta and SE are on the logit scale.
    /// </summary>
    public class LogRegCoefficient
    {
        public string Name { get; set; }
        public double Beta { get; set; }
        public double SE { get; set; }
        public double Z { get; set; }
        public double PValue { get; set; }
        public double OddsRatio { get; set; }
        public double ORLowerCI { get; set; }
        public double ORUpperCI { get; set; }
    }

    /// <summary>
    /// One point of the ROC curve. Both rates lie in [0, 1].
    /// </summary>
    public class ROCPoint
    {
        public double FPR { get; set; }
        public double TPR { get; set; }
    }

}
