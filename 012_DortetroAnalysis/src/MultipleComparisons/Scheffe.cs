/*
 * Runs Scheffé's post-hoc test on every pair of groups after a one-way ANOVA, given the
 * within-group mean square and both degrees of freedom. PerformScheffeTest builds one F
 * distribution with (dfB, dfW) degrees of freedom and takes its 95% quantile as the critical
 * value. It reuses that distribution for every pair's p-value and collects one ScheffeResultEntry
 * per pair into a ScheffeTestResult.
 */
using Microsoft.Extensions.Logging;
using MathNet.Numerics.Distributions;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.MultipleComparisons;

/// <summary>
/// Scheffe test result container.
/// </summary>
public class ScheffeTestResult
{
    /// <summary>
    /// Holds one entry per pair i &lt; j in group-index order; stays empty when the test cannot
    /// run.
    /// </summary>
    public List<ScheffeResultEntry> ScheffeResults { get; set; } = [];
}

/// <summary>
/// Individual Scheffe result entry.
/// </summary>
public class ScheffeResultEntry
{
    public string GroupName1 { get; set; }
    public string GroupName2 { get; set; }
    public double MeanDifference { get; set; }
    /// <summary>
    /// The pair's squared t statistic divided by the between-groups degrees of freedom.
    /// </summary>
    public double FStatistic { get; set; }
    /// <summary>
    /// The F quantile at 1 - alpha, not multiplied by the degrees of freedom.
    /// </summary>
    public double CriticalValue { get; set; }
    public double PValue { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    public bool Significant { get; set; }
}

/// <summary>
/// Scheffe test for post-hoc comparisons after one-way ANOVA.
/// </summary>
public static class Scheffe
{
    private static readonly ILogger _logger = LogHost.For(typeof(Scheffe));

    /// <summary>
    /// Performs Scheffe's test for all pairwise comparisons.
    /// </summary>
    public static ScheffeTestResult PerformScheffeTest(
        double[][] groupArrays,
        Dictionary<string, int> groupLabels,
        double msw,
        int dfW,
        int dfB)
    {
        ScheffeTestResult result = new ScheffeTestResult();
        int k = groupArrays.Length;
        
        // Fewer than two groups or a non-positive mean square return an empty result.
        if (k < 2 || msw <= 0) return result;

        double alpha = 0.05;
        int krit = dfB;
        int kritN = dfW;
        FisherSnedecor fisherSnedecor;

        try 
        {
            // If the distribution cannot be built from these degrees of freedom, the whole test
            // returns an empty result.
            fisherSnedecor = new FisherSnedecor(krit, kritN);
        }
        catch (Exception ex) 
        {
            _logger.LogDebug(ex, "Failed to create F-distribution for Scheffe test");
            return result;
        }

        double pcrit = fisherSnedecor.InverseCumulativeDistribution(1.0 - alpha);
        // Scheffé multiplier, dfB times the F quantile; it is used only for the confidence
        // interval width.
        double Kcrit = krit * pcrit;

        // --- Pairwise Tests ---
        for (int i = 0; i < k; i++)
        {
            for (int j = i + 1; j < k; j++)
            {
                double mean1 = groupArrays[i].Average();
                double mean2 = groupArrays[j].Average();
                double diffMean = mean1 - mean2;
                int n1 = groupArrays[i].Length;
                int n2 = groupArrays[j].Length;

                // Example: difference 2, MSW 4 and sizes 4 and 4 give 4 / (4 * 0.5) = 2, and with
                // dfB 2 the statistic is 1; a zero standard error yields 0.
                double Fstat = (Math.Sqrt(msw * (1.0 / n1 + 1.0 / n2)) > 0
                               ? (diffMean * diffMean) / (msw * (1.0 / n1 + 1.0 / n2))
                               : 0) / krit;
                
                double pvalSch;
                try
                {
                    pvalSch = 1.0 - fisherSnedecor.CumulativeDistribution(Fstat);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute Scheffe p-value");
                    // A NaN p-value makes Significant false, because any comparison with NaN is
                    // false.
                    pvalSch = double.NaN;
                }

                // The interval excludes zero exactly when Fstat exceeds pcrit, so it agrees with
                // the p-value decision.
                double halfWidth = Math.Sqrt(Kcrit * msw * (1.0 / n1 + 1.0 / n2));

                // Reverse lookup of the name mapped to index i; when no entry matches,
                // FirstOrDefault yields a default pair with a null key, and the 1-based fallback
                // name is used instead.
                string group1Name = groupLabels.FirstOrDefault(kv => kv.Value == i).Key ?? $"Group {i + 1}";
                string group2Name = groupLabels.FirstOrDefault(kv => kv.Value == j).Key ?? $"Group {j + 1}";

                result.ScheffeResults.Add(new ScheffeResultEntry
                {
                    GroupName1 = group1Name,
                    GroupName2 = group2Name,
                    MeanDifference = diffMean,
                    FStatistic = Fstat,
                    CriticalValue = pcrit,
                    PValue = pvalSch,
                    CILower = diffMean - halfWidth,
                    CIUpper = diffMean + halfWidth,
                    Significant = pvalSch < alpha
                });
            }
        }

        return result;
    }
}
