using Dortetro.Main.Interfaces;
using Dortetro.Analysis.Enums;

namespace Dortetro.Analysis.NestedTTest
{
    /// <summary>
    /// Result of a nested t-test analysis comparing two groups.
    /// </summary>
    public class NestedTTestResult : IAnalysisResult
    {
        /// <summary>
        /// Defaults to NestedTTest so the result reports its type without the caller setting it.
        /// </summary>
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.NestedTTest;

        // --- Group labels ---

        public string Group1Name { get; set; }
        public string Group2Name { get; set; }
        public string VariableName { get; set; }

        // --- Cluster summary ---

        public int NClusters1 { get; set; }
        public int NClusters2 { get; set; }
        /// <summary>
        /// Observation counts per group, as opposed to NClusters1/NClusters2, which count clusters.
        /// </summary>
        public int NTotal1 { get; set; }
        public int NTotal2 { get; set; }

        // --- Cluster means ---

        public double GrandMean1 { get; set; }
        public double GrandMean2 { get; set; }
        public double SDClusters1 { get; set; }
        public double SDClusters2 { get; set; }

        // --- Test results ---

        /// <summary>Difference between the group means.</summary>
        public double MeanDiff { get; set; }

        /// <summary>Cluster-level (nested) t-test: t-value.</summary>
        public double T { get; set; }
        /// <summary>Cluster-level (nested) t-test: degrees of freedom.</summary>
        public double Df { get; set; }
        /// <summary>Cluster-level (nested) t-test: two-tailed p-value.</summary>
        public double PValue { get; set; }

        /// <summary>Containment degrees of freedom (K1 + K2 − 2).</summary>
        public double DfContainment { get; set; }
        /// <summary>Satterthwaite degrees of freedom.</summary>
        public double DfSatterthwaite { get; set; }

        // --- Effect sizes ---

        /// <summary>Cohen's d (cluster-level).</summary>
        public double CohensD { get; set; }
        /// <summary>Hedges' g (cluster-level).</summary>
        public double HedgesG { get; set; }
        /// <summary>REML-based Cohen's d (D = (μ₁ − μ₂) / σ_RE).</summary>
        public double CohensDReml { get; set; }

        // --- Confidence intervals ---

        public double CohensDCILower { get; set; }
        public double CohensDCIUpper { get; set; }

        /// <summary>Lower CI limit of the mean difference.</summary>
        public double DiffCILower { get; set; }
        /// <summary>Upper CI limit of the mean difference.</summary>
        public double DiffCIUpper { get; set; }

        /// <summary>Bootstrap CI lower limit for the mean difference.</summary>
        public double BootstrapCILower { get; set; }
        /// <summary>Bootstrap CI upper limit for the mean difference.</summary>
        public double BootstrapCIUpper { get; set; }

        // --- ICC / design effect ---

        public double ICC { get; set; }
        public double DesignEffect { get; set; }
        public double MeanClusterSize { get; set; }

        // --- Assumption tests ---

        /// <summary>Per-group Shapiro‑Wilk (group_name, W, p).</summary>
        public List<(string GroupName, double W, double P)> ShapiroWilkPerGroup { get; set; } = [];
        public double ShapiroWilkW { get; set; }
        public double ShapiroWilkP { get; set; }

        public double LeveneF { get; set; }
        public double LeveneP { get; set; }

        // --- Heteroskedasticity tests ---

        /// <summary>Brown‑Forsythe test for homogeneity of variances.</summary>
        public double BrownForsytheF { get; set; }
        public double BrownForsytheP { get; set; }

        // --- Permutation ---

        /// <summary>Permutation p‑value for the nested t‑test.</summary>
        public double PermutationPValue { get; set; }
        public int PermutationCount { get; set; }

        // --- Model diagnostics ---

        public double ResidualSkewness { get; set; }
        public double ResidualKurtosis { get; set; }
        public bool UsedREML { get; set; }
        public double NestedSD { get; set; }
        public double ResidualSD { get; set; }

