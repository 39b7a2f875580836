/*
 * Turns categorical columns into groups of numeric values and summarizes those groups.
 * EncodeCategories gives each distinct string an integer index in order of first appearance;
 * GroupByLabels then buckets values by those indices, and GroupByCategory chains the two and
 * returns the encoding alongside the groups. GroupByCellKey instead groups by a composite key
 * built across several factor columns. ComputeResiduals and ComputeDescriptives work on the
 * resulting group arrays, and no state is kept between calls.
 */
namespace Dortetro.Analysis.Utilities;

/// <summary>
/// Utilities for grouping data by categorical factor columns.
/// Used by ANOVA and extended Cochran 2^k wizard calculations.
/// </summary>
public static class FactorGroupingHelper
{
    /// <summary>
    /// LabelVector[i] is the group index of input row i, and CategoryToIndex maps each distinct
    /// string to that same index.
    /// </summary>
    public readonly struct CategoryEncoding
    {
        public int[] LabelVector { get; init; }
        public Dictionary<string, int> CategoryToIndex { get; init; }
        public int GroupCount { get; init; }
        /// <summary>
        /// Rebuilt on every access by ordering the map by index, so position g names group g; for
        /// input ["b","a","b"] the map is {"b":0,"a":1} and GroupNames is ["b","a"].
        /// </summary>
        public string[] GroupNames => CategoryToIndex.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();
    }

    /// <summary>
    /// A default instance (N = 0, all numbers zero) is what ComputeDescriptives returns for null or
    /// empty input.
    /// </summary>
    public readonly struct GroupDescriptives
    {
        public string Name { get; init; }
        public int N { get; init; }
        public double Mean { get; init; }
        public double SD { get; init; }
        public double SE { get; init; }
        public double Median { get; init; }
        public double Min { get; init; }
        public double Max { get; init; }
    }

    // ---- Grouping helpers ----

    /// <summary>Encodes categorical values as integer group indices.</summary>
    public static CategoryEncoding EncodeCategories(string[] categories)
    {
        ArgumentNullException.ThrowIfNull(categories);
        var map = new Dictionary<string, int>();
        var labels = new int[categories.Length];
        int next = 0;

        for (int i = 0; i < categories.Length; i++)
        {
            // Indices are handed out in first-seen order, so equal strings share one index and
            // GroupCount ends up equal to the number of distinct strings; a null entry makes the
            // dictionary throw ArgumentNullException.
            if (!map.TryGetValue(categories[i], out int idx))
            {
                idx = next++;
                map.Add(categories[i], idx);
            }
            labels[i] = idx;
        }

        return new CategoryEncoding
        {
            LabelVector = labels,
            CategoryToIndex = map,
            GroupCount = next
        };
    }

    /// <summary>Groups double values by integer label vector. O(N), preserves order.</summary>
    public static double[][] GroupByLabels(double[] values, int[] labelVector, int groupCount)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(labelVector);

        // Every label must lie in [0, groupCount) and labelVector must be at least as long as
        // values, otherwise indexing throws. Values keep their input order within each group, and
        // a group with no values becomes an empty array.
        var groups = new List<double>[groupCount];
        for (int i = 0; i < groupCount; i++)
            groups[i] = new List<double>();

        for (int i = 0; i < values.Length; i++)
            groups[labelVector[i]].Add(values[i]);

        return groups.Select(g => g.ToArray()).ToArray();
    }

    /// <summary>Groups double values by string category. Returns groups and encoding.</summary>
    public static (double[][] Groups, CategoryEncoding Encoding) GroupByCategory(
        double[] values, string[] categories)
    {
        var enc = EncodeCategories(categories);
        var groups = GroupByLabels(values, enc.LabelVector, enc.GroupCount);
        return (groups, enc);
    }

    /// <summary>Extracts unique values, preserving insertion order.</summary>
    public static List<string> GetUniqueLevels(string[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var seen = new HashSet<string>();
        var levels = new List<string>();
        foreach (var v in values)
        {
            if (seen.Add(v))
                levels.Add(v);
        }
        return levels;
    }

    /// <summary>Returns per-factor unique level lists by delegating to GetUniqueLevels.</summary>
    public static List<List<string>> GetUniqueLevelsPerFactor(List<string[]> factors)
    {
        ArgumentNullException.ThrowIfNull(factors);
        return factors.Select(f => GetUniqueLevels(f)).ToList();
    }

    /// <summary>
    /// Groups values by a composite cell key built from multiple factor columns.
    /// </summary>
    public static Dictionary<string, List<double>> GroupByCellKey(
        double[] values,
        List<string[]> factors,
        Func<int, string>? keyBuilder = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(factors);

        // The default key joins each factor's value at row i with "|"; for factors ["A","B"] and
        // ["x","y"], row 0 gets "A|x". Each factor array must be at least as long as values.
        keyBuilder ??= (i => string.Join("|", factors.Select(f => f[i])));

        var groups = new Dictionary<string, List<double>>();
        for (int i = 0; i < values.Length; i++)
        {
            string key = keyBuilder(i);
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<double>();
                groups[key] = list;
            }
            list.Add(values[i]);
        }
        return groups;
    }

    /// <summary>
    /// Computes residuals (deviation from group means) for Q-Q plot normality check.
    /// </summary>
    public static (double[] Residuals, double[] GroupMeans) ComputeResiduals(double[][] groupArrays)
    {
        ArgumentNullException.ThrowIfNull(groupArrays);
        var residuals = new List<double>();
        var groupMeans = new List<double>();

        for (int k = 0; k < groupArrays.Length; k++)
        {
            // LINQ Average throws InvalidOperationException on an empty group. Residuals and
            // GroupMeans are parallel arrays in flattened group order, so residual i plus mean i
            // gives back the original value.
            double mean = groupArrays[k].Average();
            foreach (var v in groupArrays[k])
            {
                residuals.Add(v - mean);
                groupMeans.Add(mean);
            }
        }

        return (residuals.ToArray(), groupMeans.ToArray());
    }

    /// <summary>Computes descriptive statistics for a group of values.</summary>
    public static GroupDescriptives ComputeDescriptives(double[] values, string name = "")
    {
        if (values == null || values.Length == 0)
            return new GroupDescriptives { Name = name };

        double mean = values.Average();
        // Uses the n − 1 denominator; a single value gives SD 0, and therefore SE 0 as well.
        double sd = values.Length > 1
            ? Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Length - 1))
            : 0.0;
        double se = sd / Math.Sqrt(values.Length);
        var sorted = values.OrderBy(v => v).ToArray();
        // For an even count the two middle values are averaged: [3,1,2,5] sorts to [1,2,3,5],
        // giving (2 + 3) / 2 = 2.5.
        double median = sorted.Length % 2 == 0
            ? (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2
            : sorted[sorted.Length / 2];

        return new GroupDescriptives
        {
            Name = name,
            N = values.Length,
            Mean = mean,
            SD = sd,
            SE = se,
            Median = median,
            Min = values.Min(),
            Max = values.Max()
        };
    }
}
