using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.Analysis.MultipleComparisons;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

/// <summary>
/// Adapter exposing the existing <see cref="FisherLSD"/> implementation
/// through the unified <see cref="IPostHocTest"/> contract. Wraps the
/// native result shape into a <see cref="PostHocTable"/>.
/// </summary>
public sealed class FisherLsdPostHoc : IPostHocTest
{
    /// <summary>Gets the TestId.</summary>
    public string TestId => "fisher_lsd";

    /// <summary>Gets the DisplayName.</summary>
    public string DisplayName => "Fisher LSD";

    /// <summary>Gets the RequiresEqualVariance.</summary>
    public bool RequiresEqualVariance => true;

    /// <summary>Gets the IsNonParametric.</summary>
    public bool IsNonParametric => false;

    /// <summary>Implement the SupportsEffect behaviour.</summary>
    /// <param name="numberOfFactors">The number of factors.</param>
    /// <param name="effect">The effect.</param>
    public bool SupportsEffect(int numberOfFactors, EffectId effect)
    {
        return effect.Order >= 1;
    }

    /// <summary>Implement the Compute behaviour.</summary>
    /// <param name="input">The input.</param>
    public PostHocTable Compute(PostHocInput input)
    {
            var keys = input.CellGroups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            var groupArrays = keys.Select(l => input.CellGroups[l]).ToArray();
            var idDictionary = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < keys.Count; i++) idDictionary[keys[i]] = i;

            // Significance and interval width follow input.Alpha.
            var raw = FisherLSD.PerformFisherLSD(groupArrays, idDictionary, input.PooledMSE, input.ResidualDf, input.Alpha);
            var rows = new List<PostHocRow>();
            if (raw?.Results != null)
            {
                foreach (var e in raw.Results)
                {
                    // Rows are matched back by name. Unknown names give -1, with means and counts
                    // falling back to 0.
                    int gi = keys.IndexOf(e.GroupName1);
                    int gj = keys.IndexOf(e.GroupName2);
                    double mu1 = gi >= 0 && groupArrays[gi].Length > 0 ? groupArrays[gi].Average() : 0.0;
                    double mu2 = gj >= 0 && groupArrays[gj].Length > 0 ? groupArrays[gj].Average() : 0.0;
                    rows.Add(new PostHocRow
                    {
                        Group1 = e.GroupName1 ?? "",
                        Group2 = e.GroupName2 ?? "",
                        Mean1 = mu1,
                        Mean2 = mu2,
                        MeanDiff = e.MeanDifference,
                        TestStatistic = e.TStatistic,
                        Df = input.ResidualDf,
                        N1 = gi >= 0 ? groupArrays[gi].Length : 0,
                        N2 = gj >= 0 ? groupArrays[gj].Length : 0,
                        RawPValue = e.PValue,
                        AdjustedPValue = e.PValue,
                        CILower = e.CILower,
                        CIUpper = e.CIUpper,
                        Significant = e.Significant
                    });
                }
            }
        return new PostHocTable { TestId = TestId, Rows = rows };
        }
}
