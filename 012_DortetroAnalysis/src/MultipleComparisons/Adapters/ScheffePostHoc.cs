/*
 * Runs a Scheffé comparison over the input's cell groups using the model's pooled MSE and residual
 * df, then turns each returned pair into a PostHocRow. Groups are ordered by ordinal key so array
 * positions and the idx map line up. Means and sizes are taken from those arrays by group name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

public sealed class ScheffePostHoc : IPostHocTest
{
    public string TestId => "scheffe";
    public string DisplayName => "Scheffé";
    public bool RequiresEqualVariance => true;
    public bool IsNonParametric => false;

    /// <summary>
    /// Accepts every effect of order one or more, whatever the factor count.
    /// </summary>
    public bool SupportsEffect(int numberOfFactors, EffectId effect) => effect.Order >= 1;

    public PostHocTable Compute(PostHocInput input)
    {
        var order = input.CellGroups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        var arrays = order.Select(l => input.CellGroups[l]).ToArray();
        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++) idx[order[i]] = i;

        // a is the group count minus one; with 4 cells it is 3.
        int a = arrays.Length - 1;
        var sc = Scheffe.PerformScheffeTest(arrays, idx, input.PooledMSE, input.ResidualDf, a);
        var rows = new List<PostHocRow>();
        // A null result or a null result list yields a table with no rows.
        if (sc?.ScheffeResults != null)
        {
            foreach (var e in sc.ScheffeResults)
            {
                // A name missing from the keys gives -1, so that side reports mean 0 and size 0.
                int gi = order.IndexOf(e.GroupName1);
                int gj = order.IndexOf(e.GroupName2);
                double m1 = (gi >= 0 && arrays[gi].Length > 0) ? arrays[gi].Average() : 0;
                double m2 = (gj >= 0 && arrays[gj].Length > 0) ? arrays[gj].Average() : 0;
                // No standard error is set, Df is the input's residual df, and the one p-value
                // fills both p columns.
                rows.Add(new PostHocRow
                {
                    Group1 = e.GroupName1 ?? "", Group2 = e.GroupName2 ?? "",
                    Mean1 = m1, Mean2 = m2, MeanDiff = e.MeanDifference,
                    TestStatistic = e.FStatistic, Df = input.ResidualDf,
                    N1 = gi >= 0 ? arrays[gi].Length : 0, N2 = gj >= 0 ? arrays[gj].Length : 0,
                    AdjustedPValue = e.PValue, RawPValue = e.PValue,
                    CILower = e.CILower, CIUpper = e.CIUpper, Significant = e.Significant
                });
            }
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
