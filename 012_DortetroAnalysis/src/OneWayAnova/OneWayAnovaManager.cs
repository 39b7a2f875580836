/*
 * Splits a numeric vector into groups by string label, then compares the groups with one of three
 * omnibus tests chosen by AnovaType: the classic F-test, Welch with Brown-Forsythe, or
 * Kruskal-Wallis. Labels are turned into contiguous integer codes, and the values are gathered
 * into one array per code, optionally log10-transformed. groupArrays and labelCategoryDictionary
 * are then shared by every later step, so group index i, code i and GroupNames[i] always name the
 * same group. Post-hoc tests, p-value adjustments, AIC/BIC, contrasts, normality and variance
 * tests, effect-size intervals, power, Bayes factor and permutation F follow in a fixed order,
 * most inside try/catch blocks that only log at debug level. Warnings, the assumption summary,
 * registry post-hocs, APA text and reproduction code run last because they read fields the earlier
 * steps fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.Utilities;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.OneWayAnova;

/// <summary>
/// Manager class for One-Way ANOVA operations.
/// </summary>
public class OneWayAnovaManager
{
    /// <summary>
    /// Static, so every instance shares one logger; each swallowed failure in this class is logged
    /// through it at debug level, and it is also handed to the normality computation.
    /// </summary>
    private static readonly ILogger<OneWayAnovaManager> _logger = LogHost.For<OneWayAnovaManager>();
    /// <summary>
    /// Performs commonly used One-way ANOVA tests.
    /// </summary>
    /// <param name="parameter">A valid data parameter instance.</param>
    /// <param name="cancellationToken">An optional cancellation token to observe.</param>
    /// <returns>Valid results of a One-way ANOVA test (F-test or adjusted F-test).</returns>
    public OneWayAnovaResult PerformOneWayAnova(OneWayAnovaParameter parameter, CancellationToken cancellationToken = default)
    {
        // Checked once up front. Apart from the Kruskal-Wallis permutation loop, nothing else in
        // this method observes the token.
        cancellationToken.ThrowIfCancellationRequested();

        // Filled step by step through the method. The Kruskal-Wallis branch swaps in a new
        // instance, so anything written before that branch has to be carried over by hand.
        OneWayAnovaResult oneWayAnovaResult = new OneWayAnovaResult();   // Stores test results.   
        // Build numeric codes: labels listed in GroupOrder come first, the rest follow in
        // first-encountered order.
        Dictionary<string, int> labelCategoryDictionary = new Dictionary<string, int>();
        // categoryArray[i] receives the integer code of Categories[i], so it runs parallel to the
        // input rows.
        int[] categoryArray = new int[parameter.Categories.Length];                  // Helper.

        // Next free code. Codes are handed out as 0, 1, 2, ... with no gaps, and the Max()+1 group
        // count below relies on that.
        int nextCategory = 0;

        // A null or empty GroupOrder skips this step, leaving pure first-seen order.
        if (parameter.GroupOrder is not null && parameter.GroupOrder.Count > 0)
        {
            // Membership set of labels that actually occur, so GroupOrder entries absent from the
            // data never get a code and cannot create empty groups.
            var catSet = new System.Collections.Generic.HashSet<string>(parameter.Categories);
            foreach (var go in parameter.GroupOrder)
            {
                // A duplicate GroupOrder entry keeps its first code. Example: Categories [b, a, c,
                // a] with GroupOrder [c, x] give c=0 here, x is skipped, and the loop below adds
                // b=1 and a=2, so categoryArray becomes [1, 2, 0, 2].
                if (catSet.Contains(go) && !labelCategoryDictionary.ContainsKey(go))
                    labelCategoryDictionary[go] = nextCategory++;
            }
        }

        for (int i = 0; i < parameter.Categories.Length; i++)
        {
            // A label not yet coded, meaning one missing from GroupOrder, gets the next code the
            // first time it is seen.
            if (!labelCategoryDictionary.Keys.Contains(parameter.Categories[i]))
            {
                labelCategoryDictionary.Add(parameter.Categories[i], nextCategory);
                nextCategory++;
            }

            // TryGetValue writes the code straight into categoryArray[i]. The key always exists at
            // this point because the step above just added it if needed.
            labelCategoryDictionary.TryGetValue(parameter.Categories[i], out categoryArray[i]);
        }

        // Codes are contiguous from 0, so the largest code plus one equals the number of distinct
        // labels. Max() throws on an empty sequence, so at least one observation is required.
        int numberOfCategories = categoryArray.Max() + 1;

        // Each category has a specific number of elements.

        int[] elementsPerCategory = new int[numberOfCategories];

        // Create a jagged array holding the values of each group.

        double[][] groupArrays = new double[numberOfCategories][];

        for (int i = 0; i < groupArrays.Length; i++)
        {
            // Selects the row positions whose code equals i and pulls the matching values, so
            // groupArrays[i] holds exactly the observations labelled with code i.
            int[] categoryElementsPosition = categoryArray.Find((int label) => label == i);
            double[] group = parameter.NumericVector.Get(categoryElementsPosition);

            groupArrays[i] = group;
            // Group sizes are kept here and refreshed after the log transform, which can drop
            // values.
            elementsPerCategory[i] = group.Length;
        }

        // Optional log-transform: replaces raw group values with log10(x) for all downstream summary
        // statistics. Keeps the raw groups stashed on the result so the chart can render the original
        // scale. Skipped when parameter.UseLogTransform is false.
        if (parameter.UseLogTransform)
        {
            oneWayAnovaResult.IsLogTransformed = true;
            // Each raw group is cloned before the transform replaces groupArrays[i], so
            // OriginalGroupArrays keeps the untransformed values for the chart.
            oneWayAnovaResult.OriginalGroupArrays = groupArrays.Select(g => (double[])g.Clone()).ToArray();
            // For values ≤ 0, log10 is undefined. NaN propagates, which would poison every descriptive.
            // Instead, zero/negative values are excluded.
            for (int i = 0; i < groupArrays.Length; i++)
            {
                // Example: [0.1, 0, 10, 100] becomes [-1, 1, 2]. The zero is dropped and the group
                // size falls from 4 to 3; a group with no positive value ends up empty.
                groupArrays[i] = groupArrays[i].Where(x => x > 0).Select(x => Math.Log10(x)).ToArray();
                elementsPerCategory[i] = groupArrays[i].Length;
            }
        }

        // For non-parametric calculations (Kruskal Wallis test), we need a list.

        List<List<double>> nonParametricDataArray = new List<List<double>>();
        // Built after the optional transform, so Kruskal-Wallis and Conover-Iman see log values.
        // Because log10 is increasing, their ranks equal those of the raw positive values.
        for (int i = 0; i < groupArrays.Length; i++)
        {
            nonParametricDataArray.Add(groupArrays[i].ToList());
        }

        // Dispatch on AnovaType:
        // OneWayAnova -> One-way ANOVA - F-test.
        // WelchAnova -> Welch's F-test.
        // KruskalWallisTest -> Kruskal-Wallis H-test.        

        if ((parameter.AnovaType == OneWayAnovaTypes.Anova))
        {
            // Standard One-way ANOVA - F-test (assumes x_1j ~ N(mu_1, sigma_1) and x_2j ~ N(mu_2, sigma_2) and sigma_1 = sigma_2).
            int amountOfGroups = groupArrays.Length;
            // N over all groups, counted after any log-transform filtering.
            int totalN = groupArrays.Sum(g => g.Length);
            // A shift value, not a mean: every observation is centred on the first value of the
            // first group before accumulation. Sums of squares do not change under a shift, but a
            // large common offset shrinks, e.g. 1000001 and 1000003 become 0 and 2. An empty first
            // group uses 0.
            double totalMean = groupArrays[0].Length > 0 ? groupArrays[0][0] : 0;

            // Compute sum of squares using centered values for each group
            double[] centeredSumSq = new double[amountOfGroups];
            double[] meanPerGroup = new double[amountOfGroups];
            double[] groupSsWithin = new double[amountOfGroups];
            // Ends up as the running mean of every shifted value across all groups, i.e. the
            // shifted grand mean, through the update inside the loop.
            double ssTotal = 0;
            // Counts every value seen so far across groups and drives the running grand mean.
            int totalCount = 0;

            // Single-pass Welford algorithm for group mean and sum of squares
            for (int i = 0; i < amountOfGroups; i++)
            {
                // Per-group Welford state; mean, m2 and count restart at 0 for each group.
                double mean = 0;
                double m2 = 0;
                int count = 0;
                for (int j = 0; j < groupArrays[i].Length; j++)
                {
                    double val = groupArrays[i][j] - totalMean;
                    count++;
                    // After each value, mean is the mean of the values seen so far and m2 their
                    // sum of squared deviations from it. Example on shifted values 0, 2, 4: mean
                    // goes 0, 1, 2 and m2 goes 0, 2, 8, matching (−2)² + 0 + 2².
                    double delta = val - mean;
                    mean += delta / count;
                    double delta2 = val - mean;
                    m2 += delta * delta2;

                    totalCount++;
                    // Incremental grand mean over all values, so larger groups weigh more, exactly
                    // as in a pooled mean.
                    ssTotal += (val - ssTotal) / totalCount; // Running mean Total
                }
                // centeredSumSq[i] is the group mean in shifted units, compared against the
                // shifted grand mean below. groupSsWithin[i] is the group's own sum of squared
                // deviations, 0 for a single value or an empty group.
                centeredSumSq[i] = mean;
                meanPerGroup[i] = mean + totalMean;
                groupSsWithin[i] = m2;
            }

            // SS_within adds up every group's own squared deviations.
            double ssWithin = 0;
            for (int i = 0; i < amountOfGroups; i++)
                ssWithin += groupSsWithin[i];

            // SS_between = Σ n_i·(group mean − grand mean)². Both means are in shifted units, so
            // the shift cancels. Example: groups [1, 3] and [5, 7] have means 2 and 6 and grand
            // mean 4, giving 2·4 + 2·4 = 16, while SS_within is 2 + 2 = 4.
            double ssBetween = 0;
            for (int i = 0; i < amountOfGroups; i++)
            {
                double diff = centeredSumSq[i] - ssTotal;
                ssBetween += groupArrays[i].Length * diff * diff;
            }

            // Total SS is assembled as between plus within rather than from a separate pass, so
            // the three table rows always add up exactly.
            double sumTotal = ssBetween + ssWithin;

            // For the two groups of two in the example above: dfBetween 1, dfWithin 2, dfTotal 3.
            int dfBetween = amountOfGroups - 1;
            int dfWithin = totalN - amountOfGroups; // totalN - k
            int dfTotalTotal = totalN - 1;      // N - 1

            // Zero degrees of freedom (a single group, or N equal to k) yields 0 instead of a
            // division by zero, and a zero MS_within gives F = 0. Example: 16/1 = 16 and 4/2 = 2,
            // so F = 8.
            double msBetween = (dfBetween > 0) ? ssBetween / dfBetween : 0;
            double msWithin = (dfWithin > 0) ? ssWithin / dfWithin : 0;
            double fValue = (msWithin > 0) ? msBetween / msWithin : 0;

            // Together with dfBetween and dfWithin, test statistic can reach a certain Fisher-distribution.

            double prob_f_greater = (dfBetween > 0 && dfWithin > 0) ? 1.0 - FisherSnedecor.CDF(dfBetween, dfWithin, fValue) : 1.0;

            // Results.
            oneWayAnovaResult.FTestPValue = prob_f_greater;
            oneWayAnovaResult.FTestStatistic = fValue;
            oneWayAnovaResult.BetweenSumOfSquares = ssBetween;
            oneWayAnovaResult.BetweenDF = dfBetween;
            oneWayAnovaResult.BetweenMeanSquares = msBetween;
            oneWayAnovaResult.WithinSumOfSquares = ssWithin;
            oneWayAnovaResult.WithinDF = dfWithin;
            oneWayAnovaResult.WithinMeanSquares = msWithin;
            oneWayAnovaResult.TotalSumOfSquares = sumTotal;
            oneWayAnovaResult.TotalDF = dfTotalTotal;
            oneWayAnovaResult.TotalMeanSquares = (dfTotalTotal > 0) ? sumTotal / dfTotalTotal : 0;

            // Effect size measures:
            // η² = SS_between / SS_total (may inflate for small samples)
            oneWayAnovaResult.EtaSquared = (sumTotal > 0) ? ssBetween / sumTotal : 0;
            // ω² = (SS_between - df_between×MS_within) / (SS_total + MS_within)  (less biased estimator)
            oneWayAnovaResult.OmegaSquared = (sumTotal + oneWayAnovaResult.WithinMeanSquares) > 0 ? (ssBetween - dfBetween * oneWayAnovaResult.WithinMeanSquares) / (sumTotal + oneWayAnovaResult.WithinMeanSquares) : 0;
            // ω² turns negative when SS_between is below dfBetween·MS_within, so it is clamped to
            // 0. Example: SS_between 16, dfBetween 1, MS_within 2 and total 20 give ω² = 14/22 ≈
            // 0.64.
            oneWayAnovaResult.OmegaSquared = Math.Max(0, oneWayAnovaResult.OmegaSquared);
            // ε² = (SS_between - df_between×MS_within) / SS_total  (bias-adjusted estimator)
            oneWayAnovaResult.EpsilonSquared = (sumTotal > 0) ? (ssBetween - dfBetween * oneWayAnovaResult.WithinMeanSquares) / sumTotal : 0;
            // ε² is clamped at 0 like ω²; in the example it is 14/20 = 0.70. On the next line,
            // Cohen's f from η² = 16/20 = 0.8 is sqrt(0.8/0.2) = 2, and an η² of 1 (no
            // within-group spread) gives f = 0 instead of dividing by zero.
            oneWayAnovaResult.EpsilonSquared = Math.Max(0, oneWayAnovaResult.EpsilonSquared);
            // f = sqrt(η² / (1 - η²))  (Cohen's f)
            oneWayAnovaResult.CohensF = (oneWayAnovaResult.EtaSquared < 1.0) ? Math.Sqrt(oneWayAnovaResult.EtaSquared / (1.0 - oneWayAnovaResult.EtaSquared)) : 0;            // Store group data for downstream visualization
            // GroupArrays is written in each of the three branches; the contrast step later only
            // runs when it is non-null.
            oneWayAnovaResult.GroupArrays = groupArrays;
            // Names sorted by code, so GroupNames[i] labels groupArrays[i].
            oneWayAnovaResult.GroupNames = labelCategoryDictionary.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();

            // Compute residuals and fitted values (for residual diagnostics / Q-Q)
            // Residual = observed − group mean. Fitted = group mean. Both order-preserving (1:1 with original data order).
            var resList = new List<double>();
            var fitList = new List<double>();
            // Residuals and fitted values are concatenated group by group in code order, and
            // within a group in the order of groupArrays. Average() throws on an empty sequence,
            // so every group must hold at least one value here.
            for (int grp = 0; grp < groupArrays.Length; grp++)
            {
                double mean = groupArrays[grp].Average();
                foreach (double v in groupArrays[grp])
                {
                    resList.Add(v - mean);
                    fitList.Add(mean);
                }
            }
            oneWayAnovaResult.Residuals = resList.ToArray();
            oneWayAnovaResult.FittedValues = fitList.ToArray();
        }

        if (parameter.AnovaType == OneWayAnovaTypes.WelchAnova)
        {
            // Welch ANOVA + Brown-Forsythe — derived from group means and per-group sample variances
            // only (see WelchAnova.cs).

            // Singleton groups (n=1) break the Bessel-corrected group variance estimator Welch and
            // Brown-Forsythe both rely on (they call Variance() / SD() on each group, which is 0/0 for
            // n=1). Drop them BEFORE computing descriptive stats AND before calling WelchAnova, so the
            // descriptive numbers, the F-statistic, the df2, and all downstream tests are mutually
            // consistent. Adding a flag to ValidationWarnings tells the caller what changed. We keep
            // singleton groups in the post-hoc iteration though (they still appear in levene, kruskal,
            // descriptive sections), so we only narrow the Welch/BF computation path.
            var validIndices = new List<int>();
            // validIndices keeps the positions of groups with n ≥ 2; dropped collects the labels
            // of all others for the warning.
            var dropped = new List<string>();
            // orderedNamesByPosition[i] is the display label for groupArrays[i], used
            // for any warning message that names the dropped group.
            var orderedNamesByPosition = labelCategoryDictionary.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();
            for (int i = 0; i < groupArrays.Length; i++)
            {
                // An empty group, which the log transform can produce, also has length below 2 and
                // lands in the dropped list.
                if (groupArrays[i].Length >= 2)
                    validIndices.Add(i);
                else
                    dropped.Add(i < orderedNamesByPosition.Length ? orderedNamesByPosition[i] : $"#{i}");
            }
            // The warning goes into ValidationWarnings. ComputeValidationWarnings later appends
            // with AddRange, so this message survives to the end.
            if (dropped.Count > 0)
                oneWayAnovaResult.ValidationWarnings.Add(
                    $"Gruppe(n) [{string.Join(", ", dropped)}] wurden aus Welch- und Brown-Forsythe-ANOVA ausgeschlossen, da sie nur eine Beobachtung enthalten (n=1). " +
                    "Beide Tests benötigen mindestens zwei Beobachtungen pro Gruppe für die Varianzschätzung.");
            // With fewer than two usable groups there is nothing to compare. This exception is not
            // caught in this method and reaches the caller.
            if (validIndices.Count < 2)
                throw new InvalidOperationException(
                    $"Welch-/Brown-Forsythe-ANOVA benötigt mindestens zwei Gruppen mit jeweils n ≥ 2 nach Filterung von Singleton-Gruppen.");

            // Only these filtered arrays feed Welch, its df2 and Brown-Forsythe; everything after
            // this block still uses the full groupArrays.
            var validArray = validIndices.Select(i => groupArrays[i]).ToArray();
            var validNonParamDataArray = validArray.Select(a => a.ToList()).ToList();
            int k = validArray.Length;

            // The call leaves its F and p in FTestStatistic and FTestPValue, which are copied into
            // the Welch-specific fields right after.
            WelchAnova.PerformWelchAnova(oneWayAnovaResult, validNonParamDataArray);
            oneWayAnovaResult.WelchF   = oneWayAnovaResult.FTestStatistic;
            oneWayAnovaResult.WelchP   = oneWayAnovaResult.FTestPValue;
            // Numerator df is k − 1 over the filtered groups, not over all groups.
            oneWayAnovaResult.WelchDF1 = k - 1;
            try
            {
                // Welch-Satterthwaite DF2 — uses only filtered valid arrays
                double sumTerm = 0;
                // Welch-Satterthwaite: w_i = n_i / s_i², W = Σ w_i, df2 = (k² − 1) / (3·Σ (1 −
                // w_i/W)² / (n_i − 1)). groupVar holds the sample standard deviation, so squaring
                // it gives the variance. sumW is identical for every i and is recomputed on each
                // pass. Example: three groups of 5 with equal variances give three terms of
                // (2/3)²/4, sum 1/3, so df2 = 8/1 = 8.
                for (int i = 0; i < k; i++)
                {
                    double groupVar = Math.Sqrt(validArray[i].Sum(x => (x - validArray[i].Average()) * (x - validArray[i].Average())) / (validArray[i].Length - 1));
                    double wi = validArray[i].Length / (groupVar * groupVar);
                    double sumW = validNonParamDataArray.Sum(grp => grp.Count / Math.Pow(grp.StandardDeviation(), 2));
                    sumTerm += Math.Pow(1 - wi / sumW, 2) / (validArray[i].Length - 1);
                }
                oneWayAnovaResult.WelchDF2 = (Math.Pow(k, 2) - 1) / (3 * sumTerm);
            }
            catch (Exception ex)
            {
                // On failure WelchDF2 is left as it was. The APA text prints "?" when it is NaN.
                _logger.LogDebug(ex, "Failed to compute Welch DF2");
            }

            // Brown-Forsythe Anova F* on valid arrays
            try
            {
                // Brown-Forsythe F*: the same SS_between as the classic test, divided by Σ (1 −
                // n_i/N)·s_i² instead of a pooled mean square.
                int N = validArray.Sum(a => a.Length);
                int K = k;
                double grandMean = validArray.SelectMany(a => a).Average();
                double ssBetween = 0;
                for (int i = 0; i < K; i++)
                {
                    ssBetween += validArray[i].Length * Math.Pow(validArray[i].Average() - grandMean, 2);
                }

                double ssWithinWeighted = 0;
                var validSdSq = new double[K];
                var validNs = new int[K];
                for (int i = 0; i < K; i++)
                {
                    validNs[i] = validArray[i].Length;
                    double mean = validArray[i].Average();
                    // Bessel-corrected group variance. n_i − 1 is at least 1 here because
                    // singleton groups were filtered out above.
                    validSdSq[i] = validArray[i].Sum(x => (x - mean) * (x - mean)) / (validNs[i] - 1);
                    ssWithinWeighted += (1 - (double)validNs[i] / N) * validSdSq[i];
                }

                // Groups that are all constant make the denominator 0, and then no Brown-Forsythe
                // field is written.
                if (ssWithinWeighted > 0)
                {
                    oneWayAnovaResult.BF_AnovaFStar = ssBetween / ssWithinWeighted;
                    oneWayAnovaResult.BF_AnovaDf1   = K - 1;
                    // Satterthwaite df2 = 1 / Σ c_i²/(n_i − 1), with c_i = (1 − n_i/N)·s_i² /
                    // denominator. Example: groups [1, 3] and [5, 7] have s² = 2 and weight 0.5
                    // each, so the denominator is 2, F* = 16/2 = 8, each c_i = 0.5, and df2 =
                    // 1/(0.25 + 0.25) = 2.
                    double denomDfDenom = 0;
                    for (int i = 0; i < K; i++)
                    {
                        double term = (1 - (double)validNs[i] / N) * validSdSq[i] / ssWithinWeighted;
                        denomDfDenom += term * term / (validNs[i] - 1);
                    }
                    oneWayAnovaResult.BF_AnovaDf2   = denomDfDenom > 0 ? 1.0 / denomDfDenom : double.NaN;
                    // The p-value is only written when df2 is a positive number.
                    if (!double.IsNaN(oneWayAnovaResult.BF_AnovaDf2) && oneWayAnovaResult.BF_AnovaDf2 > 0)
                    {
                        var bfDist = new MathNet.Numerics.Distributions.FisherSnedecor(
                            oneWayAnovaResult.BF_AnovaDf1, oneWayAnovaResult.BF_AnovaDf2);
                        oneWayAnovaResult.BF_AnovaPValue  = 1.0 - bfDist.CumulativeDistribution(oneWayAnovaResult.BF_AnovaFStar);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to compute Brown-Forsythe ANOVA");
            }
            // Store group data for downstream visualization — uses full groupArrays so that every
            // group (including any n=1 filtered out of the Welch computation) appears in descriptive
            // statistics and in the chart, with its own label.
            oneWayAnovaResult.GroupArrays = groupArrays;
            oneWayAnovaResult.GroupNames = labelCategoryDictionary.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();

            // Compute residuals and fitted values (for residual diagnostics / Q-Q)
            // Residual = observed − group mean. Fitted = group mean. Both order-preserving (1:1 with original data order).
            var resList = new List<double>();
            var fitList = new List<double>();
            // Same construction as in the classic branch, over all groups including any excluded
            // from Welch.
            for (int grp = 0; grp < groupArrays.Length; grp++)
            {
                double mean = groupArrays[grp].Average();
                foreach (double v in groupArrays[grp])
                {
                    resList.Add(v - mean);
                    fitList.Add(mean);
                }
            }
            oneWayAnovaResult.Residuals = resList.ToArray();
            oneWayAnovaResult.FittedValues = fitList.ToArray();

            // Post-hoc tests in Welch mode. Games-Howell replaces Tukey as the default "all pairs"
            // follow-up — it operates on each group's own variance (no pooled assumption) and is the
            // standard companion to Welch ANOVA.
            if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups)
            {
                // In Welch mode both all-pairs choices store into GamesHowellTestResult, whether
                // Dunnett T3 or Games-Howell produced the table. The shared post-hoc block below
                // assigns this field again when AssumeNormalDistribution is set.
                if (parameter.PreferredPostHoc == PreferredPostHocTest.DunnettT3)
                    oneWayAnovaResult.GamesHowellTestResult = DunnettT3.PerformDunnettT3Test(groupArrays, labelCategoryDictionary, parameter.Alpha);
                else
                    oneWayAnovaResult.GamesHowellTestResult = GamesHowell.PerformAllPairs(groupArrays, labelCategoryDictionary, parameter.Alpha);
            }
            else if (parameter.PerformFollowUpTest == FollowUpTestTypes.ControlGroup)
                oneWayAnovaResult.GamesHowellTestResult = GamesHowell.PerformVsControl(groupArrays, labelCategoryDictionary, parameter.Alpha);
        }


        if (parameter.AnovaType == OneWayAnovaTypes.KruskalWallisTest)
        {
            // Kruskal-Wallis H-test (non-parametric version AKA one-way ANOVA on ranks).
            var kwIsLogTransformed = oneWayAnovaResult.IsLogTransformed;
            var kwOriginalGroupArrays = oneWayAnovaResult.OriginalGroupArrays;
            // Runs on nonParametricDataArray, the same possibly log-transformed groups as
            // groupArrays. The code treats FTestStatistic and FTestPValue of the returned object
            // as H and its p-value and mirrors them into the KW fields.
            oneWayAnovaResult = KruskalWallis.PerformKruskalWallisTest(nonParametricDataArray);
            oneWayAnovaResult.IsLogTransformed = kwIsLogTransformed;
            oneWayAnovaResult.OriginalGroupArrays = kwOriginalGroupArrays;
            oneWayAnovaResult.KruskalWallisH = oneWayAnovaResult.FTestStatistic;
            oneWayAnovaResult.KruskalWallisP = oneWayAnovaResult.FTestPValue;
            // Compute epsilon-squared and eta-squared proxies for Kruskal-Wallis effect sizes
            int totalN = groupArrays.Sum(a => a.Length);
            int kGroups = groupArrays.Length;
            double kwStat = oneWayAnovaResult.FTestStatistic;
            oneWayAnovaResult.KW_EpsilonSquared = totalN > 1 ? kwStat / (totalN - 1) : 0;
            oneWayAnovaResult.KW_EtaSquaredH = totalN > kGroups ? (kwStat - kGroups + 1) / (totalN - kGroups) : 0;
            oneWayAnovaResult.KW_EpsilonSquared = Math.Max(0, oneWayAnovaResult.KW_EpsilonSquared);
            oneWayAnovaResult.KW_EtaSquaredH = Math.Max(0, oneWayAnovaResult.KW_EtaSquaredH);

            // Compute permutation-based p-value using Fisher-Yates shuffle
            try
            {
                int totalForPerm = groupArrays.Sum(g => g.Length);
                // The permutation p-value is computed only when N ≤ 30 in total; for larger N,
                // ExactPValue is not written.
                if (totalForPerm <= 30)
                {
                    // Compute midranks manually for the permutation test
                    double[] allValues = groupArrays.SelectMany(a => a).ToArray();
                    double[] ranks = new double[totalForPerm];
                    // Sorting (value, original position) pairs lets each midrank be written back
                    // to its original slot.
                    var sorted = allValues.Select((v, i) => (v, i)).OrderBy(x => x.v).ToArray();
                    double tieTerm2 = 0;
                    for (int i = 0; i < totalForPerm; i++)
                    {
                        int start = i;
                        while (i + 1 < totalForPerm && sorted[i + 1].v == sorted[start].v) i++;
                        // A run of equal values from sorted position start to i shares the average
                        // of ranks start+1 to i+1. Example: [5, 3, 5, 7] sorts to [3, 5, 5, 7];
                        // the two 5s get (1+2)/2 + 1 = 2.5, so the ranks are [2.5, 1, 2.5, 4], and
                        // the tie adds 2³ − 2 = 6 to tieTerm2.
                        double midrank = (start + i) / 2.0 + 1.0;
                        for (int j = start; j <= i; j++) ranks[sorted[j].i] = midrank;
                        int tieCount = i - start + 1;
                        tieTerm2 += Math.Pow(tieCount, 3) - tieCount;
                    }

                    // Tie correction 1 − Σ(t³ − t)/(N³ − N). In the example it is 1 − 6/60 = 0.9.
                    double tieCorr2 = 1.0 - tieTerm2 / (Math.Pow(totalForPerm, 3) - totalForPerm);
                    // The observed H comes from the Kruskal-Wallis routine, and each shuffled H
                    // below is put on the same tie-corrected scale so the two can be compared.
                    double observedH = kwStat;
                    // Shuffled ranks are dealt to groups in code order using these sizes, matching
                    // the layout of allValues.
                    int[] groupSizes = groupArrays.Select(a => a.Length).ToArray();
                    double expectedMean = (totalForPerm + 1) / 2.0;

                    // Ten million random relabellings with a fixed seed of 42, so the same input
                    // always yields the same p-value. It is a Monte Carlo estimate, not a full
                    // enumeration.
                    int nPermutations = 10000000;
                    int countExceeding = 0;
                    var rng = new Random(42);
                    double[] shuffled = new double[totalForPerm];
                    for (int perm = 0; perm < nPermutations; perm++)
                    {
                        // perm & 4095 is zero once every 4096 iterations, so the token is polled
                        // at that interval rather than on every permutation.
                        if ((perm & 4095) == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        // Every permutation starts from the unshuffled ranks, copied into one
                        // reused buffer.
                        Array.Copy(ranks, shuffled, totalForPerm);
                        // Fisher-Yates shuffle
                        for (int i = totalForPerm - 1; i > 0; i--)
                        {
                            // j is drawn uniformly from 0 to i, which gives every ordering the
                            // same probability.
                            int j = rng.Next(i + 1);
                            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
                        }

                        // ssr = Σ n_g·(mean rank of group g − (N+1)/2)², taking consecutive slices
                        // of the shuffled array as the groups.
                        double ssr = 0;
                        int pos = 0;
                        for (int gIdx = 0; gIdx < groupSizes.Length; gIdx++)
                        {
                            double meanR = 0;
                            for (int j = 0; j < groupSizes[gIdx]; j++)
                                meanR += shuffled[pos + j];
                            meanR /= groupSizes[gIdx];
                            ssr += groupSizes[gIdx] * Math.Pow(meanR - expectedMean, 2);
                            pos += groupSizes[gIdx];
                        }

                        // H = 12/(N(N+1))·ssr, then divided by the tie correction. Example: for N
                        // = 4 the factor is 12/20 = 0.6.
                        double permH = ssr * (12.0 / (totalForPerm * (totalForPerm + 1.0)));
                        if (tieCorr2 > 0) permH /= tieCorr2;

                        // The 1e-10 slack counts a permutation whose H equals the observed one up
                        // to rounding as at least as extreme.
                        if (permH >= observedH - 1e-10)
                            countExceeding++;
                    }

                    // Fraction of permutations with H at least the observed value; it can be
                    // exactly 0.
                    oneWayAnovaResult.ExactPValue = (double)countExceeding / nPermutations;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to compute exact p-value via permutation test");
            }

            // Store group data for downstream visualization + residuals (post-hoc may be skipped).
            oneWayAnovaResult.GroupArrays = groupArrays;
            oneWayAnovaResult.GroupNames = labelCategoryDictionary.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();

            var resultsListNp = new List<double>();
            var fitListNp = new List<double>();
            for (int grp = 0; grp < groupArrays.Length; grp++)
            {
                double mean = groupArrays[grp].Average();
                foreach (double v in groupArrays[grp])
                {
                    resultsListNp.Add(v - mean);
                    fitListNp.Add(mean);
                }
            }
            oneWayAnovaResult.Residuals = resultsListNp.ToArray();
            oneWayAnovaResult.FittedValues = fitListNp.ToArray();
        }

        // ─── Post-hoc tests, decoupled from test dispatch ─────────────────────
        // Scheduled based on the user's PreferredPostHoc choice and the normality assumption.
        try
        {
            // The block runs inside one outer try, and each test also has its own try, so one
            // failing test does not stop the rest. The conditions look only at PerformFollowUpTest
            // and AssumeNormalDistribution, not at AnovaType, so these tests run after any branch.
            if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups
                && parameter.AssumeNormalDistribution)
            {
                var preferred = parameter.PreferredPostHoc;

                // Tukey-Kramer — runs when preferred or when no preference is set.
                if (preferred == PreferredPostHocTest.Tukey || preferred == PreferredPostHocTest.None)
                {
                    // Tukey reads WithinDF and WithinMeanSquares from the result; in this method
                    // only the classic F branch writes those fields.
                    var tukeyParameter = new Dortetro.Analysis.MultipleComparisons.TukeyTestParameter();
                    tukeyParameter.GroupArrays = groupArrays;
                    tukeyParameter.GroupIdDictionary = labelCategoryDictionary;
                    tukeyParameter.WithinDf = oneWayAnovaResult.WithinDF;
                    tukeyParameter.WithinMeanSquares = oneWayAnovaResult.WithinMeanSquares;
                    tukeyParameter.alpha = parameter.Alpha;
                    try { oneWayAnovaResult.TukeyTestResult = Tukey.PerformTukeyTest(tukeyParameter); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Tukey test"); }
                }
                // PreferredPostHoc None selects every all-pairs test in this block except Dunnett
                // T3.
                if (preferred == PreferredPostHocTest.Scheffe || preferred == PreferredPostHocTest.None)
                {
                    try { oneWayAnovaResult.ScheffeTestResult = Scheffe.PerformScheffeTest(groupArrays, labelCategoryDictionary, oneWayAnovaResult.WithinMeanSquares, oneWayAnovaResult.WithinDF, oneWayAnovaResult.BetweenDF); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Scheffe test"); }
                }
                if (preferred == PreferredPostHocTest.FisherLSD || preferred == PreferredPostHocTest.None)
                {
                    // Fisher LSD only valid when ANOVA is significant (protected post-hoc)
                    if (oneWayAnovaResult.FTestPValue < parameter.Alpha)
                    {
                        // Runs only when FTestPValue is below Alpha, and that p-value is the one
                        // from whichever main branch ran.
                        try { oneWayAnovaResult.FisherLSDTestResult = FisherLSD.PerformFisherLSD(groupArrays, labelCategoryDictionary, oneWayAnovaResult.WithinMeanSquares, oneWayAnovaResult.WithinDF, parameter.Alpha); }
                        catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Fisher LSD test"); }
                    }
                }
                // Games-Howell and Dunnett T3 both write GamesHowellTestResult, so with DunnettT3
                // preferred that field ends up holding the T3 table.
                if (preferred == PreferredPostHocTest.GamesHowell || preferred == PreferredPostHocTest.None)
                {
                    try { oneWayAnovaResult.GamesHowellTestResult = GamesHowell.PerformAllPairs(groupArrays, labelCategoryDictionary, parameter.Alpha); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Games-Howell test"); }
                }
                if (preferred == PreferredPostHocTest.DunnettT3)
                {
                    try { oneWayAnovaResult.GamesHowellTestResult = Dortetro.Analysis.MultipleComparisons.DunnettT3.PerformDunnettT3Test(groupArrays, labelCategoryDictionary, parameter.Alpha); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Dunnett T3 test"); }
                }
            }

            if (parameter.PerformFollowUpTest == FollowUpTestTypes.ControlGroup
                && parameter.AssumeNormalDistribution)
            {
                var dunnettParameter = new Dortetro.Analysis.MultipleComparisons.DunnettsTestParameter();
                dunnettParameter.GroupArrays = groupArrays;
                dunnettParameter.GroupIdDictionary = labelCategoryDictionary;
                dunnettParameter.WithinDf = oneWayAnovaResult.WithinDF;
                dunnettParameter.WithinMeanSquares = oneWayAnovaResult.WithinMeanSquares;

                // Replaces any GamesHowellTestResult stored by the Welch branch. Dunnett runs
                // independently of this call with the same MSE and df.
                try { oneWayAnovaResult.GamesHowellTestResult = GamesHowell.PerformVsControl(groupArrays, labelCategoryDictionary, parameter.Alpha); }
                catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Games-Howell vs control"); }

                try { oneWayAnovaResult.DunnetsTestResult = Dunnett.PerformDunnettsTest(dunnettParameter); }
                catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Dunnett's test"); }
            }

            // Non-parametric post-hocs (Dunn's, Conover-Iman) — fire when normality is not assumed.
            if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups
                && !parameter.AssumeNormalDistribution)
            {
                var preferred = parameter.PreferredPostHoc;
                if (preferred == PreferredPostHocTest.Dunn || preferred == PreferredPostHocTest.None)
                {
                    var dunnsAllPairs = new Dortetro.Analysis.MultipleComparisons.DunnsTestParameter();
                    dunnsAllPairs.GroupArrays = groupArrays; dunnsAllPairs.GroupIdDictionary = labelCategoryDictionary; dunnsAllPairs.CompareToControlGroup = false; dunnsAllPairs.alpha = parameter.Alpha;
                    try { oneWayAnovaResult.DunnsTestResult = Dunns.PerformDunnsTest(dunnsAllPairs); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Dunn's test"); }
                }
                if (preferred == PreferredPostHocTest.ConoverIman || preferred == PreferredPostHocTest.None)
                {
                    // Conover-Iman needs the H statistic, so Kruskal-Wallis is run again on
                    // nonParametricDataArray just to obtain it.
                    try { oneWayAnovaResult.ConoverImanTestResult = Dortetro.Analysis.MultipleComparisons.ConoverIman.PerformConoverImanTest(groupArrays, labelCategoryDictionary, KruskalWallis.PerformKruskalWallisTest(nonParametricDataArray).FTestStatistic, parameter.Alpha); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Conover-Iman test"); }
                }
            }
            if (parameter.PerformFollowUpTest == FollowUpTestTypes.ControlGroup
                && !parameter.AssumeNormalDistribution)
            {
                // Same Dunn settings as the all-pairs case, except that CompareToControlGroup is
                // true.
                var dunnsControl = new Dortetro.Analysis.MultipleComparisons.DunnsTestParameter();
                dunnsControl.GroupArrays = groupArrays; dunnsControl.GroupIdDictionary = labelCategoryDictionary; dunnsControl.CompareToControlGroup = true; dunnsControl.alpha = parameter.Alpha;
                try { oneWayAnovaResult.DunnsTestResult = Dunns.PerformDunnsTest(dunnsControl); }
                catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Dunn's test vs control"); }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Post-hoc test block failed");
        }

        // ─── Pairwise p-value adjustments (Šidák, Holm-Šidák, Bonferroni, FDR) ────
        // Computed for ALL pairs if their corresponding post-hoc was chosen, independent of
        // whether Dunn's/Tukey succeeded.
        try
        {
            // Entered when Sidak, HolmSidak or Bonferroni is preferred, or whenever an FDR
            // correction is chosen, and only with at least two groups.
            if ((parameter.PreferredPostHoc == PreferredPostHocTest.Sidak ||
                 parameter.PreferredPostHoc == PreferredPostHocTest.HolmSidak ||
                 parameter.PreferredPostHoc == PreferredPostHocTest.Bonferroni ||
                  parameter.FDRCorrection != FDRCorrectionType.None) && groupArrays.Length >= 2)
            {
                var orderedNames = labelCategoryDictionary.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();
                // With PreferredPostHoc None, the block can only be reached through FDR, and then
                // the applySidak, applyHolmSidak and applyBonferroni flags are all true. The
                // outcome is stored in SidakResults whichever combination was applied.
                oneWayAnovaResult.SidakResults = Dortetro.Analysis.MultipleComparisons.PValueAdjustment.ComputePairwiseAdjusted(
                    groupArrays,
                    orderedNames,
                    oneWayAnovaResult.WithinMeanSquares,
                    oneWayAnovaResult.WithinDF,
                    applySidak: parameter.PreferredPostHoc == PreferredPostHocTest.Sidak || parameter.PreferredPostHoc == PreferredPostHocTest.None,
                    applyHolmSidak: parameter.PreferredPostHoc == PreferredPostHocTest.HolmSidak || parameter.PreferredPostHoc == PreferredPostHocTest.None,
                    applyBonferroni: parameter.PreferredPostHoc == PreferredPostHocTest.Bonferroni || parameter.PreferredPostHoc == PreferredPostHocTest.None,
                    fdrCorrection: parameter.FDRCorrection);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to compute pairwise corrections");
        }

        // ─── Information Criteria: AIC/BIC for model comparison ─────────────────────────
        if (parameter.PerformModelComparisonAIC)
        {
            try
            {
                int N = groupArrays.Sum(a => a.Length);
                double meanTotal = groupArrays.SelectMany(a => a).Average();

                // One-way ANOVA (model 1 - saturated with k+1 parameters)
                double sseAnova = oneWayAnovaResult.WithinSumOfSquares;
                int kParams = groupArrays.Length; // group means + overall mean
                // Gaussian form N·ln(SSE/N) plus a penalty, with k + 1 parameters for the ANOVA
                // model and 2 (mean plus variance) for the null model. Example: N = 12, SSE = 24,
                // k = 3 give AIC = 12·ln 2 + 8 ≈ 16.32.
                double aicAnova = N * Math.Log(sseAnova / N) + 2 * (kParams + 1);
                double bicAnova = N * Math.Log(sseAnova / N) + Math.Log(N) * (kParams + 1);

                // Null model (1 parameter - grand mean only)
                double sstNull = oneWayAnovaResult.TotalSumOfSquares;
                // The null model's SSE is the total sum of squares. A zero SSE makes Math.Log
                // return negative infinity rather than throwing.
                double aicNull = N * Math.Log(sstNull / N) + 2 * 2;
                double bicNull = N * Math.Log(sstNull / N) + Math.Log(N) * 2;

                // Each tuple holds (name, AIC, BIC); lower values mean a better fit after the
                // parameter penalty.
                oneWayAnovaResult.ModelComparisonAIC = new List<(string name, double aic, double bic)>
                {
                    ("Standard ANOVA", aicAnova, bicAnova),
                    ("Null (no groups)", aicNull, bicNull)
                };
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to compute model comparison AIC");
            }
        }

        // ─── Planned Contrasts + Polynomial Contrasts ──────────────────────────────
        var contrasts = new List<PlannedContrast>();
        if (parameter.PlannedContrasts?.Count > 0)
            contrasts.AddRange(parameter.PlannedContrasts);

        // Auto-generate polynomial contrasts for ordinal/numeric group data (k ≥ 3)
        if (oneWayAnovaResult.GroupArrays != null && oneWayAnovaResult.GroupArrays.Length >= 3)
        {
            // Polynomial trends treat code order as the ordinal order of the groups, so GroupOrder
            // directly shapes these contrasts.
            var polyContrasts = GeneratePolynomialContrasts(oneWayAnovaResult.GroupArrays.Length);
            contrasts.AddRange(polyContrasts);
        }

        // Contrasts whose coefficient count differs from the number of groups are skipped inside
        // ComputeContrasts.
        if (contrasts.Count > 0 && oneWayAnovaResult.GroupArrays != null)
        {
            oneWayAnovaResult.ContrastResults = ComputeContrasts(
                contrasts, oneWayAnovaResult.GroupArrays,
                oneWayAnovaResult.WithinMeanSquares, oneWayAnovaResult.WithinDF);
        }

        if (parameter.PerformNormalDistributionTests)
        {
            var nParam = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestParameter();
            nParam.Alpha = parameter.Alpha;
            // Normality is tested on pooled within-group residuals (value minus own group mean),
            // which are passed in sorted order.
            nParam.Residuals = ComputeUnpairedResiduals(groupArrays);
            var nResult = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestResult();
            Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestComputation.Compute(nParam, nResult, _logger);
            oneWayAnovaResult.NormalDistributionTestResult = nResult;
        }

        if (parameter.PerformVarianceTests)
        {
            // Variance tests run at a fixed 0.05 level on all groups, independent of
            // parameter.Alpha.
            var vParam = new Dortetro.Analysis.VarianceTests.VarianceTestParameter(0.05, groupArrays);
            var vManager = new Dortetro.Analysis.VarianceTests.VarianceTestManager();
            var vResult = vManager.PerformVarianceTest(vParam);
            oneWayAnovaResult.VarianceTestResult = vResult;
            // These flat copies are read later by ComputeValidationWarnings and
            // ComputeAssumptionSummary, so this step must run before them.
            oneWayAnovaResult.LeveneF = vResult.LeveneStatistic;
            oneWayAnovaResult.LeveneP = vResult.LevenePValue;
            oneWayAnovaResult.BartlettT = vResult.BartlettStatistic;
            oneWayAnovaResult.BartlettP = vResult.BartlettPValue;
            oneWayAnovaResult.BrownForsytheF = vResult.BrownForsytheStatistic;
            oneWayAnovaResult.BrownForsytheP = vResult.BrownForsythePValue;
        }

        // ─── Effect Size Confidence Intervals (η², ω², Cohen's f) ───────────
        if (parameter.ComputeEffectSizeCI && (parameter.AnovaType == OneWayAnovaTypes.Anova))
        {
            try
            {
                // N is rebuilt from the degrees of freedom: (N − k) + (k − 1) + 1 = N.
                int N = oneWayAnovaResult.WithinDF + oneWayAnovaResult.BetweenDF + 1;
                double fStat = oneWayAnovaResult.FTestStatistic;
                int df1 = oneWayAnovaResult.BetweenDF;
                int df2 = oneWayAnovaResult.WithinDF;
                double ciAlpha = 1.0 - parameter.ConfidenceLevel / 100.0; // e.g., 90% → 0.10
                const double ciTol = 0.0001;
                const int ciMaxIter = 200;

                // ν parameter: λ / (λ + N) where λ = noncentral F parameter
                // Find λ such that P(F' > F_obs) = ciAlpha/2 and P(F' > F_obs) = 1-ciAlpha/2
                double lambdaLower = StatisticalUtils.FindNoncentralityExact(fStat, df1, df2, ciAlpha / 2, ciTol, ciMaxIter);
                // The lower bound uses the λ for tail ciAlpha/2 and the upper bound the λ for 1 −
                // ciAlpha/2; at a 90% level these are 0.05 and 0.95.
                double lambdaUpper = StatisticalUtils.FindNoncentralityExact(fStat, df1, df2, 1 - ciAlpha / 2, ciTol, ciMaxIter);

                // η² = λ/(λ + N). A lower λ that cannot be found (NaN) becomes 0, while an upper
                // NaN stays NaN. Example: λ = 12 and N = 24 give 12/36 ≈ 0.33.
                oneWayAnovaResult.EtaSquaredCILower = double.IsNaN(lambdaLower) ? 0 : Math.Max(0, lambdaLower / (lambdaLower + N));
                oneWayAnovaResult.EtaSquaredCIUpper = double.IsNaN(lambdaUpper) ? double.NaN : Math.Min(1, lambdaUpper / (lambdaUpper + N));

                // For ω²: use λ directly — ω² = (λ - df1) / (λ + N)
                oneWayAnovaResult.OmegaSquaredCILower = double.IsNaN(lambdaLower) ? 0 : Math.Max(0, (lambdaLower - df1) / (lambdaLower + N));
                // The ω² bounds subtract df1 from λ before dividing, and are then clipped to [0,
                // 1] in the same way.
                oneWayAnovaResult.OmegaSquaredCIUpper = double.IsNaN(lambdaUpper) ? double.NaN : Math.Min(1, (lambdaUpper - df1) / (lambdaUpper + N));

                // Cohen's f CI: derived from eta2 CI: f = sqrt(eta2/(1-eta2))
                double lowerEta2 = oneWayAnovaResult.EtaSquaredCILower;
                double upperEta2 = oneWayAnovaResult.EtaSquaredCIUpper;
                // Cohen's f bounds come from the η² bounds through f = sqrt(η²/(1 − η²)). An η² of
                // 1 or more would divide by zero, so the lower bound becomes 0 and the upper
                // becomes NaN.
                oneWayAnovaResult.CohensFCILower = double.IsNaN(lowerEta2) || lowerEta2 >= 1 ? 0 : Math.Sqrt(lowerEta2 / (1.0 - lowerEta2));
                oneWayAnovaResult.CohensFCIUpper = double.IsNaN(upperEta2) || upperEta2 >= 1 ? double.NaN : Math.Sqrt(upperEta2 / (1.0 - upperEta2));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to compute effect size CIs");
            }
        }



        // Power, the Bayes factor, the effect-size intervals and the permutation F run only for
        // the classic F-test, because they rely on its F, df and Cohen's f.
        if (parameter.PerformPowerAnalysis && (parameter.AnovaType == OneWayAnovaTypes.Anova))
        {
            try { ComputeAnovaPower(parameter, oneWayAnovaResult, groupArrays); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute ANOVA power analysis"); }
        }

        // ─── Bayesian One-Way ANOVA (JZS t-test → BF10) ──────────────────────
        if (parameter.PerformBayesian && (parameter.AnovaType == OneWayAnovaTypes.Anova))
        {
            try { ComputeBayesFactor(oneWayAnovaResult, groupArrays); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Bayes factor"); }
        }

        // ─── Permutation F-test ─────────────────────────────────────────────
        if (parameter.PerformPermutationF && (parameter.AnovaType == OneWayAnovaTypes.Anova))
        {
            try { ComputePermutationF(parameter, oneWayAnovaResult, groupArrays); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute permutation F-test"); }
        }

        // ─── Validation Warnings ─────────────────────────────────────────
        ComputeValidationWarnings(parameter, oneWayAnovaResult, groupArrays);

        // ─── Assumption Check Summary ───────────────────────────────────────────
        if (parameter.ShowOmnibusSummary)
            ComputeAssumptionSummary(parameter, oneWayAnovaResult, groupArrays);

        // ─── Generic Post-Hoc Tests (PostHocRegistry) ───────────────────────────────
        ComputeGenericPostHoc(parameter, oneWayAnovaResult, groupArrays, labelCategoryDictionary);

        // ─── APA-style text generation ─────────────────────────────────────
        ComputeAPAText(parameter, oneWayAnovaResult);

        // ─── Reproduction code (R/Python) ──────────────────────────────────
        if (parameter.ShowReproductionCode)
            GenerateReproductionCode(parameter, oneWayAnovaResult);

        // Logs the number of input rows, which can differ from the count left after log filtering.
        _logger.LogAnalysisCompleted("OneWayAnova", parameter.Categories.Length, oneWayAnovaResult.FTestStatistic, oneWayAnovaResult.FTestPValue);

        return oneWayAnovaResult;
    }

    /// <summary>
    /// Runs the registry-based post-hoc tests through the uniform IPostHocTest seam and stores
    /// the tables in OneWayAnovaResult.PostHocResults.
    ///
    /// Skips entirely when the input lacks ≥ 2 non-empty groups. Parametric tests are skipped
    /// without a valid pooled within-MSE; distribution-free tests ignore the MSE.
    /// </summary>
    private static void ComputeGenericPostHoc(
        OneWayAnovaParameter parameter,
        OneWayAnovaResult result,
        double[][] groupArrays,
        Dictionary<string, int> labelCategoryDictionary)
    {
        // A null array or fewer than two groups leaves nothing to compare.
        if (groupArrays is null || groupArrays.Length < 2) return;

        // Every key refers to main effect 0, the only factor in a one-way design.
        var mainEffect = Dortetro.Analysis.MultipleComparisons.EffectId.Main(0);

        // 1. Default test: Dunn for Kruskal-Wallis, Tukey otherwise.
        var chosen = new List<Dortetro.Analysis.MultipleComparisons.PostHocKey>();
        // ExtraPostHoc is de-duplicated; without it the list starts empty.
        if (parameter.ExtraPostHoc is not null && parameter.ExtraPostHoc.Count > 0)
            chosen = parameter.ExtraPostHoc.Distinct().ToList();

        // The default test is appended unless already requested: Dunn after Kruskal-Wallis, Tukey
        // for the classic and Welch tests.
        var defaultOne = parameter.AnovaType == OneWayAnovaTypes.KruskalWallisTest ? "dunn" : "tukey";
        var defaultKey = new Dortetro.Analysis.MultipleComparisons.PostHocKey(mainEffect, defaultOne);
        if (!chosen.Contains(defaultKey)) chosen.Add(defaultKey);

        // 2. Legacy options always add their named test as well, even if not the default.
        foreach (var legacyId in MapLegacyOptionsToTestIds(parameter))
        {
            var key = new Dortetro.Analysis.MultipleComparisons.PostHocKey(mainEffect, legacyId);
            if (!chosen.Contains(key)) chosen.Add(key);
        }

        // Build the cell-groups dict using the original data order preserved by labelCategoryDictionary.
        var cellGroups = new Dictionary<string, double[]>(StringComparer.Ordinal);
        // Names sorted by code line up with the groupArrays indices.
        var orderedNames = labelCategoryDictionary
            .OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();
        for (int i = 0; i < groupArrays.Length && i < orderedNames.Length; i++)
        {
            // Null or empty groups are left out, so a group emptied by the log transform drops out
            // here.
            if (groupArrays[i] is null || groupArrays[i].Length == 0) continue;
            cellGroups[orderedNames[i]] = groupArrays[i];
        }
        // At least two non-empty groups must remain after that filter.
        if (cellGroups.Count < 2) return;

        // Read from the result, and in this method only the classic F branch writes them, so in
        // other modes the check below can skip the parametric tests.
        double pooledMse = result.WithinMeanSquares;
        int    resDf      = result.WithinDF;

        foreach (var key in chosen)
        {
            // Unknown test ids are skipped without a message.
            var test = Dortetro.Analysis.MultipleComparisons.PostHocRegistry.GetById(key.TestId);
            if (test is null) continue;
            if (!test.SupportsEffect(1, key.Effect)) continue;
            // Parametric tests need a positive, non-NaN pooled MSE and at least 2 residual df;
            // distribution-free tests bypass this check.
            if (!test.IsNonParametric && (double.IsNaN(pooledMse) || pooledMse <= 0 || resDf < 2)) continue;

            var input = new Dortetro.Analysis.MultipleComparisons.PostHocInput
            {
                CellGroups    = cellGroups,
                PooledMSE     = pooledMse,
                ResidualDf    = resDf,
                Alpha         = parameter.Alpha,
                ControlLabel  = null
            };
            try
            {
                // A successful table is stored under its key, replacing any earlier entry for the
                // same key, and its Effect is taken from the key.
                var table = test.Compute(input);
                result.PostHocResults[key] = new Dortetro.Analysis.MultipleComparisons.PostHocTable
                {
                    TestId  = table.TestId,
                    Effect  = key.Effect,
                    Rows    = table.Rows
                };
            }
            catch
            {
                // Skip the test on failure.
            }
        }
    }

    /// <summary>
    /// Translates legacy options into the matching registry test id. Lets us
    /// keep the existing OneWayAnovaParameter ergonomics while the new dictionary stores
    /// the registry-shaped output.
    /// </summary>
    private static IEnumerable<string> MapLegacyOptionsToTestIds(OneWayAnovaParameter parameter)
    {
        // Capacity 2 matches the most this can add: Steel-Dwass plus one preferred test.
        var ids = new List<string>(2);
        if (parameter.PerformSteelDwassTest) ids.Add("steel_dwass");
        // Eight PreferredPostHoc values map to registry ids; any other value, such as None,
        // HolmSidak or DunnettT3, adds nothing.
        switch (parameter.PreferredPostHoc)
        {
            case PreferredPostHocTest.Tukey:        ids.Add("tukey");         break;
            case PreferredPostHocTest.Scheffe:      ids.Add("scheffe");       break;
            case PreferredPostHocTest.FisherLSD:    ids.Add("fisher_lsd");    break;
            case PreferredPostHocTest.GamesHowell:  ids.Add("games_howell");  break;
            case PreferredPostHocTest.Bonferroni:  ids.Add("bonferroni");   break;
            case PreferredPostHocTest.Sidak:       ids.Add("sidak");        break;
            case PreferredPostHocTest.Dunn:        ids.Add("dunn");         break;
            case PreferredPostHocTest.ConoverIman: ids.Add("conover_iman"); break;
        }
        return ids;
    }

    /// <summary>
    /// Compute planned contrasts.
    /// Uses estimate = sum c_i × meanY_i, SE = sqrt(MSW × sum c_i² / n_i) and a single-df t-test.
    /// </summary>
    private static List<ContrastResult> ComputeContrasts(
        List<PlannedContrast> contrasts, double[][] groupArrays, double msw, int dfW)
    {
        var results = new List<ContrastResult>();
        // k is the number of groups, and each contrast must carry exactly k coefficients.
        int k = groupArrays.Length;

        StudentT tDist;
        try
        {
            // If the library rejects dfW, for instance 0 when N equals k, the exception is logged
            // and an empty list is returned.
            tDist = new StudentT(0, 1, dfW);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to create t-distribution for contrasts");
            return results;
        }
        // The interval is always a two-sided 95% one, and Significant always uses 0.05, whatever
        // the analysis alpha.
        double tCrit = tDist.InverseCumulativeDistribution(0.975); // two-sided 95%

        foreach (var pc in contrasts)
        {
            if (pc.Coefficients == null || pc.Coefficients.Length != k) continue;

            double estimate = 0;
            double denominator = 0;
            // Example: coefficients [1, −1, 0], group means 10, 6 and 8 with n = 5 each, and MSW =
            // 4 give estimate 4, Σc²/n = 0.4, SE = sqrt(1.6) ≈ 1.26 and t ≈ 3.16.
            for (int gs = 0; gs < k; gs++)
            {
                double c = pc.Coefficients[gs];
                estimate += c * groupArrays[gs].Average();
                denominator += c * c / groupArrays[gs].Length;
            }

            // With MSW ≤ 0 the SE is 0, t is 0 and p is 1 instead of dividing by zero.
            double se = msw > 0 ? Math.Sqrt(msw * denominator) : 0;
            double tStat = se > 0 ? estimate / se : 0;
            // Two-sided p-value, 2·(1 − CDF(|t|)), from the t distribution with dfW degrees of
            // freedom.
            double pValue = se > 0 ? 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(tStat))) : 1.0;
            double margin = tCrit * se;

            results.Add(new ContrastResult
            {
                Name = pc.Name ?? "Contrast",
                Coefficients = pc.Coefficients,
                Estimate = estimate,
                SE = se,
                TStatistic = tStat,
                DF = dfW,
                PValue = pValue,
                CILower = estimate - margin,
                CIUpper = estimate + margin,
                Significant = pValue < 0.05
            });
        }

        return results;
    }

    /// <summary>
    /// Generate polynomial contrasts: linear, quadratic (k ≥ 3) and cubic (k ≥ 4).
    /// Coefficients are Gram-Schmidt orthogonalized to ensure mutual independence.
    /// </summary>
    private static List<PlannedContrast> GeneratePolynomialContrasts(int k)
    {
        var contrasts = new List<PlannedContrast>();

        // Linear trend: c_i = i - (k-1)/2
        double[] lin = new double[k];
        // Linear coefficients are the centred positions, which sum to 0. Example for k = 4: [−1.5,
        // −0.5, 0.5, 1.5].
        for (int i = 0; i < k; i++)
            lin[i] = i - (k - 1) / 2.0;
        contrasts.Add(new PlannedContrast { Name = "Linear Trend", Coefficients = lin });

        // Callers in this file only pass k ≥ 3, so the quadratic is always produced.
        if (k >= 3)
        {
            // Quadratic trend: c_i = (i - (k-1)/2)²
            double[] quad = new double[k];
            for (int i = 0; i < k; i++)
            {
                double centered = i - (k - 1) / 2.0;
                quad[i] = centered * centered;
            }
            // One Gram-Schmidt step removes the linear component from the squared positions, and
            // the mean is then subtracted so the coefficients sum to 0. Centring keeps
            // orthogonality because the linear coefficients already sum to 0. Example k = 3: [1,
            // 0, 1] has no linear part and becomes [1/3, −2/3, 1/3]; k = 4 gives [1, −1, −1, 1].
            double dot = 0, dotK = 0;
            for (int i = 0; i < k; i++) { dot += quad[i] * lin[i]; dotK += lin[i] * lin[i]; }
            if (dotK > 0) for (int i = 0; i < k; i++) quad[i] -= (dot / dotK) * lin[i];
            double meanQ = quad.Average();
            for (int i = 0; i < k; i++) quad[i] -= meanQ;
            contrasts.Add(new PlannedContrast { Name = "Quadratic Trend", Coefficients = quad });

            if (k >= 4)
            {
                // Cubic trend: c_i = (i - (k-1)/2)³
                double[] cube = new double[k];
                for (int i = 0; i < k; i++)
                {
                    double centered = i - (k - 1) / 2.0;
                    cube[i] = centered * centered * centered;
                }
                // The cubic is made orthogonal to the linear trend and then to the already centred
                // quadratic before its own centring. Example k = 4: the cubes [−3.375, −0.125,
                // 0.125, 3.375] minus 2.05 × linear give [−0.3, 0.9, −0.9, 0.3], already
                // orthogonal to [1, −1, −1, 1] and proportional to [−1, 3, −3, 1]. Coefficients
                // are not rescaled, so estimates are in these units while t and p do not depend on
                // scale.
                double dotCube = 0;
                for (int i = 0; i < k; i++) dotCube += cube[i] * lin[i];
                if (dotK > 0) for (int i = 0; i < k; i++) cube[i] -= (dotCube / dotK) * lin[i];
                double dotCube2 = 0, dotQ = 0;
                for (int i = 0; i < k; i++) { dotCube2 += cube[i] * quad[i]; dotQ += quad[i] * quad[i]; }
                if (dotQ > 0) for (int i = 0; i < k; i++) cube[i] -= (dotCube2 / dotQ) * quad[i];
                meanQ = cube.Average();
                for (int i = 0; i < k; i++) cube[i] -= meanQ;
                contrasts.Add(new PlannedContrast { Name = "Cubic Trend", Coefficients = cube });
            }
        }

        return contrasts;
    }

    /// <summary>
    /// Derives post-hoc power, the required n per group and the minimum detectable effect from the
    /// classic test's Cohen's f, using the noncentral F with λ = f²·N.
    /// </summary>
    private void ComputeAnovaPower(OneWayAnovaParameter param, OneWayAnovaResult result, double[][] array)
    {
        int k = array.Length;
        int N = array.Sum(a => a.Length);
        int df1 = result.BetweenDF;
        int df2 = result.WithinDF;
        double f = result.CohensF;
        // An f of 0 (no between-group effect, or η² = 1) returns before any power field is
        // written.
        if (f <= 0) return;

        // Example: f = 0.4 and N = 30 give λ = 4.8.
        double lambda = f * f * N;

        FisherSnedecor fDist = new FisherSnedecor(df1, df2);
        // Critical F at the analysis alpha under the central F distribution.
        double fCrit = fDist.InverseCumulativeDistribution(1 - param.Alpha);
        result.PostHocPower = 1.0 - StatisticalUtils.NonCentralFCdf(fCrit, df1, df2, lambda);

        // Targets are 80% and 90% power.
        result.APrioriN = FindRequiredNAnova(f, k, param.Alpha, 0.80);
        result.APrioriN90 = FindRequiredNAnova(f, k, param.Alpha, 0.90);

        // Bisection on f in [0.001, 5] for the f that reaches 80% power at the current N and df.
        // If even f = 5 falls short, the result approaches 5; if 0.001 already reaches it, the
        // result approaches 0.001.
        double minF = 0.001, maxF = 5.0;
        for (int i = 0; i < 100; i++)
        {
            double test = (minF + maxF) / 2;
            double lam = test * test * N;
            double pow = 1.0 - StatisticalUtils.NonCentralFCdf(fCrit, df1, df2, lam);
            if (pow < 0.80) minF = test; else maxF = test;
        }
        result.MinDetectableEffect = (minF + maxF) / 2;
    }

    private static int FindRequiredNAnova(double f, int k, double alpha, double targetPower)
    {
        int df1 = k - 1;
        // Linear search over equal group sizes n = 3 to 5000. The first n reaching the target
        // power is returned, and −1 means none did. Example: k = 3 and n = 20 give N = 60, df2 =
        // 57 and λ = 60·f².
        for (int n = 3; n <= 5000; n++)
        {
            int totalN = n * k;
            int df2 = totalN - k;
            double lam = f * f * totalN;
            try
            {
                FisherSnedecor fDist = new FisherSnedecor(df1, df2);
                double fCrit = fDist.InverseCumulativeDistribution(1 - alpha);
                double pow = 1.0 - StatisticalUtils.NonCentralFCdf(fCrit, df1, df2, lam);
                if (pow >= targetPower) return n;
            }
            catch (Exception ex)
            {
                // A failing n is logged and the search moves on to the next n.
                _logger.LogDebug(ex, "Failed to compute power for sample size search");
            }
        }
        return -1;
    }

    /// <summary>
    /// Approximates BF10 for the classic F-test by averaging an integrand over 10,000 midpoints;
    /// the result depends only on F, df1, df2 and N.
    /// </summary>
    private void ComputeBayesFactor(OneWayAnovaResult result, double[][] array)
    {
        int k = array.Length;
        int N = array.Sum(a => a.Length);
        double F = result.FTestStatistic;
        int df1 = result.BetweenDF;
        int df2 = result.WithinDF;

        // r = √2/2 ≈ 0.707 scales the tangent substitution below.
        double r = Math.Sqrt(2.0) / 2.0;
        int nSteps = 10000;
        double sumBF = 0.0;

        for (int i = 0; i < nSteps; i++)
        {
            // The midpoints (i + 0.5)/nSteps of [0, 1] are mapped through tan(π·x/2), which runs
            // from 0 towards infinity, then multiplied by r and squared.
            double u = Math.Tan(Math.PI * (i + 0.5) / nSteps / 2.0) * r;
            u = u * u;
            // g = 1/(1 + N·u) lies in (0, 1]. The integrand is g^(df1/2)·(1 + F·df1/df2·(1 −
            // g))^(−(df1+df2)/2), divided by (1 + F·df1/df2)^(−(df1+df2)/2), the same term at g =
            // 0.
            double g = 1.0 / (1.0 + N * u);
            double bf = Math.Pow(g, df1 / 2.0) * Math.Pow(1.0 + F * df1 / df2 * (1.0 - g), -(df1 + df2) / 2.0) / Math.Pow(1.0 + F * df1 / df2, -(df1 + df2) / 2.0);
            sumBF += bf;
        }

        result.BayesFactor10 = sumBF / nSteps;
        // Overflow or 0/0 in the terms is reported as NaN rather than as infinity.
        if (double.IsNaN(result.BayesFactor10) || double.IsInfinity(result.BayesFactor10))
            result.BayesFactor10 = double.NaN;
    }

    private void ComputePermutationF(OneWayAnovaParameter param, OneWayAnovaResult result, double[][] array)
    {
        int n = array.Sum(a => a.Length);
        int[] groupSizes = array.Select(a => a.Length).ToArray();
        double[] allValues = array.SelectMany(a => a).ToArray();

        double observedF = result.FTestStatistic;
        // A PermutationN of zero or less falls back to 10,000 draws.
        int nPermutations = param.PermutationN > 0 ? param.PermutationN : 10000;
        int countExceeding = 0;

        // The fixed seed 42 makes the p-value reproducible for the same input.
        var rng = new Random(42);
        double[] perm = new double[n];

        for (int i = 0; i < nPermutations; i++)
        {
            // Raw (possibly log-transformed) values, not ranks, are reshuffled from the original
            // pooled order each time, and group sizes stay fixed.
            Array.Copy(allValues, perm, n);
            PermutationUtils.FisherYatesShuffle(perm, rng);
            double permF = PermutationUtils.ComputeOneWayF(perm, groupSizes);
            // A permuted F equal to the observed F counts as exceeding it.
            if (permF >= observedF) countExceeding++;
        }

        result.PermutationFPValue = PermutationUtils.PermutationPValue(countExceeding, nPermutations);
        result.PermutationFCount = nPermutations;
    }

    private void ComputeValidationWarnings(OneWayAnovaParameter param, OneWayAnovaResult result, double[][] array)
    {
        var warnings = new List<string>();
        // Smallest and largest group sizes. An empty group left by log filtering gives minGroupN 0
        // and triggers the first warning.
        int minGroupN = array.Min(a => a.Length);
        int maxGroupN = array.Max(a => a.Length);

        // The n < 3 and n < 5 warnings are exclusive: only the stronger one is added.
        if (minGroupN < 3)
            warnings.Add("At least one group has n < 3. Results may be unreliable.");
        else if (minGroupN < 5)
            warnings.Add("Small group(s) (n < 5). Consider non-parametric test.");

        // Example: sizes 12 and 3 give a ratio of 4.0 and the unbalanced-design warning. The zero
        // checks keep the division defined.
        if (maxGroupN > 0 && minGroupN > 0 && (double)maxGroupN / minGroupN > 3)
            warnings.Add($"Highly unbalanced design (ratio {(double)maxGroupN / minGroupN:F1}:1). Consider Welch ANOVA.");

        // The Levene and Shapiro-Wilk warnings only fire when those tests ran and the user also
        // assumes the property being rejected.
        if (result.VarianceTestResult != null)
        {
            if (result.LeveneP < param.Alpha && param.AssumeEqualVariances)
                warnings.Add("Levene's test rejects equal variances. Consider switching to Welch ANOVA.");
        }

        if (result.NormalDistributionTestResult != null && result.NormalDistributionTestResult.ShapiroWilksPerformed)
        {
            if (result.NormalDistributionTestResult.ShapiroWilksPValue < param.Alpha && param.AssumeNormalDistribution)
                warnings.Add("Shapiro-Wilk rejects normality. Consider Kruskal-Wallis test.");
        }

        // Flag post-hoc results with very low power (<50%) — non-significant results are likely uninformative.
        if (!double.IsNaN(result.PostHocPower) && result.PostHocPower < 0.5)
            warnings.Add($"Very low post-hoc power ({result.PostHocPower:P0}). Non-significant result may reflect insufficient sample size.");

        // Appended, so warnings added earlier, such as groups dropped from Welch, are kept.
        result.ValidationWarnings.AddRange(warnings);
    }

    private void ComputeAssumptionSummary(
        OneWayAnovaParameter param,
        OneWayAnovaResult result,
        double[][] array)
    {
        var checks = new List<(string name, string status, string message)>();

        // Normality
        if (result.NormalDistributionTestResult != null && result.NormalDistributionTestResult.ShapiroWilksPerformed)
        {
            double shpP = result.NormalDistributionTestResult.ShapiroWilksPValue;
            // Three levels: p ≥ alpha passes, alpha/5 ≤ p < alpha warns, and anything lower fails.
            // Example with alpha 0.05: p = 0.02 warns and p = 0.005 fails.
            string shpStatus = shpP >= param.Alpha ? "Pass" : (shpP >= param.Alpha / 5) ? "Warning" : "Fail";
            checks.Add(("Normality (Shapiro-Wilk)", shpStatus,
                shpStatus == "Pass" ? "Normality assumption met." : "Consider Kruskal-Wallis test."));
        }

        // Variance equality
        if (result.VarianceTestResult != null && !double.IsNaN(result.LeveneP))
        {
            // Levene only has Pass or Fail, and a NaN p-value skips this check.
            string levStatus = result.LeveneP >= param.Alpha ? "Pass" : "Fail";
            checks.Add(("Equal Variances (Levene)", levStatus,
                levStatus == "Pass" ? "Equal variance assumption met." : "Use Welch ANOVA or Games-Howell post-hoc."));
        }

        // Sample size
        int minGroupN = array.Min(a => a.Length);
        // Judged on the smallest group: 20 or more passes, 5 to 19 warns, below 5 fails. Unlike
        // the other checks, this entry is always added.
        string ssStatus = minGroupN >= 20 ? "Pass" : (minGroupN >= 5 ? "Warning" : "Fail");
        checks.Add(("Sample Size", ssStatus,
            ssStatus == "Pass" ? "Adequate sample sizes." :
            ssStatus == "Warning" ? "Moderate samples — verify assumptions." :
            "Very small groups — consider nonparametric approach."));

        // Power
        if (!double.IsNaN(result.PostHocPower))
        {
            // Cut-offs at 0.8 and 0.5; the check needs PostHocPower to be non-NaN.
            string powStatus = result.PostHocPower >= 0.8 ? "Pass" : (result.PostHocPower >= 0.5 ? "Warning" : "Fail");
            // An APrioriN of −1 (search found nothing) or 0 prints ">5000".
            string powMsg = powStatus != "Pass"
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Low power ({result.PostHocPower:P0}). Need n ≈ {(result.APrioriN > 0 ? result.APrioriN.ToString(System.Globalization.CultureInfo.InvariantCulture) : ">5000")} per group for 80%.")
                : "Adequate power.";
            checks.Add(("Statistical Power", powStatus, powMsg));
        }

        // Replaces any earlier summary list.
        result.AssumptionSummary = checks;
    }

    /// <summary>
    /// Generate APA 7th-edition-style text describing a One-way ANOVA result.
    /// Example: "F(2, 15) = 4.12, p = .037, η² = .35"
    /// </summary>
    private void ComputeAPAText(OneWayAnovaParameter param, OneWayAnovaResult result)
    {
        if (param.AnovaType == OneWayAnovaTypes.KruskalWallisTest)
        {
            // A p below 0.001 prints "< .001"; otherwise three decimals with the leading zero
            // trimmed, e.g. 0.037 becomes ".037".
            string kwP = result.FTestPValue < 0.001 ? "< .001" : result.FTestPValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture).TrimStart('0');
            // BetweenDF is written by the classic F-test path only, so the df for H is k − 1
            // taken from the group count.
            result.APAText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"H({result.GroupArrays.Length - 1}) = {result.FTestStatistic:F2}, p = {kwP}");
        }
        else if (param.AnovaType == OneWayAnovaTypes.WelchAnova)
        {
            string wlP = result.FTestPValue < 0.001 ? "< .001" : result.FTestPValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture).TrimStart('0');
            // Welch df2 is printed with one decimal, or as "?" when it is NaN.
            string dfStr = double.IsNaN(result.WelchDF2) ? "?" : result.WelchDF2.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            result.APAText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"F({result.WelchDF1}, {dfStr}) = {result.FTestStatistic:F2}, p = {wlP}");
        }
        else
        {
            string szP = result.FTestPValue < 0.001 ? "< .001" : result.FTestPValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture).TrimStart('0');
            // η² is formatted with two decimals, and its leading zero is trimmed like the
            // p-value's.
            string etaF = result.EtaSquared.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).TrimStart('0');
            result.APAText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"F({result.BetweenDF}, {result.WithinDF}) = {result.FTestStatistic:F2}, p = {szP}, η² = {etaF}");
        }
    }

    /// <summary>
    /// Generate R and Python code that reproduces the analysis.
    /// </summary>
    private void GenerateReproductionCode(OneWayAnovaParameter param, OneWayAnovaResult result)
    {
        // Column names fall back to "y" and "group" when unset.
        string yName = param.NumericColumnName ?? "y";
        string factorName = param.CategoricalColumnName ?? "group";
        var rSb = new System.Text.StringBuilder();
        var pySb = new System.Text.StringBuilder();

        // The branches mirror the AnovaType choices; any type other than Anova or WelchAnova gets
        // the Kruskal-Wallis text.
        if (param.AnovaType == OneWayAnovaTypes.Anova)
        {
            rSb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"# One-Way ANOVA");
            rSb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"model <- aov({yName} ~ {factorName}, data = df)");
            rSb.AppendLine("summary(model)");
            rSb.AppendLine("TukeyHSD(model)");
            pySb.AppendLine($"# One-Way ANOVA");
            pySb.AppendLine($"from scipy import stats");
            pySb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"# groups = [df[df['{factorName}']==g]['{yName}'] for g in df['{factorName}'].unique()]");
            pySb.AppendLine("stats.f_oneway(*groups)");
        }
        else if (param.AnovaType == OneWayAnovaTypes.WelchAnova)
        {
            rSb.AppendLine("# Welch ANOVA");
            rSb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"oneway.test({yName} ~ {factorName}, data = df, var.equal = FALSE)");
            rSb.AppendLine($"library(rstatix); games_howell_test(df, y ~ group)");
            pySb.AppendLine($"# Welch ANOVA");
            pySb.AppendLine("from scipy import stats");
            pySb.AppendLine("# Use pingouin: pg.welch_anova(dv='y', between='group', data=df)");
        }
        else
        {
            rSb.AppendLine("# Kruskal-Wallis Test");
            rSb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"kruskal.test({yName} ~ {factorName}, data = df)");
            rSb.AppendLine($"library(dunn.test); dunn.test(df$y, df$group)");
            pySb.AppendLine($"# Kruskal-Wallis Test");
            pySb.AppendLine("from scipy import stats");
            pySb.AppendLine("stats.kruskal(*groups)");
        }

        result.RCode = rSb.ToString();
        result.PythonCode = pySb.ToString();
    }



    private static double[] ComputeUnpairedResiduals(double[][] samples)
    {
        var resList = new List<double>();
        foreach (var sample in samples)
        {
            double mean = sample.Average();
            foreach (double val in sample)
                resList.Add(val - mean);
        }
        double[] arr = resList.ToArray();
        // Sorted ascending, so a residual can no longer be matched to its observation; the
        // normality tests receive only the distribution of the residuals.
        Array.Sort(arr);
        return arr;
    }
}
