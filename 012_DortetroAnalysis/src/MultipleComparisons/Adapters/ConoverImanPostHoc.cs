using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

/// <summary>
/// Conover-Iman post-hoc on a Kruskal-Wallis result. Wraps the existing
/// <see cref="ConoverIman"/> helper so the existing statistic computation
/// and p-value adjustment are reused verbatim. The adapter adds the
/// level-keyed contract from <see cref="IPostHocTest"/> and converts
/// <see cref="ConoverImanEntry"/> rows back to <see cref="PostHocRow"/> shape.
/// </summary>
public sealed class ConoverImanPostHoc : IPostHocTest
{
    /// <summary>Gets the TestId.</summary>
    public string TestId => "conover_iman";

    /// <summary>Gets the DisplayName.</summary>
    public string DisplayName => "Conover-Iman (non-parametric)";

    /// <summary>Gets the RequiresEqualVariance.</summary>
    public bool RequiresEqualVariance => false;

    /// <summary>Gets the IsNonParametric.</summary>
    public bool IsNonParametric => true;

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
        // Indices into groupArrays follow the sorted key order, and idDictionary records the same
        // positions.
        var groupArrays = keys.Select(l => input.CellGroups[l]).ToArray();
        var idDictionary = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < keys.Count; i++) idDictionary[keys[i]] = i;

        // The third argument is passed as 0.0.
        var raw = ConoverIman.PerformConoverImanTest(groupArrays, idDictionary, 0.0, input.Alpha);
        var rows = new List<PostHocRow>();
        if (raw?.Results != null)
        {
            foreach (var e in raw.Results)
            {
                // Rows are matched back to groups by name. A name not among the keys gives index
                // -1, and then means and counts fall back to 0.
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
                    MeanDiff = mu1 - mu2,
                    TestStatistic = e.TStatistic,
                    N1 = gi >= 0 ? groupArrays[gi].Length : 0,
                    N2 = gj >= 0 ? groupArrays[gj].Length : 0,
                    RawPValue = e.PValue,
                    AdjustedPValue = e.AdjustedP,
                    Significant = e.Significant
                });
            }
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
