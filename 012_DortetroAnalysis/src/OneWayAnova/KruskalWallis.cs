/*
 * Runs the Kruskal–Wallis test on several groups of numbers. All values are pooled and ranked,
 * with tied values sharing their average rank, and the same pass sums a tie term. H is built from
 * each group's rank-sum deviation from its expected value and then divided by the tie correction.
 * It then gets two p-values: a chi-squared approximation with k−1 degrees of freedom, and a seeded
 * permutation estimate that reuses the pooled ranks and the same correction.
 */
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.OneWayAnova;

/// <summary>
/// Kruskal–Wallis one-way analysis-of-variance test (non-parametric ANOVA).
/// </summary>
public static class KruskalWallis
{
    public static OneWayAnovaResult PerformKruskalWallisTest(List<List<double>> groups)
    {
        // CalculateRanks adds t³−t for each run of t equal values into this, so a single unique
        // value adds 0.
        var correctionFactor = 0.0;
        var allData = groups.SelectMany(g => g).ToList();
        var ranks = CalculateRanks(allData, ref correctionFactor).ToList();

        var N = allData.Count;
        var sumRankSquaresSum = 0.0;

        for (var i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            var rankSum = new List<double>();

            foreach (var item in group)
            {
                // IndexOf finds the first equal value in the pooled list; tied values all carry
                // the same average rank, so any match yields the correct rank.
                var index = allData.IndexOf(item);
                rankSum.Add(ranks[index]);
            }

            var groupSize = group.Count;
            var rankSumSum = rankSum.Sum();
            // This is the rank sum a group would have with no group effect. For a group of 3 among
            // N=10 values it is 3·11/2 = 16.5.
            var expected = groupSize * (N + 1) / 2.0;
            sumRankSquaresSum += 1.0 / groupSize * Math.Pow(rankSumSum - expected, 2);
        }

        // Uncorrected H
        var h = 12 * sumRankSquaresSum / (N * (N + 1));

        // Apply correction
        correctionFactor = 1 - correctionFactor / (Math.Pow(N, 3) - N);
        // If every value is tied, the correction is 1 − (N³−N)/(N³−N) = 0, so H is left
        // uncorrected instead of being divided by zero. With N=5 and one tied pair the correction
        // is 1 − 6/120 = 0.95.
        h = correctionFactor > 0 ? h / correctionFactor : h;

        var pValue = PValueKruskalWallis(groups, h);
        // The final correction value is passed, not the raw tie sum, so permuted H values are
        // scaled exactly like the observed one.
        var exactP = ExactPValueMonteCarlo(ranks, groups, h, correctionFactor);

        return new OneWayAnovaResult
        {
            FTestStatistic = h,
            FTestPValue = pValue,
            KruskalWallisExactP = exactP
        };
    }

    /// <summary>
    /// Monte Carlo randomization test: proportion of random rank assignments
    /// producing an H statistic ≥ the observed H.
    /// </summary>
    private static double ExactPValueMonteCarlo(
        List<double> ranks, List<List<double>> groups,
        double hObserved, double correctionFactor, int iterations = 50000)
    {
        var N = ranks.Count;
        var k = groups.Count;
        var groupSizes = groups.Select(g => g.Count).ToArray();
        var rankArray = ranks.ToArray();
        // The fixed seed makes the estimate repeat exactly for the same input.
        var rng = new Random(42);
        var greaterOrEqual = 0;
        var shuffled = new double[N];

        for (var iter = 0; iter < iterations; iter++)
        {
            Array.Copy(rankArray, shuffled, N);
            // Fisher-Yates shuffle
            for (var i = N - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
            }

            var sumRankSquaresSum = 0.0;
            // After shuffling, each group takes the next contiguous block of its own size, so
            // group sizes stay fixed while ranks are reassigned at random.
            var offset = 0;
            for (var g = 0; g < k; g++)
            {
                var gn = groupSizes[g];
                var rankSum = 0.0;
                for (var i = 0; i < gn; i++)
                    rankSum += shuffled[offset + i];
                var expected = gn * (N + 1) / 2.0;
                sumRankSquaresSum += 1.0 / gn * Math.Pow(rankSum - expected, 2);
                offset += gn;
            }

            var h = 12 * sumRankSquaresSum / (N * (N + 1));
            h = correctionFactor > 0 ? h / correctionFactor : h;
            // The 1e-12 slack counts permutations whose H equals the observed value up to
            // rounding.
            if (h >= hObserved - 1e-12) greaterOrEqual++;
        }

        // There is no +1 adjustment, so the estimate can be exactly 0.
        return (double)greaterOrEqual / iterations;
    }

    private static List<double> CalculateRanks(List<double> data, ref double correctionFactor)
    {
        // Original indices travel with the values, so ranks are written back in input order.
        var sortedData = data.Select((value, index) => new { value, index })
            .OrderBy(x => x.value)
            .ToList();

        var ranks = new List<double>(new double[data.Count]);
        var i = 0;

        while (i < sortedData.Count)
        {
            // Sorting makes equal values contiguous from position i, so this gathers the run
            // starting there, and i then jumps past it.
            var tieGroup = sortedData.Where(x => x.value == sortedData[i].value).ToList();

            var rank = 0.0;
            // This averages the 1-based positions i+1 through i+t. For 3, 5, 5, 7 the 5s sit at
            // i=1 with t=2, giving (2+3)/2 = 2.5.
            for (var j = 1; j <= tieGroup.Count; j++)
                rank += i + j;

            rank /= tieGroup.Count;

            foreach (var item in tieGroup)
                ranks[item.index] = rank;

            correctionFactor += Math.Pow(tieGroup.Count, 3) - tieGroup.Count;
            i += tieGroup.Count;
        }

        return ranks;
    }

    private static double PValueKruskalWallis(List<List<double>> groups, double testStatistic)
    {
        // Chi-squared approximation (df = k-1)
        var chiSq = new ChiSquared(groups.Count - 1);

        // The upper tail gives the probability of an H at least this large under the null
        // hypothesis.
        return 1 - chiSq.CumulativeDistribution(testStatistic);
    }
}
