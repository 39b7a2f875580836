/*
 * Computes Welch's one-way F test, which is robust to unequal variances, from raw group values. It
 * stores the statistic and p-value on the result object it is given, then returns that same
 * object. Each group gets the weight n/s². The weights give a weighted grand mean, a weighted
 * between-group term, and a correction term that sets both the F denominator and the second
 * degrees of freedom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.Analysis.MultipleComparisons;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;

namespace Dortetro.Analysis.OneWayAnova
{
    public static class WelchAnova
    {
        public static OneWayAnovaResult PerformWelchAnova(OneWayAnovaResult result, List<List<double>> groups)
        {
            var k = groups.Count;

            // Step 1: Calculate group means, variances, and sample sizes
            var means = new List<double>();
            var variances = new List<double>();
            var sampleSizes = new List<double>();
            var weights = new List<double>();

            foreach (var group in groups)
            {
                means.Add(group.Average());
                // MathNet's StandardDeviation gives the sample (n−1) value; the SSb step squares
                // this entry to recover the variance.
                variances.Add(group.StandardDeviation());
                sampleSizes.Add(group.Count);
                // Precondition: every group needs at least two values with nonzero spread, since
                // the weight divides by s² and the df term divides by n−1.
                weights.Add(group.Count / Math.Pow(group.StandardDeviation(), 2));
            }

            // Step 2: Calculate weighted mean
            double weightedMean = 0;

            for (int i = 0; i < k; i++)
            {
                
                weightedMean += weights[i] * means[i];
            }

            weightedMean = weightedMean / weights.Sum();

            // Step 3: Calculate weighted sum of squares (SSb)
            double SSb = 0;

            for (int i = 0; i < k; i++)
            {
                // Because variances holds standard deviations, squaring gives s², so each term
                // equals weights[i]·(mean−weightedMean)².
                SSb += sampleSizes[i] * Math.Pow(means[i] - weightedMean, 2) / Math.Pow(variances[i], 2);
            }

            SSb = SSb / (k - 1);

            // Step 4: Calculate adjusted degrees of freedom
            double adj = 0;

            for (int i = 0; i < k; i++)
            {
                adj += Math.Pow(1 - weights[i] / weights.Sum(), 2) / (sampleSizes[i] - 1);
            }

            // For k = 3 this is 1 + adj/4, and the denominator df below becomes 8/(3·adj).
            double dfAdj = 1 + 2 * (k - 2) * adj / (Math.Pow(k, 2) - 1);

            // Adjust sum of squares with denominator df
            var F = SSb / dfAdj; // Weighted F statistic

            result.FTestStatistic = F;

            // Step 5 p-value

            var snedDist = new FisherSnedecor(k - 1, (Math.Pow(k, 2) - 1) / (3 * adj));

            var p = 1 - snedDist.CumulativeDistribution(F); // Right-tailed test

            result.FTestPValue = p;

            return result;
        }
    }
}
