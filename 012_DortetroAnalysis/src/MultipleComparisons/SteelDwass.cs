/*
 * Compares every pair of groups without assuming normality. Each pair's values are pooled and
 * ranked with ties averaged, and the first group's rank sum becomes a tie-corrected normal z
 * score. Its two-sided p-value is then Šidák-adjusted for the number of pairs.
 * PerformSteelDwassTest drives the pair loop, PairwiseTest computes the statistic, AverageRanks
 * supplies the ranks and the tie term, and SidakAdjust applies the correction, giving one entry
 * per pair.
 */
using MathNet.Numerics.Distributions;
using System.Globalization;

namespace Dortetro.Analysis.MultipleComparisons;


/// <summary>
/// Steel-Dwass test for multiple comparisons (non-parametric post-hoc test)
/// </summary>

public class SteelDwassResultEntry
{
    public string GroupName1 { get; set; } = "";
    public string GroupName2 { get; set; } = "";
    public int GroupId1 { get; set; }
    public int GroupId2 { get; set; }
    /// <summary>
    /// Refers to the caller's array, since arrays are assigned by reference.
    /// </summary>
    public double[] GroupArray1 { get; set; } = [];
    public double[] GroupArray2 { get; set; } = [];
    public double MeanRankDifference { get; set; }
    public double ZStatistic { get; set; }
    public double RawPValue { get; set; }
    public double AdjustedPValue { get; set; }
    public bool Significant { get; set; }
}

/// <summary>
/// Groups are addressed by their position in GroupArrays; GroupIdDictionary only supplies display
/// names for those positions.
/// </summary>
public class SteelDwassTestParameter
{
    /// <summary>Group data arrays</summary>
    public double[][] GroupArrays { get; set; } = [];
    
    /// <summary>Group name to index mapping</summary>
    public Dictionary<string, int> GroupIdDictionary { get; set; } = [];
    
    /// <summary>Significance level</summary>
    public double Alpha { get; set; } = 0.05;
}

public class SteelDwassTestResult
{
    public SteelDwassTestResult()
    {
        Results = [];
    }
    
    public List<SteelDwassResultEntry> Results { get; set; }
}

public static class SteelDwass
{

    public static SteelDwassTestResult PerformSteelDwassTest(SteelDwassTestParameter parameter)
    {

        SteelDwassTestResult results = new();

        if (parameter?.GroupArrays == null || parameter.GroupArrays.Length < 2)
            return results;

        int k = parameter.GroupArrays.Length;
        // Number of pairs used for the Šidák adjustment: 4 groups give 6.
        int totalComparisons = k * (k - 1) / 2;

        // Inverts name-to-index into index-to-name; when several names share an index, the first
        // in enumeration order wins.
        var idLookup = parameter.GroupIdDictionary
            .GroupBy(kv => kv.Value)
            .ToDictionary(g => g.Key, g => g.First().Key);

        for (int i = 0; i < k - 1; i++)
        {
            for (int j = i + 1; j < k; j++)
            {
                var p = PairwiseTest(parameter.GroupArrays[i], parameter.GroupArrays[j], out var zAbs, out var meanRankDiff);
                var pAdj = SidakAdjust(p, totalComparisons);

                results.Results.Add(new SteelDwassResultEntry
                {
                    GroupId1 = i,
                    GroupId2 = j,
                    GroupName1 = idLookup.TryGetValue(i, out var n1) ? n1 : i.ToString(CultureInfo.InvariantCulture),
                    GroupName2 = idLookup.TryGetValue(j, out var n2) ? n2 : j.ToString(CultureInfo.InvariantCulture),
                    GroupArray1 = parameter.GroupArrays[i],
                    GroupArray2 = parameter.GroupArrays[j],
                    MeanRankDifference = meanRankDiff,
                    ZStatistic = zAbs,
                    RawPValue = p,
                    AdjustedPValue = pAdj,
                    Significant = pAdj <= parameter.Alpha
                });
            }
        }

        return results;
    }

