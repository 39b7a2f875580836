/*
 * Gathers the numbers and tables a one-way analysis run can produce: the F test and its ANOVA
 * table, parametric and rank-based effect sizes, assumption tests, post-hoc and planned-contrast
 * results, power, Bayesian, permutation, robust and diagnostic outputs, and generated report text.
 * Many double statistics default to NaN so a consumer can tell an unfilled value from a real zero.
 * The ANOVA-table sums, degrees of freedom and point effect sizes default to zero instead.
 * WelchAnova writes its statistic and p-value into FTestStatistic and FTestPValue.
 */
using System.Collections.Generic;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.VarianceTests;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.OneWayAnova
{
    public class OneWayAnovaResult : IAnalysisResult
    {
        // F-test (Anova / Welch when assumption not met)
        public double FTestStatistic { get; set; }
        /// <summary>
        /// WelchAnova overwrites both this value and the statistic above on the result object
        /// passed to it, so these fields hold whichever F-type test wrote last.
        /// </summary>
        public double FTestPValue { get; set; }

        // ANOVA table
        public double BetweenSumOfSquares { get; set; }
        public double WithinSumOfSquares { get; set; }
        public double TotalSumOfSquares { get; set; }

        public int BetweenDF { get; set; }
        public int WithinDF { get; set; }
        public int TotalDF { get; set; }

        public double BetweenMeanSquares { get; set; }
        public double WithinMeanSquares { get; set; }
        public double TotalMeanSquares { get; set; }

        // Effect sizes (parametric)
        public double EtaSquared { get; set; }
        public double OmegaSquared { get; set; }
        public double EpsilonSquared { get; set; }
        public double CohensF { get; set; }

        // Effect sizes (Kruskal-Wallis)
        public double KW_EpsilonSquared { get; set; }
        public double KW_EtaSquaredH { get; set; }

        // Residuals & fitted values (flat, for diagnostic plots)
        public double[] Residuals { get; set; } 
        public double[] FittedValues { get; set; }
        public double[][] GroupArrays { get; set; }
        public string[] GroupNames { get; set; }

        // KW test
        public double KruskalWallisH { get; set; } = double.NaN;
        public double KruskalWallisExactP { get; set; } = double.NaN;
        public double ExactPValue { get; set; } = double.NaN;
        public double KruskalWallisP { get; set; } = double.NaN;

        // Assumption tests
        public double LeveneF { get; set; } = double.NaN;
        public double LeveneP { get; set; } = double.NaN;

        public double BartlettT { get; set; } = double.NaN;
        public double BartlettP { get; set; } = double.NaN;

        public double BrownForsytheF { get; set; } = double.NaN;
        public double BrownForsytheP { get; set; } = double.NaN;

        public double BF_AnovaFStar { get; set; } = double.NaN;
        public double BF_AnovaPValue { get; set; } = double.NaN;
        public double BF_AnovaDf1 { get; set; } = double.NaN;
        public double BF_AnovaDf2 { get; set; } = double.NaN;

        public double WelchF { get; set; } = double.NaN;
        public double WelchP { get; set; } = double.NaN;

        // Follow-up tests
        public TukeyTestResult TukeyTestResult { get; set; }
        public ScheffeTestResult ScheffeTestResult { get; set; }
        public GamesHowellTestResult GamesHowellTestResult { get; set; }
        public FisherLSDTestResult FisherLSDTestResult { get; set; }
        public DunnettsTestResult DunnetsTestResult { get; set; }
        public DunnsTestResult DunnsTestResult { get; set; }
        public ConoverImanTestResult ConoverImanTestResult { get; set; }

        /// <summary>
        /// Starts empty rather than null, so lookups and enumeration need no null check, whereas
        /// the named test-result properties above start null.
        /// </summary>
        public Dictionary<PostHocKey, PostHocTable> PostHocResults { get; set; } = new();

        // Planned contrasts
        public List<ContrastResult> ContrastResults { get; set; }

        // CI for effect sizes
        public double EtaSquaredCILower { get; set; } = double.NaN;
        public double EtaSquaredCIUpper { get; set; } = double.NaN;
        public double OmegaSquaredCILower { get; set; } = double.NaN;
        public double OmegaSquaredCIUpper { get; set; } = double.NaN;
        public double CohensFCILower { get; set; } = double.NaN;
        public double CohensFCIUpper { get; set; } = double.NaN;

        // Post-hoc power
        public double PostHocPower { get; set; } = double.NaN;
        public double MinDetectableEffect { get; set; } = double.NaN;

        // Normality tests per group
        public NormalDistributionTestResult NormalDistributionTestResult { get; set; }

        // Variance tests
        public VarianceTestResult VarianceTestResult { get; set; }

        // Sidak adjusted p-values: (groupA, groupB, rawP, adjP, meanDiff, significance)
        public List<(string A, string B, double Raw, double Adj, double MeanDiff, string Sig)> SidakResults { get; set; }

        // Model comparison AIC: (Model, logL, AIC)
        public List<(string Model, double LogL, double AIC)> ModelComparisonAIC { get; set; }

        // Sample size suggestions for follow-up planning
        public int APrioriN { get; set; }           // n for 80% power
        public int APrioriN90 { get; set; }         // n for 90% power
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.OneWayAnova;

        /// <summary>
        /// Defaults to 0, while the Bayes factor and permutation p-value beside it default to NaN.
        /// </summary>
        public int PermutationFCount { get; set; }
        public double BayesFactor10 { get; set; } = double.NaN;
        public double PermutationFPValue { get; set; } = double.NaN;

        public string APAText { get; set; }
        public string RCode { get; set; }
        public string PythonCode { get; set; }

        // Log transform flag
        public bool IsLogTransformed { get; set; }

        // Outlier detection
        public double[][] OriginalGroupArrays { get; set; } // pre-transform for outlier detection
        public double[] CooksDistance { get; set; }
        public double[] Leverage { get; set; }
        /// <summary>
        /// Each entry pairs an observation index and its group with the residual, Cook's distance
        /// and a flag string.
        /// </summary>
        public List<(int Index, string Group, double Residual, double CooksD, string Flag)> InfluentialObs { get; set; }

        // Bootstrap CI
        public List<(string Group, double Mean, double Lower, double Upper)> BootstrapMeanCIs { get; set; }

        // Steel-Dwass
        public List<(string A, string B, double Z, double P)> SteelDwassResults { get; set; }

        // Bayesian post-hoc
        public List<(string A, string B, double BF10, double BF01)> BayesianPostHocResults { get; set; }

        // Prediction intervals
        public List<(string Group, double Mean, double Lower, double Upper)> PredictionIntervals { get; set; }

        // Validation & summary
        public List<string> ValidationWarnings { get; set; } = new List<string>();
        public List<(string Assumption, string Test, string Verdict)> AssumptionSummary { get; set; } = new List<(string, string, string)>();

        // Jonckheere-Terpstra trend test
        public double JonckheereT { get; set; } = double.NaN;
        public double JonckheerePValue { get; set; } = double.NaN;
        public double JonckheereZ { get; set; } = double.NaN;

        // Trimmed means ANOVA (Yuen's test for k-group)
        public double TrimmedF { get; set; } = double.NaN;
        public double TrimmedP { get; set; } = double.NaN;
        public double TrimmedDF1 { get; set; } = double.NaN;
        public double TrimmedDF2 { get; set; } = double.NaN;
        /// <summary>
        /// Stored as doubles, separately from the integer BetweenDF and WithinDF, because Welch
        /// degrees of freedom are generally fractional.
        /// </summary>
        public double WelchDF1 { get; set; } = double.NaN;
        public double WelchDF2 { get; set; } = double.NaN;
    }

    /// <summary>
    /// Pairs a contrast name with its coefficient array; the parameter's PlannedContrasts list
    /// holds these.
    /// </summary>
    public class PlannedContrast
    {
        public string Name { get; set; }
        public double[] Coefficients { get; set; }
    }

    /// <summary>
    /// Outcome of one contrast: estimate, standard error, t statistic with integer df, p-value,
    /// interval bounds and a significance flag.
    /// </summary>
    public class ContrastResult
    {
        public string Name { get; set; }
        public double[] Coefficients { get; set; }
        public double Estimate { get; set; }
        public double SE { get; set; }
        public double TStatistic { get; set; }
        public int DF { get; set; }
        public double PValue { get; set; }
        public double CILower { get; set; }
        public double CIUpper { get; set; }
        public bool Significant { get; set; }
    }
}
