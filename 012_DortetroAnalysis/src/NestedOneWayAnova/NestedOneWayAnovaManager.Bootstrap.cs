/*
 * Builds bootstrap confidence intervals for the difference in group means between the two groups
 * of a pairwise comparison. Cluster means, not raw observations, are resampled with replacement
 * within each group. A percentile interval is always written into the pairwise result. When the
 * parameter enables it, a bias-corrected and accelerated (BCa) interval is written as well, using
 * a jackknife over the cluster means for the acceleration. If the BCa step throws, the error is
 * logged and only the percentile bounds are set.
 */
using System;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.NestedOneWayAnova;

/// <summary>
/// Manages the nested one-way ANOVA analysis workflow.
/// </summary>
public partial class NestedOneWayAnovaManager
{
    private static void BootstrapPairCI(PairwiseResult pw, Dictionary<string, List<ClusterStats>> statsByGroup,
        NestedOneWayAnovaParameter parameter, int nBoot, double alphaB, CancellationToken cancellationToken)
    {
            var norm2 = new Normal(0, 1);
#pragma warning disable CA5394
            // The seed adds the two group keys' hash codes to 42, so swapping Group1 and Group2
            // yields the same seed.
            var rng = new Random(42 + pw.Group1.GetHashCode() + pw.Group2.GetHashCode());
#pragma warning restore CA5394
            var means1 = statsByGroup[pw.Group1].Select(c => c.Mean).ToArray();
            var means2 = statsByGroup[pw.Group2].Select(c => c.Mean).ToArray();
            int n1 = means1.Length;
            int n2 = means2.Length;

            // Collect bootstrap differences
            var bootDiffs = new double[nBoot];
            for (int b = 0; b < nBoot; b++)
            {
                // Cancellation is checked only when b is a multiple of 1024, which keeps the check
                // out of most iterations.
                if ((b & 1023) == 0)
                    cancellationToken.ThrowIfCancellationRequested();

                double bm1 = 0, bm2 = 0;
                for (int i = 0; i < n1; i++)
                    bm1 += means1[rng.Next(n1)];
                for (int i = 0; i < n2; i++)
                    bm2 += means2[rng.Next(n2)];
                // Each replicate averages n1 and n2 draws with replacement and stores group 1
                // minus group 2.
                bootDiffs[b] = bm1 / n1 - bm2 / n2;
            }

            // Sort and extract percentile CI
            Array.Sort(bootDiffs);
            // For example, with nBoot = 1000 and alphaB = 0.05, iLower = 25 and iUpper = 975. Both
            // indices are clamped to the range 0..nBoot-1.
            int iLower = Math.Max(0, Math.Min(nBoot - 1, (int)Math.Floor(alphaB / 2 * nBoot)));
            int iUpper = Math.Max(0, Math.Min(nBoot - 1, (int)Math.Floor((1 - alphaB / 2) * nBoot)));
            pw.BootstrapCILower = bootDiffs[iLower];
            pw.BootstrapCIUpper = bootDiffs[iUpper];

            // BCa bias correction and acceleration
            if (parameter.UseBCaBootstrap)
            {
                try
                {
                    // Bias correction: z0 = Φ⁻¹(proportion of bootstrap statistics < observed)
                    int countLess = bootDiffs.Count(bd => bd < pw.MeanDiff);
                    double z0 = norm2.InverseCumulativeDistribution(
                        Math.Max(0.0001, Math.Min(0.9999, (double)countLess / nBoot)));

                    // Acceleration via jackknife on group means
                    // Combine both groups: each donor's group mean as the jackknife unit
                    var allDonors = new double[n1 + n2];
                    // Each jackknife value for group 1 is its leave-one-out mean minus the full
                    // group 2 mean, giving n1 + n2 values in total.
                    for (int i = 0; i < n1; i++)
                    {
                        double gm = 0;
                        int cnt = 0;
                        for (int j = 0; j < n1; j++)
                        {
                            if (j != i)
                            {
                                gm += means1[j];
                                cnt++;
                            }
                        }
                        // With a single cluster in the group, the leave-one-out mean falls back to
                        // 0.
                        allDonors[i] = (cnt > 0 ? gm / cnt : 0) - means2.Average();
                    }
                    for (int i = 0; i < n2; i++)
                    {
                        double gm = 0;
                        int cnt = 0;
                        for (int j = 0; j < n2; j++)
                        {
                            if (j != i)
                            {
                                gm += means2[j];
                                cnt++;
                            }
                        }
                        allDonors[n1 + i] = means1.Average() - (cnt > 0 ? gm / cnt : 0);
                    }

                    double jackMean = allDonors.Average();
                    double sumD2 = 0, sumD3 = 0;
                    foreach (double d in allDonors)
                    {
                        double diff = jackMean - d;
                        sumD2 += diff * diff;
                        sumD3 += diff * diff * diff;
                    }

                    // The acceleration is Σd³ / (6 (Σd²)^1.5), where d is the jackknife mean minus
                    // each value. It is 0 when all jackknife values are equal.
                    double accel = sumD2 > 0 ? sumD3 / (6.0 * Math.Pow(sumD2, 1.5)) : 0;

                    // BCa percentiles
                    double z_alpha_l = norm2.InverseCumulativeDistribution(alphaB / 2);
                    double z_alpha_u = norm2.InverseCumulativeDistribution(1 - alphaB / 2);

                    // The adjusted level is Φ(z0 + (z0 + zα) / (1 - a(z0 + zα))). With z0 = 0 and
                    // a = 0 it reduces to alphaB / 2, matching the percentile interval.
                    double pLower = norm2.CumulativeDistribution(
                        z0 + (z0 + z_alpha_l) / (1 - accel * (z0 + z_alpha_l)));
                    double pUpper = norm2.CumulativeDistribution(
                        z0 + (z0 + z_alpha_u) / (1 - accel * (z0 + z_alpha_u)));

                    // The BCa indices are clamped the same way as the percentile indices.
                    int bcaLower = Math.Max(0, Math.Min(nBoot - 1, (int)Math.Floor(pLower * nBoot)));
                    int bcaUpper = Math.Max(0, Math.Min(nBoot - 1, (int)Math.Floor(pUpper * nBoot)));

                    pw.BCaCILower = bootDiffs[bcaLower];
                    pw.BCaCIUpper = bootDiffs[bcaUpper];
                }
                catch (Exception ex)
                {
                    // On failure, the BCa bounds are left unassigned while the percentile bounds
                    // set above stay in place.
                    _logger.LogDebug(ex, "Failed to compute BCa bootstrap CI, falling back to percentile");
                }
            }
        }
    
}