        // --- Nesting LRT (for REML models) ---

        public double NestingChiSquared { get; set; }
        public double NestingPValue { get; set; }

        /// <summary>Standard error of the mean difference (cluster-level).</summary>
        public double SEDiff { get; set; }

        /// <summary>Analysis method label.</summary>
        public string MethodLabel { get; set; }

        /// <summary>Cluster statistics for header section.</summary>
        public List<ClusterInfo> Clusters { get; set; } = new();

        // --- Model-Based SS Decomposition ---
        public double SSGroups { get; set; }
        public double SSClusters { get; set; }
        public double SSWithin { get; set; }
        public double SSTotal { get; set; }

        public int DfGroups { get; set; }
        public int DfClusters { get; set; }
        public int DfWithin { get; set; }

        public double MSGroups { get; set; }
        public double MSClusters { get; set; }
        public double MSWithin { get; set; }

        // --- F-tests ---
        public double FGroups { get; set; }
        public double PValueFGroups { get; set; }

        public double FClusters { get; set; }
        public double PValueFClusters { get; set; }

        // Post-hoc power analysis
        public double PostHocPower { get; set; }

        // For Mixed models: Marginal and Conditional R^2
        public double MarginalR2 { get; set; }
        public double ConditionalR2 { get; set; }

        // Residual Normality test
        public double ResidualShapiroWilkW { get; set; }
        public double ResidualShapiroWilkP { get; set; }

        // --- Advanced Output Features ---
        public List<(string Group, double W, double P)> ClusterResidualSWPerGroup { get; set; } = [];
        public List<(string GroupName, string ClusterName, double LooDiff, double Se, double T)> LeaveOneClusterOut { get; set; } = [];
        public List<(string GroupName, string ClusterName, double Mean, double CILower, double CIUpper, int N)> ForestPlotData { get; set; } = [];
        public List<(string GroupName, string ClusterName, double Residual, bool IsOutlier)> CooksDistances { get; set; } = [];
        public List<(double Group1Val, double Group2Val, double Residual, double Fitted)> StandardizedResiduals { get; set; } = [];
        public List<(string GroupName, string ClusterName, double Diff, double StdErr, double T)> CaterpillarPlotData { get; set; } = [];
        /// <summary>
        /// P is stored as text, so formatted values such as "&lt; .001" are kept as they are.
        /// </summary>
        public List<(string Source, double SS, double F, string P)> OmnibusSummary { get; set; } = [];
        
        /// <summary>
        /// NaN marks that no interval for the between-cluster variance was computed, which is
        /// different from an interval that runs to zero.
        /// </summary>
        public double SigmaB2_CILower { get; set; } = double.NaN;
        public double SigmaB2_CIUpper { get; set; } = double.NaN;

        /// <summary>
        /// Starts empty. Entries are added as checks fail, so an empty list means no check raised a
        /// warning.
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = [];
        
        // --- New Validation & Power ---
        public double BCaBootstrapCILower { get; set; }
        public double BCaBootstrapCIUpper { get; set; }
        public double WilcoxonU { get; set; }
        public double WilcoxonP { get; set; }
        public double GlassDelta1 { get; set; }
        public double GlassDelta2 { get; set; }

        // TOST (Two One-Sided Tests) for Equivalence
        public double TOSTtLower { get; set; }
        public double TOSTtUpper { get; set; }
        public double TOSTpLower { get; set; }
        public double TOSTpUpper { get; set; }
        public double EquivalenceBound { get; set; }
        public bool IsEquivalent { get; set; }

        // Bayes Factor (BIC approximation)
        public double BayesFactor10 { get; set; }

        // ICC CI
        public double ICCCILower { get; set; }
        public double ICCCIUpper { get; set; }

        // Power-up
        public int RequiredClustersPerGroup { get; set; }

