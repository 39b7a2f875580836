/*
 * Feeds the cell groups to Tukey HSD with the model's pooled MSE and residual df, then maps each
 * returned pair to a PostHocRow. Keys are sorted ordinally and mirrored in idx so array positions
 * and group names agree. Sizes and means are read from the arrays attached to each result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

public sealed class TukeyPostHoc : IPostHocTest
{
    public string TestId => "tukey";
    public string DisplayName => "Tukey HSD";
    public bool RequiresEqualVariance => true;
    public bool IsNonParametric => false;

    /// <summary>
    /// Accepts every effect of order one or more, whatever the factor count.
    /// </summary>
    public bool SupportsEffect(int numberOfFactors, EffectId effect) => effect.Order >= 1;

    public PostHocTable Compute(PostHocInput input)
    {
        var cells = input.CellGroups;
        var order = cells.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        var arrays = order.Select(l => cells[l]).ToArray();
        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++) idx[order[i]] = i;

        // WithinDf and WithinMeanSquares take the input's residual df and pooled MSE, and the
        // lowercase alpha property carries the input alpha.
        var result = Tukey.PerformTukeyTest(new TukeyTestParameter
        {
            GroupArrays = arrays,
            GroupIdDictionary = idx,
            WithinDf = input.ResidualDf,
            WithinMeanSquares = input.PooledMSE,
            alpha = input.Alpha
        });

        var rows = new List<PostHocRow>();
        // A null result or a null result list yields an empty table.
        if (result?.TukeyResults != null)
        {
            foreach (var e in result.TukeyResults)
            {
                // A null or empty array on a result reports mean 0, and its size is reported as 0.
                double m1 = (e.GroupArray1 != null && e.GroupArray1.Length > 0) ? e.GroupArray1.Average() : 0;
                double m2 = (e.GroupArray2 != null && e.GroupArray2.Length > 0) ? e.GroupArray2.Average() : 0;
                // One p-value fills both p columns, and Df is always the residual df from the
                // input.
                rows.Add(new PostHocRow
                {
                    Group1 = e.GroupName1 ?? "", Group2 = e.GroupName2 ?? "",
                    Mean1 = m1, Mean2 = m2, MeanDiff = e.MeanDifference,
                    TestStatistic = e.TestStatistic, Df = input.ResidualDf,
                    N1 = e.GroupArray1?.Length ?? 0, N2 = e.GroupArray2?.Length ?? 0,
                    AdjustedPValue = e.PValue, RawPValue = e.PValue,
                    CILower = e.ConfidenceIntervalLower,
                    CIUpper = e.ConfidenceIntervalUpper,
                    Significant = e.IsSignificantlyDifferent
                });
            }
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
