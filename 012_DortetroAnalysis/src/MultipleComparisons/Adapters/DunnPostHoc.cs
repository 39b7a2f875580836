using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

/// <summary>
/// Non-parametric Dunn's test on within-cell values. Wraps the existing
/// <see cref="Dunns"/> helper which computes the standard Dunn statistics
/// and p-values. Report-level rows carry mean rank differences, not
/// group-mean differences, consistent with Dunn's original formulation.
/// </summary>
public sealed class DunnPostHoc : IPostHocTest
{
    /// <summary>Gets the TestId.</summary>
    public string TestId => "dunn";

    /// <summary>Gets the DisplayName.</summary>
    public string DisplayName => "Dunn (non-parametric)";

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
        var groupArrays = keys.Select(l => input.CellGroups[l]).ToArray();
        var idDictionary = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < keys.Count; i++) idDictionary[keys[i]] = i;

        // CompareToControlGroup = false requests all pairwise comparisons, so the ControlGroupId
        // of 0 has no role here.
        var raw = Dunns.PerformDunnsTest(new DunnsTestParameter
        {
            GroupArrays = groupArrays,
            GroupIdDictionary = idDictionary,
            ControlGroupId = 0,
            CompareToControlGroup = false,
            alpha = input.Alpha
        });
        var rows = new List<PostHocRow>();
        if (raw?.DunnsResults != null)
        {
            foreach (var e in raw.DunnsResults)
            {
                rows.Add(new PostHocRow
                {
                    Group1 = e.GroupName1 ?? "",
                    Group2 = e.GroupName2 ?? "",
                    Mean1 = e.GroupArray1 is { Length: > 0 } g1 ? g1.Average() : 0.0,
                    Mean2 = e.GroupArray2 is { Length: > 0 } g2 ? g2.Average() : 0.0,
                    MeanDiff = e.MeanRankDifference,
                    TestStatistic = e.TestStatistic,
                    N1 = e.GroupArray1?.Length ?? 0,
                    N2 = e.GroupArray2?.Length ?? 0,
                    AdjustedPValue = e.PValue,
                    RawPValue = e.PValue,
                    Significant = e.IsSignificantlyDifferent
                });
            }
        }
        return new PostHocTable { TestId = TestId, Rows = rows };
    }
}
