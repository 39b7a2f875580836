/*
 * Carries one regression result's fit statistics, residual diagnostics, plot series and generated
 * code and report text. The class is abstract, so only derived result classes are created, and it
 * has no behaviour of its own, only settable properties.
 */
using System.Collections.Generic;
using Dortetro.Analysis.NormalDistributionTests;

namespace Dortetro.Analysis.Regression
{
    public abstract class RegressionResultEntryBase
    {
        public double R2 { get; set; }
        public double AdjustedR2 { get; set; }
        public string GroupName { get; set; }
        public int N { get; set; }

        public double[] StandardErrors { get; set; }
        public double[] Residuals { get; set; }
        /// <summary>
        /// These four statistics default to NaN, so one that is never set reads as not a number
        /// rather than as a real zero.
        /// </summary>
        public double DurbinWatsonStatistic { get; set; } = double.NaN;
        public double DurbinWatsonPValue { get; set; } = double.NaN;
        public double BreuschPaganStatistic { get; set; } = double.NaN;
        public double BreuschPaganPValue { get; set; } = double.NaN;
        public double[] FittedValues { get; set; }
        public double[] Leverage { get; set; }
        public double[] CooksDistance { get; set; }
        public double[] StandardizedResiduals { get; set; }
        public List<XYTuple> FunctionPoints { get; set; }
        public List<XYTuple> UpperConfidenceBand { get; set; }
        public List<XYTuple> LowerConfidenceBand { get; set; }
        public double AIC { get; set; }
        public double BIC { get; set; }
        public NormalDistributionTestResult NormalDistributionTestResult { get; set; }
        public List<(double theoretical, double observed)> QQPlotData { get; set; }
        public List<(double fitted, double residual)> ResidualVsFitted { get; set; }
        public List<XYTuple> UpperPredictionBand { get; set; }
        public List<XYTuple> LowerPredictionBand { get; set; }
        /// <summary>
        /// Starts as an empty list, so warnings can be added without creating it first, unlike the
        /// other list properties, which start null.
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = new List<string>();
        /// <summary>
        /// Also NaN by default, which keeps an unset condition number apart from a computed one.
        /// </summary>
        public double ConditionNumber { get; set; } = double.NaN;
        public List<(string check, string factor, double statistic, double pValue, string flag)> OmnibusSummary { get; set; }
        public string RCode { get; set; }
        public string PythonCode { get; set; }
        public string APAText { get; set; }
        public double[] RobustSE { get; set; }
    }
}
