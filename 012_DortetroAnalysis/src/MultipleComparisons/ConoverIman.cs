using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.MultipleComparisons;

public static class ConoverIman
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger =
        Dortetro.Analysis.Logging.LogHost.For(typeof(ConoverIman));
    /// <summary>
    /// Performs Conover-Iman multiple comparison test (post-hoc analysis following Kruskal-Wallis test)
    /// </summary>
    /// <param name="groupArrays">Array of data arrays for each group</param>
    /// <param name="groupLabels">Dictionary mapping group labels to indices</param>
    /// <param name="kwStatistic">Kruskal-Wallis H statistic</param>
    /// <param name="alpha">Significance level (default 0.05)</param>
    /// <returns>ConoverImanTestResult with pairwise comparisons and Holm-Bonferroni adjusted p-values</returns>
    public static ConoverImanTestResult PerformConoverImanTest(
        double[][] groupArrays,
        Dictionary<string, int> groupLabels,
        double kwStatistic,
        double alpha = 0.05)
    {
        ConoverImanTestResult result = new ConoverImanTestResult();
        
        int numGroups = groupArrays.Length;
        
        // Step 1: Rank all observations
        List<(double value, int groupId)> allObservations = new List<(double, int)>();
        for (int g = 0; g < numGroups; g++)
        {
            double[] group = groupArrays[g];
            for (int i = 0; i < group.Length; i++)
            {
                allObservations.Add((group[i], g));
            }
        }
        
        int n = allObservations.Count;
        // Fewer than three observations yield an empty result, not an error.
        if (n < 3)
        {
            return result; // Not enough data
        }
        
        // Sort by value and assign ranks with tie handling
        var sortedObs = allObservations.OrderBy(x => x.value).ToList();
        double[] ranks = new double[n];
        
        for (int i = 0; i < n; i++)
        {
            // Handle ties: assign average rank
            int tieStart = i;
            // Ties are grouped by exact equality; the average 1-based rank is used, e.g. positions
            // 2 and 3 both get 2.5.
            while (i < n - 1 && sortedObs[i + 1].value == sortedObs[tieStart].value)
            {
                i++;
            }
            
            double avgRank = (tieStart + 1 + i + 1) / 2.0; // +1 for 1-indexed ranking
            
            for (int j = tieStart; j <= i; j++)
            {
                ranks[j] = avgRank;
            }
        }
        
        // Step 2: Calculate sum of ranks and mean ranks for each group
        int[] groupSizes = new int[numGroups];
        double[][] groupRanks = new double[numGroups][];
        for (int g = 0; g < numGroups; g++)
        {
            groupSizes[g] = groupArrays[g].Length;
            groupRanks[g] = new double[groupSizes[g]];
        }
        
        // Collect ranks by group
        int[] groupIndices = new int[numGroups];
        // Ranks are filled per group in sorted order, so groupRanks keeps ranks but not original
        // observation order.
        for (int i = 0; i < n; i++)
        {
            int gId = sortedObs[i].groupId;
            groupRanks[gId][groupIndices[gId]] = ranks[i];
            groupIndices[gId]++;
        }
        
        double[] meanRanks = new double[numGroups];
        for (int g = 0; g < numGroups; g++)
        {
            // An empty group makes Average throw.
            meanRanks[g] = groupRanks[g].Average();
        }
        
        // Step 3: Calculate Conover-Iman variance constant
        // Using simplified formula: A1 = sum(R_ij^2) - N(N+1)^2/4
        double sumSquaredRanks = 0;
        for (int i = 0; i < n; i++)
        {
            sumSquaredRanks += ranks[i] * ranks[i];
        }
        
        // N(N+1)^2/4 is the rank-square sum's mean term; A1 is zero only when all values are tied.
        double A1 = sumSquaredRanks - (n * (n + 1.0) * (n + 1.0) / 4.0);
        
        if (A1 <= 0)
        {
            return result; // Invalid data
        }
        
        // Adjust for ties (simplified)
        double S2 = A1 / (n - 1);
        
        // Scale the variance by the Kruskal-Wallis statistic
        double varianceFactor = (n - 1 - kwStatistic) / (n - numGroups);
        if (varianceFactor <= 0)
        {
            varianceFactor = 1;
        }
        
        // Step 4: Perform pairwise comparisons
        int df = n - numGroups; // degrees of freedom for t-distribution
        
        StudentT tDist;
        try
        {
            tDist = new StudentT(0, 1, df);
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Failed to create t-distribution for Conover-Iman");
            return result;
        }
        
        List<(string group1, string group2, double tStat, double pValue)> comparisons = 
            new List<(string, string, double, double)>();
        
        for (int i = 0; i < numGroups; i++)
        {
            for (int j = i + 1; j < numGroups; j++)
            {
                // Calculate t-statistic
                double denominator = Math.Sqrt(S2 * (1.0 / groupSizes[i] + 1.0 / groupSizes[j]) * varianceFactor);
                double tStat = denominator > 0 ? (meanRanks[i] - meanRanks[j]) / denominator : 0;
                
                // Calculate two-tailed p-value
                double pValue = 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(tStat)));
                
                // Labels are looked up by index value; an index with no label falls back to a
                // 1-based "Group" name.
                string group1 = groupLabels.FirstOrDefault(kv => kv.Value == i).Key ?? $"Group {i + 1}";
                string group2 = groupLabels.FirstOrDefault(kv => kv.Value == j).Key ?? $"Group {j + 1}";
                
                comparisons.Add((group1, group2, tStat, pValue));
            }
        }
        
        // Step 5: Apply Holm-Bonferroni adjustment
        var sorted = comparisons.OrderBy(x => x.pValue).ToList();
        int m = sorted.Count; // number of comparisons
        double maxAdjusted = 0;
        
        // Step-down Holm: the i-th smallest p is multiplied by m - i, then clamped to at least the
        // previous adjusted value, e.g. p 0.01, 0.02 with m=3 give 0.03, 0.04.
        for (int rank = 0; rank < m; rank++)
        {
            var comp = sorted[rank];
            
            // Holm-Bonferroni adjustment: p_adj = min(1, p * (m - rank))
            double adjustedP = Math.Min(1.0, comp.pValue * (m - rank));
            adjustedP = Math.Max(adjustedP, maxAdjusted); // Ensure monotonicity
            maxAdjusted = adjustedP;
            
            // Results are stored in ascending raw p order, not pair order.
            result.Results.Add(new ConoverImanEntry
            {
                GroupName1 = comp.group1,
                GroupName2 = comp.group2,
                TStatistic = comp.tStat,
                PValue = comp.pValue,
                AdjustedP = adjustedP,
                Significant = adjustedP < alpha
            });
        }
        
        return result;
    }
}

/// <summary>
/// Result of Conover-Iman test
/// </summary>
public class ConoverImanTestResult
{
    public List<ConoverImanEntry> Results { get; set; } = new List<ConoverImanEntry>();
}

/// <summary>
/// Single pairwise comparison result from Conover-Iman test
/// </summary>
public class ConoverImanEntry
{
    public string GroupName1 { get; set; }
    public string GroupName2 { get; set; }
    public double TStatistic { get; set; }
    public double PValue { get; set; }
    public double AdjustedP { get; set; }
    public bool Significant { get; set; }
}
