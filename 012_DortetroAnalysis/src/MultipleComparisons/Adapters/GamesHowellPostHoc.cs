/*
 * Adapts the Games-Howell routine to the shared post-hoc interface. Cell groups are sorted by
 * ordinal key and passed as arrays with a name-to-position map and alpha. Each returned pair
 * becomes a PostHocRow, with group means and sizes looked up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

public sealed class GamesHowellPostHoc : IPostHocTest
{
    public string TestId => "games_howell";
    public string DisplayName => "Games-Howell";
    public bool RequiresEqualVariance => false;
    public bool IsNonParametric => false;

    /// <summary>
    /// Accepts every effect of order one or more; numberOfFactors is not read.
    /// </summary>
    public bool SupportsEffect(int numberOfFactors, EffectId effect) => effect.Order >= 1;

    public PostHocTable Compute(PostHocInput input)
    {
        // Ordinal sorting gives a culture-independent group order, so arrays and idx share one
        // positioning.
        var order = input.CellGroups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        var arrays = order.Select(l => input.CellGroups[l]).ToArray();
        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++) idx[order[i]] = i;

        var gh = GamesHowell.PerformAllPairs(arrays, idx, input.Alpha);
        var rows = new List<PostHocRow>();
        if (gh?.Results != null)
        {
            foreach (var e in gh.Results)
            {
                // IndexOf returns -1 for a name that is not among the keys, so that side reports
                // mean 0 and size 0 instead of throwing.
                int gi = order.IndexOf(e.GroupName1);
                int gj = order.IndexOf(e.GroupName2);
                double m1 = (gi >= 0 && arrays[gi].Length > 0) ? arrays[gi].Average() : 0;
                double m2 = (gj >= 0 && arrays[gj].Length > 0) ? arrays[gj].Average() : 0;
                // The routine's single p-value fills both the raw and adjusted columns.
                rows.Add(new PostHocRow
                {
                    Group1 = e.GroupName1 ?? "", Group2 = e.GroupName2 ?? "",
                    Mean1 = m1, Mean2 = m2, MeanDiff = e.MeanDifference,
                    StandardError = e.SE, TestStatistic = e.TStatistic, Df = e.DF,
                    N1 = gi >= 0 ? arrays[gi].Length : 0, N2 = gj >= 0 ? arrays[gj].Length : 0,
                    AdjustedPValue = e.PValue, RawPValue = e.PValue,
                    CILower = e.CILower, CIUpper = e.CIUpper, Significant = e.Significant
                });
            }
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
