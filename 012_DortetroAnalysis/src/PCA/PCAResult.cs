/*
 * Carries every output of one principal component analysis: eigenvalues and variance shares,
 * loadings, scores, adequacy tests, retention-criterion counts, rotation, validation and
 * diagnostics, plus text summaries and reproduction code. Most members are plain settable
 * properties that stay null, or 0 for numbers, until the matching step fills them.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.PCA;

public class PCAResult : IAnalysisResult
{
    /// <summary>
    /// Defaults to PCA, so the result type is known without being set.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.PCA;
    public int NComponents { get; set; }
    public double[] Eigenvalues { get; set; }
    public double[] ProportionExplained { get; set; }
    public double[] CumulativeExplained { get; set; }
    /// <summary>
    /// Matrices are two-dimensional arrays and stay null until assigned, so a skipped step leaves
    /// its matrix absent.
    /// </summary>
    public double[,] Loadings { get; set; }
    public double[,] Scores { get; set; }
    public string[] GroupLabels { get; set; }
    public int N { get; set; }
    public double TotalVariance { get; set; }
    public int KaiserComponents { get; set; }
    public double[,] AntiImageCorrelation { get; set; }
    public double[,] ReproducedCorrelation { get; set; }
    /// <summary>
    /// NaN, like OutlierThreshold and ProportionLargeResiduals, marks a value as not computed, so
    /// it cannot be mistaken for a real zero.
    /// </summary>
    public double RMSR { get; set; } = double.NaN;

    // Communalities
    public double[] Communalities { get; set; }

    // KMO adequacy
    public double KMO { get; set; }
    /// <summary>
    /// One adequacy value per variable, beside the overall KMO.
    /// </summary>
    public double[] KMOPerVariable { get; set; }

    // Bartlett test
    public double BartlettChi2 { get; set; }
    public int BartlettDF { get; set; }
    /// <summary>
    /// Bartlett's test comes as a chi-squared value with its degrees of freedom and p-value.
    /// </summary>
    public double BartlettP { get; set; }

    // Correlation matrix (original data)
    public double[,] CorrelationMatrix { get; set; }

    // Rotated loadings
    public double[,] RotatedLoadings { get; set; }
    public string RotationMethodUsed { get; set; }
    /// <summary>
    /// Left null unless a rotation sets it.
    /// </summary>
    public double[,] ComponentCorrelation { get; set; }

    // Broken-Stick
    public double[] BrokenStickValues { get; set; }
    public int BrokenStickComponents { get; set; }

    // Parallel Analysis
    public double[] ParallelAnalysisValues { get; set; }
    /// <summary>
    /// Each retention method stores its curve values beside the component count it suggests.
    /// </summary>
    public int ParallelAnalysisComponents { get; set; }

    // Kneedle (int)
    public int KneedleComponents { get; set; }

    // VSS
    public double[] VSSValues { get; set; }
    public int VSSOptimalK { get; set; }

    // MAP
    public double[] MAPValues { get; set; }
    public int MAPOptimalK { get; set; }

    // Bootstrap Loading CIs
    public double[,] LoadingsCILower { get; set; }
    /// <summary>
    /// Lower and upper bound matrices are kept separately for the bootstrap loading intervals.
    /// </summary>
    public double[,] LoadingsCIUpper { get; set; }

    // Parallel Analysis 95%
    public double[] ParallelAnalysis95Values { get; set; }
    public int ParallelAnalysis95Components { get; set; }

    // Factor congruence
    public double[,] CongruenceCoefficients { get; set; }

    // Outlier detection
    public double[] MahalanobisDistances { get; set; }
    public bool[] OutlierFlags { get; set; }
    public double OutlierThreshold { get; set; } = double.NaN;

    // Structure matrix (oblique rotation only)
    public double[,] StructureMatrix { get; set; }

    // Variable names
    public List<string> VariableNames { get; set; } = [];

    // Validation warnings
    public List<string> ValidationWarnings { get; set; } = [];

    // Residual correlation matrix
    public double[,] ResidualCorrelation { get; set; }

    // Proportion of large residuals
    public double ProportionLargeResiduals { get; set; } = double.NaN;

    // Initial communalities
    public double[] InitialCommunalities { get; set; }

    // APA
    public string APAText { get; set; }
    /// <summary>
    /// Each row holds a check name, its displayed value and a status text.
    /// </summary>
    public List<(string Check, string Value, string Status)> AssumptionSummary { get; set; }
    /// <summary>
    /// Each retention criterion is paired with its suggested component count, and ConsensusK holds
    /// the count they settle on.
    /// </summary>
    public List<(string Criterion, int K)> OmnibusSummary { get; set; }
    public int ConsensusK { get; set; }

    // Score/contribution data
    public List<(double PC1, double PC2, string Group)> ScorePlotData { get; set; }
    /// <summary>
    /// Each entry holds a variable's contribution to one component, identified by an integer
    /// component number.
    /// </summary>
    public List<(string Variable, double Contribution, int PC)> ContributionData { get; set; }

    // Repro code
    public string RCode { get; set; }
    public string PythonCode { get; set; }

    // All eigenvalues
    public double[] AllEigenvalues { get; set; }
}
