/*
 * Wraps the Steel-Dwass rank test. Groups sorted by ordinal key are passed as arrays with a
 * name-to-position map and alpha, and each returned pair becomes a PostHocRow. Means and sizes
 * come from the arrays carried on each result, not from a lookup by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

public sealed class SteelDwassPostHoc : IPostHocTest
{
    public string TestId => "steel_dwass";
    public string DisplayName => "Steel-Dwass (non-parametric)";
    public bool RequiresEqualVariance => false;
    public bool IsNonParametric => true;

    /// <summary>
    /// Accepts every effect of order one or more; numberOfFactors is not read.
    /// </summary>
    public bool SupportsEffect(int numberOfFactors, EffectId effect) => effect.Order >= 1;

    public PostHocTable Compute(PostHocInput input)
    {
        var order = input.CellGroups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        var arrays = order.Select(l => input.CellGroups[l]).ToArray();
        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++) idx[order[i]] = i;

        var sd = SteelDwass.PerformSteelDwassTest(new SteelDwassTestParameter
        {
            GroupArrays = arrays,
            GroupIdDictionary = idx,
            Alpha = input.Alpha
        });
        var rows = new List<PostHocRow>();
        // A null result or a null result list gives an empty table.
        if (sd?.Results != null)
        {
            foreach (var e in sd.Results)
            {
                // A null or empty array reports mean 0, and its size is reported as 0.
                double m1 = (e.GroupArray1 != null && e.GroupArray1.Length > 0) ? e.GroupArray1.Average() : 0;
                double m2 = (e.GroupArray2 != null && e.GroupArray2.Length > 0) ? e.GroupArray2.Average() : 0;
                // MeanDiff holds the mean rank difference, so in general it is not Mean1 minus
                // Mean2. Df, standard error and interval bounds are left unset, and raw and
                // adjusted p-values come separately from the routine.
                rows.Add(new PostHocRow
                {
                    Group1 = e.GroupName1 ?? "", Group2 = e.GroupName2 ?? "",
                    Mean1 = m1, Mean2 = m2, MeanDiff = e.MeanRankDifference,
                    TestStatistic = e.ZStatistic,
                    N1 = e.GroupArray1?.Length ?? 0, N2 = e.GroupArray2?.Length ?? 0,
                    RawPValue = e.RawPValue, AdjustedPValue = e.AdjustedPValue,
                    Significant = e.Significant
                });
            }
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