        // Effect magnitude assessment
        public double EtaSquared { get; set; }
        public double OmegaSquared { get; set; }
        public string MethodRecommendation { get; set; } // Which method is recommended and why

        // Heteroscedastic variance components per group
        public double HetSigmaE2_1 { get; set; }
        public double HetSigmaE2_2 { get; set; }
        public bool UsedHeteroscedastic { get; set; }

        public double MinDetectableEffect { get; set; }

        // Cluster-size adequacy checks
        public double ClusterSizeCV { get; set; }           // CV = SD / Mean of cluster sizes
        public int MinClusterSize { get; set; }             // smallest cluster
        public int MaxClusterSize { get; set; }             // largest cluster
        public string ClusterImbalanceWarning { get; set; }

        // Profile-likelihood CI for ICC (asymmetric)
        public double ProfileCILower { get; set; }
        public double ProfileCIUpper { get; set; }

        // Kenward-Roger adjusted DF & p-value for REML model comparison
        public double DfKenwardRoger { get; set; } = double.NaN;
        public double T_KR { get; set; } = double.NaN;
        public double PValue_KR { get; set; } = double.NaN;

        // Variance Partition Coefficient (VPC) & R-style Model Metrics
        public double VPC_Cluster { get; set; } = double.NaN;
        public double VPC_Residual { get; set; } = double.NaN;
        public double VPC_Fixed { get; set; } = double.NaN;
        
        /// <summary>
        /// The AIC, BIC and REML criteria start as NaN because they exist only when the full and
        /// null models were fitted.
        /// </summary>
        public double FullAIC { get; set; } = double.NaN;
        public double FullBIC { get; set; } = double.NaN;
        public double NullAIC { get; set; } = double.NaN;
        public double NullBIC { get; set; } = double.NaN;
        
        public double FullRemlCriterion { get; set; } = double.NaN;
        public double NullRemlCriterion { get; set; } = double.NaN;
        /// <summary>
        /// ModelCompLRT_Chi2 and ModelCompLRT_P stay NaN when the model comparison did not run.
        /// </summary>
        public double ModelCompLRT_Chi2 { get; set; } = double.NaN;
        public double ModelCompLRT_P { get; set; } = double.NaN;

        // Effective sample size / cluster adequacy
        public double EffectiveN1 { get; set; }            // Kish's N_eff for group 1
        public double EffectiveN2 { get; set; }            // Kish's N_eff for group 2
        /// <summary>
        /// Example: clusters of 11 with ICC 0.1 give DEFF 1 + 10·0.1 = 2, which halves the
        /// effective N.
        /// </summary>
        public double DEFF1 { get; set; }                  // 1 + (m₁−1)·ICC per group
        public double DEFF2 { get; set; }

        // Winsorized variance robust t‑test
        public double WinsorizedT { get; set; }
        public double WinsorizedP { get; set; }
        public double WinsorizedMeanDiff { get; set; }

        // Prediction interval for cluster-level difference
        public double PredictionCILower { get; set; }      // PI lower for difference of two new cluster means
        public double PredictionCIUpper { get; set; }

        // Cluster-robust (nesting-aware) SE
        public double ClusterRobustSE { get; set; }
        public double ClusterRobustT { get; set; }
        public double ClusterRobustP { get; set; }

        // Cliff's delta non-parametric effect size
        public double CliffsDelta { get; set; }            // −1 to +1
        public double CliffsDeltaCILower { get; set; }
        public double CliffsDeltaCIUpper { get; set; }

        // Common language effect size (probability of superiority)
        public double CLES { get; set; }                   // P(x₁ > x₂), range 0–1

        // Methods section prose for reporting
        public string MethodsSectionText { get; set; } // Full Methods paragraph ready to copy

        public double ICES { get; set; }

        // Reproducible script generation
        public string RCode { get; set; }
        public string PythonCode { get; set; }
    }
}
