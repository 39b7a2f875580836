using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Pairwise comparison of per-group regression coefficients.
/// Extracted from LinearRegressionParameter — operates entirely
/// on inputs (parameter + result) so it can be unit-tested without
/// standing up a full parameter object.
///
/// Statistical method: t-tests on the difference (β_i − β_j) for each
/// pair of groups i, j. Combined standard error uses
/// SE = sqrt(SE_i² + SE_j²); test statistic t = (β_i − β_j) /
/// combined_SE; df = N_i + N_j − 2·p where p is the number of
/// estimated coefficients.
/// </summary>
public static class LinearRegressionGroupComparator
{
    /// <summary>
    /// Pairwise t-tests on per-group coefficients. Returns a list of
    /// PairwiseGroupTestResult records, one per (group-pair × parameter).
    /// </summary>
    public static List<PairwiseGroupTestResult> ComputePairwiseGroupTests(
        LinearRegressionParameter parameter,
        LinearRegressionResult result)
    {
        var tests = new List<PairwiseGroupTestResult>();
        var groupResults = result.GroupResults;
        // Fewer than two groups give no pairs, so the empty list is returned.
        if (groupResults.Count < 2) return tests;

        var parameterNames = BuildCoefficientNames(parameter, groupResults);
        var numParameters = parameterNames.Count;
        // Pair count for g groups is g(g − 1)/2; four groups give 6.
        var numPairs = groupResults.Count * (groupResults.Count - 1) / 2;
        if (numParameters == 0) return tests;

        for (int i = 0; i < groupResults.Count; i++)
        {
            for (int j = i + 1; j < groupResults.Count; j++)
            {
                var g1 = groupResults[i];
                var g2 = groupResults[j];
                // Pairs where either group has no fit or no standard errors are skipped but still
                // counted in numPairs, so the Bonferroni factor does not shrink.
                if (g1.Regression == null || g2.Regression == null
                    || g1.StandardErrors == null || g2.StandardErrors == null) continue;

                var coef1 = g1.Regression.Coefficients;
                var coef2 = g2.Regression.Coefficients;
                // df = (N_1 - p) + (N_2 - p) for the two-sample t-test
                // on the difference with p estimated coefficients each.
                var df = (g1.N - numParameters) + (g2.N - numParameters);

                for (int k = 0; k < numParameters; k++)
                {
                    // Groups with fewer coefficients than the name list skip the missing indices
                    // rather than failing.
                    if (k >= coef1.Length || k >= coef2.Length
                        || k >= g1.StandardErrors.Length || k >= g2.StandardErrors.Length) continue;

                    var difference = coef1[k] - coef2[k];
                    var se1 = g1.StandardErrors[k];
                    var se2 = g2.StandardErrors[k];
                    var combinedSe = System.Math.Sqrt(se1 * se1 + se2 * se2);
                    // The absolute difference is used, so the statistic is never negative and the
                    // p-value below is two-sided.
                    var tStat = combinedSe > 0
                        ? System.Math.Abs(difference) / combinedSe
                        : 0.0;
                    // Non-positive df gives p 1, so the pair is never significant.
                    var pRaw = df > 0 ? 2.0 * (1.0 - new StudentT(0, 1, df).CumulativeDistribution(tStat)) : 1.0;
                    // Bonferroni correction: multiply by numPairs × numParameters,
                    // cap at 1 (a probability can't exceed unity).
                    var pBonf = System.Math.Min(1.0, pRaw * numPairs * numParameters);

                    // FStatistic holds the t statistic computed above.
                    tests.Add(new PairwiseGroupTestResult
                    {
                        Group1 = g1.GroupName,
                        Group2 = g2.GroupName,
                        ParameterName = parameterNames[k],
                        FStatistic = tStat,
                        PValue = pRaw,
                        PValueAdjusted = pBonf,
                        IsSignificant = pBonf < parameter.Alpha,
                    });
                }
            }
        }

        return tests;
    }

    /// <summary>
    /// Build a parameter-name list aligned with the per-group coefficient
    /// vector — one name per slope + intercept. Mirrors the design-matrix
    /// column ordering used by the solver:
    ///   1. Intercept
    ///   2. Custom-term coefficients (when CustomModelTerms is set)
    ///      OR expanded X-name columns (when ExpandedXNames is set)
    ///      OR raw X-name columns (when XNames is set)
    ///      OR a single XName fallback
    /// Truncated to the longest group's coefficient count so column
    /// alignment never over-runs.
    /// </summary>
    public static List<string> BuildCoefficientNames(
        LinearRegressionParameter parameter,
        List<LinearRegressionResultEntry> groups)
    {
        // Intercept is always first, matching coefficient index 0.
        var names = new List<string> { "Intercept" };
        if (parameter.CustomModelTerms != null && parameter.CustomModelTerms.Count > 0)
        {
            // Intercept is filtered from the expanded terms so it is not listed twice.
            names.AddRange(LinRegTermExpansion.ExpandForDesign(
                parameter.CustomModelTerms,
                parameter.ExpandedXNames ?? new List<string>())
                .Where(t => t != "Intercept"));
        }
        else if (parameter.ExpandedXNames != null && parameter.ExpandedXNames.Count > 0)
        {
            names.AddRange(parameter.ExpandedXNames);
        }
        else if (parameter.XNames != null && parameter.XNames.Count > 0)
        {
            names.AddRange(parameter.XNames);
        }
        else if (!string.IsNullOrEmpty(parameter.XName))
        {
            names.Add(parameter.XName);
        }

        // Groups without a fit count as 0 coefficients; if none have one, the name list is not
        // truncated.
        var maxCoefficients = groups.Select(g => g.Regression?.Coefficients?.Length ?? 0).DefaultIfEmpty(0).Max();
        if (maxCoefficients > 0 && names.Count > maxCoefficients)
            names = names.Take(maxCoefficients).ToList();

        return names;
    }
}