    public static double SidakAdjust(double rawP, int numberOfComparisons)
    {
        // NaN passes through unchanged; any other input is clamped to [0, 1] first.
        if (double.IsNaN(rawP)) return rawP;
        if (rawP < 0) rawP = 0; if (rawP > 1) rawP = 1;
        // With one comparison or fewer, the clamped raw p is returned without adjustment.
        if (numberOfComparisons <= 1) return rawP;
        // Example: raw 0.01 over 6 comparisons gives 1 - 0.99^6 ≈ 0.0585.
        double adj = 1.0 - Math.Pow(1.0 - rawP, numberOfComparisons);
        if (adj > 1) adj = 1; if (adj < 0) adj = 0;
        return adj;
    }

    // Rank-sum z statistic with tie correction
    static double PairwiseTest(double[] groupA, double[] groupB, out double zAbs, out double meanRankDiff)
    {
        int n1 = groupA?.Length ?? 0;
        int n2 = groupB?.Length ?? 0;
        // A null or empty group yields p = 1 with zero statistics.
        if (n1 == 0 || n2 == 0) { zAbs = 0; meanRankDiff = 0; return 1.0; }
        int n = n1 + n2;
        // Tag 0 marks groupA values and tag 1 marks groupB values, so the rank sums can be split
        // after ranking.
        var combined = new (double Value, int Group)[n];
        for (int i = 0; i < n1; i++) combined[i] = (groupA[i], 0);
        for (int i = 0; i < n2; i++) combined[n1 + i] = (groupB[i], 1);

        var ranks = AverageRanks(combined, out var tieSum);

        // Rank sums for groupA (Group=0)
        double w = 0, v = 0;
        for (int i = 0; i < n; i++)
        {
            if (combined[i].Group == 0) w += ranks[i]; else v += ranks[i];
        }
        meanRankDiff = (w / n1 - v / n2);
        // Mean and variance of groupA's rank sum when the groups do not differ: n1 = 2 and n2 = 3
        // give mu = 6 and variance 3 before tie correction.
        double mu = n1 * (n + 1) / 2.0;
        double varL = (double)n1 * n2 * (n + 1) / 12.0;
        // If every value is equal, tieSum is n^3 - n and this term equals varL, so varFull is 0
        // and the pair gets p = 1.
        double tieAdj = n > 1 ? ((double)n1 * n2 * tieSum) / (12.0 * n * (n - 1)) : 0.0;
        double varFull = varL - tieAdj;
        // meanRankDiff is already set at this point, so only zAbs and the p-value are defaulted.
        if (varFull <= 0) { zAbs = 0; return 1.0; }
        double sd = Math.Sqrt(varFull);
        zAbs = Math.Abs((w - mu) / sd);
        var normal = new Normal(0, 1);
        return 2 * (1 - normal.CumulativeDistribution(zAbs));
    }

    static double[] AverageRanks((double Value, int Group)[] data, out double tieSum)
    {
        int n = data.Length;
        // Each item keeps its original index through the sort, so ranks can be written back in
        // input order.
        var order = data.Select((item, idx) => (item.Value, item.Group, idx)).OrderBy(x => x.Value).ToArray();
        var ranks = new double[n];
        tieSum = 0;
        int i = 0;
        while (i < n)
        {
            // Finds the run [i, j) of equal sorted values; only exactly equal doubles count as
            // ties.
            int j = i; while (j < n && order[j].Value == order[i].Value) j++;
            int tieCount = j - i;
            // Average of the 1-based ranks i+1 through j: a tie at sorted positions 2 and 3 gets
            // (3 + 4) / 2 = 3.5.
            double avg = (i + 1 + j) / 2.0;
            for (int k = i; k < j; k++) ranks[order[k].idx] = avg;
            // Each tie run of size t adds t^3 - t, so two tied values add 6.
            if (tieCount > 1) tieSum += (double)tieCount * tieCount * tieCount - tieCount;
            i = j;
        }
        return ranks;
    }
}
