using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.Analysis.MultipleComparisons;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

/// <summary>
/// Dunnett post-hoc test for comparing every non-control level of a single
/// main factor against the control level, using the pooled-MSE formulation
/// from the existing <see cref="Dunnett"/> implementation.
///
/// Main effects only: simple effects and interactions are rejected. The
/// control level comes from <see cref="PostHocInput.ControlLabel"/>; without
/// a control label an empty table is returned, and an unknown label falls
/// back to the first level.
/// </summary>
public sealed class DunnettPostHoc : IPostHocTest
{
    /// <summary>Gets the TestId.</summary>
    public string TestId => "dunnett";

    /// <summary>Gets the DisplayName.</summary>
    public string DisplayName => "Dunnett (vs. control)";

    /// <summary>Gets the RequiresEqualVariance.</summary>
    public bool RequiresEqualVariance => true;

    /// <summary>Gets the IsNonParametric.</summary>
    public bool IsNonParametric => false;

    /// <summary>Implement the SupportsEffect behaviour.</summary>
    /// <param name="numberOfFactors">The number of factors.</param>
    /// <param name="effect">The effect.</param>
    public bool SupportsEffect(int numberOfFactors, EffectId effect)
    {
        return effect.Order == 1;
    }

    /// <summary>Implement the Compute behaviour.</summary>
    /// <param name="input">The input.</param>
    public PostHocTable Compute(PostHocInput input)
    {
            var keys = input.CellGroups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            // Dunnett needs an explicit control, so with no label or fewer than 2 levels the table
            // is empty.
            if (keys.Count < 2 || string.IsNullOrEmpty(input.ControlLabel))
            {
                return new PostHocTable { TestId = TestId };
            }

            int controlIndex = keys.IndexOf(input.ControlLabel);
            // An unknown control label silently selects the first level in ordinal order.
            if (controlIndex < 0) controlIndex = 0;

            var groupArrays = keys.Select(l => input.CellGroups[l]).ToArray();
            var idDictionary = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < keys.Count; i++) idDictionary[keys[i]] = i;

            // Indices are positions in the ordinal-sorted keys, so ControlGroupId matches
            // groupArrays.
            var raw = Dunnett.PerformDunnettsTest(new DunnettsTestParameter
            {
                GroupArrays = groupArrays,
                GroupIdDictionary = idDictionary,
                ControlGroupId = controlIndex,
                WithinDf = input.ResidualDf,
                WithinMeanSquares = input.PooledMSE,
                alpha = input.Alpha
            });

            var rows = new List<PostHocRow>();
            if (raw?.DunnettsResults != null)
            {
                foreach (var e in raw.DunnettsResults)
                {
                    double mu1 = e.ControlGroupArray is { Length: > 0 } c ? c.Average() : 0.0;
                    double mu2 = e.GroupArray is { Length: > 0 } g ? g.Average() : 0.0;
                    rows.Add(new PostHocRow
                    {
                        Group1 = e.ControlGroupName ?? "",
                        Group2 = e.GroupName ?? "",
                        Mean1 = mu1,
                        Mean2 = mu2,
                        MeanDiff = e.MeanDifference,
                        TestStatistic = e.TestStatistic,
                        Df = input.ResidualDf,
                        N1 = e.ControlGroupArray?.Length ?? 0,
                        N2 = e.GroupArray?.Length ?? 0,
                        AdjustedPValue = e.PValue,
                        RawPValue = e.PValue,
                        CILower = e.ConfidenceIntervalLower,
                        CIUpper = e.ConfidenceIntervalUpper,
                        Significant = e.IsSignificantlyDifferent
                    });
                }
            }
            return new PostHocTable { TestId = TestId, Rows = rows };
        }
}
