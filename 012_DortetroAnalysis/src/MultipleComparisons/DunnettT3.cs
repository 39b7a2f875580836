/*
 * Compares every pair of k groups under unequal variances. From each group's mean, sample variance
 * and size it derives, for each pair (i, j) with i < j, a Welch standard error, a t statistic and
 * Welch–Satterthwaite degrees of freedom. With three groups, p-values and critical values come
 * from MvtSymmCdf3, which integrates with the nodes from GaussLegendre48 using the correlations of
 * the three differences. Otherwise a two-sided t probability is raised to the number of
 * comparisons, and FindSMMCriticalValue bisects for the critical value. Entries are added in pair
 * order.
 */
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.MultipleComparisons;

/// <summary>
/// Dunnett's T3 test: pair-wise post-hoc comparisons between all groups,
/// assuming unequal variances and unequal sample sizes.
///
/// For 3 groups, the family-wise p-values and confidence intervals come from
/// the multivariate t-distribution, evaluated by Gauss-Legendre quadrature.
/// For other group counts, an approximation via the studentized maximum
/// modulus is used.
/// </summary>
public static class DunnettT3
{
    private static readonly ILogger _logger = LogHost.For(typeof(DunnettT3));
    /// <summary>
    /// Perform Dunnett's T3 test: compare every pair of groups.
    ///
    /// MeanDifference = mean of the first group of the pair - mean of the second group.
    /// </summary>
    /// <param name="groupArrays">Raw measurement arrays per group.</param>
    /// <param name="groupLabels">Dictionary mapping group names to their 0-based indices.</param>
    /// <param name="alpha">Significance level (default 0.05).</param>
    /// <returns>GamesHowellTestResult containing all pair-wise comparison results.</returns>
    public static GamesHowellTestResult PerformDunnettT3Test(double[][] groupArrays, Dictionary<string, int> groupLabels, double alpha = 0.05)
    {
        var result = new GamesHowellTestResult();
        int k = groupArrays.Length;
        // For example, k = 4 gives 6 pairs, while k of 0 or 1 gives 0 pairs and an empty result.
        int numberOfComparisons = k * (k - 1) / 2;

        var means = new double[k];
        var variances = new double[k];
        var sampleSizes = new int[k];

        for (int i = 0; i < k; i++)
        {
            // Average throws on an empty group, and a one-value group divides 0 by 0, giving a NaN
            // variance.
            means[i] = groupArrays[i].Average();
            sampleSizes[i] = groupArrays[i].Length;
            variances[i] = groupArrays[i].Sum(x => (x - means[i]) * (x - means[i])) / (sampleSizes[i] - 1);
        }

        var comparisons = new List<(int i, int j)>();
        for (int i = 0; i < k; i++)
            for (int j = i + 1; j < k; j++)
                comparisons.Add((i, j));

        var meanDiffs = new double[numberOfComparisons];
        var sesOfDiffs = new double[numberOfComparisons];
        var tStats = new double[numberOfComparisons];
        var degreesOfFreedom = new double[numberOfComparisons];

        for (int c = 0; c < numberOfComparisons; c++)
        {
            var (i, j) = comparisons[c];
            meanDiffs[c] = means[i] - means[j];
            sesOfDiffs[c] = Math.Sqrt(variances[i] / sampleSizes[i] + variances[j] / sampleSizes[j]);
            // A zero standard error yields t = 0 instead of a division by zero.
            tStats[c] = sesOfDiffs[c] > 0 ? meanDiffs[c] / sesOfDiffs[c] : 0;

            // Example: variances 4 and 9 with sizes 5 and 10 give num = 1.7² = 2.89 and den =
            // 0.64/4 + 0.81/9 = 0.25, so df = 11.56. A zero denominator falls back to df = 1.
            double num = variances[i] / sampleSizes[i] + variances[j] / sampleSizes[j];
            num *= num;
            double den = (variances[i] / sampleSizes[i] * (variances[i] / sampleSizes[i])) / (sampleSizes[i] - 1) +
                         (variances[j] / sampleSizes[j] * (variances[j] / sampleSizes[j])) / (sampleSizes[j] - 1);
            degreesOfFreedom[c] = den > 0 ? num / den : 1.0;
        }

        if (k == 3 && numberOfComparisons == 3)
        {
            // === Multivariate t-distribution approach (3 groups) ===
            // Build 3×3 correlation matrix among the three comparisons.
            // For (a-b) and (c-d): corr = (var_a/na*[a==c] - var_a/na*[a==d] - var_b/nb*[b==c] + var_b/nb*[b==d]) / (SE_i * SE_j)
            var R = new double[3, 3];
            R[0, 0] = 1.0; R[1, 1] = 1.0; R[2, 2] = 1.0;
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++)
                {
                    var (a, b) = comparisons[i];
                    var (c, d) = comparisons[j];
                    double co = 0;
                    // The covariance of (a−b) and (c−d) comes only from shared groups. For pairs
                    // (0,1) and (0,2), only a == c holds, so co = var0/n0; for (0,1) and (1,2), b
                    // == c gives −var1/n1.
                    if (a == c) co += variances[a] / sampleSizes[a];
                    if (a == d) co -= variances[a] / sampleSizes[a];
                    if (b == c) co -= variances[b] / sampleSizes[b];
                    if (b == d) co += variances[b] / sampleSizes[b];
                    double rr = (sesOfDiffs[i] > 0 && sesOfDiffs[j] > 0)
                        ? co / (sesOfDiffs[i] * sesOfDiffs[j]) : 0;
                    // Clamping keeps |r| below 1 so that 1 − r01² in MvtSymmCdf3 stays positive.
                    rr = Math.Max(-0.9999, Math.Min(0.9999, rr));
                    R[i, j] = rr; R[j, i] = rr;
                }

            for (int c = 0; c < 3; c++)
            {
                // All three comparisons share one correlation matrix, but each uses its own |t|
                // and df. Its p-value is one minus the chance that all three standardized
                // differences stay within ±|t|.
                double q = Math.Abs(tStats[c]);
                double df = degreesOfFreedom[c];

                // Family-wise error p-value
                double pMax = MvtSymmCdf3(q, R[0, 1], R[0, 2], R[1, 2], df);
                double pValue = Math.Max(0.0, Math.Min(1.0, 1.0 - pMax));

                // Critical value via bisection
                double target = 1.0 - alpha;
                // Bisects [0, 15] for the point where the CDF reaches 1 − alpha, relying on the
                // CDF rising with q. 80 halvings shrink the interval to 15/2^80, and a target
                // never reached leaves the result just under 15.
                double lo = 0.0, hi = 15.0;
                for (int iter = 0; iter < 80; iter++)
                {
                    double mid = (lo + hi) / 2;
                    if (MvtSymmCdf3(mid, R[0, 1], R[0, 2], R[1, 2], df) < target)
                        lo = mid;
                    else
                        hi = mid;
                }
                // The bisected value is in t units; multiplying by this pair's standard error
                // turns it into the half-width of the interval.
                double crit = (lo + hi) / 2 * sesOfDiffs[c];

                var (i, j) = comparisons[c];
                // FirstOrDefault yields a default pair with a null Key when no name maps to the
                // index, so ?? supplies a 1-based label such as "Group 2".
                string groupName1 = groupLabels.FirstOrDefault(kv => kv.Value == i).Key ?? $"Group {i + 1}";
                string groupName2 = groupLabels.FirstOrDefault(kv => kv.Value == j).Key ?? $"Group {j + 1}";

                result.Results.Add(new GamesHowellEntry
                {
                    GroupName1 = groupName1, GroupName2 = groupName2,
                    MeanDifference = meanDiffs[c], SE = sesOfDiffs[c], TStatistic = tStats[c], DF = degreesOfFreedom[c],
                    PValue = pValue, CILower = meanDiffs[c] - crit, CIUpper = meanDiffs[c] + crit,
                    Significant = pValue < alpha
                });
            }
        }
        else
        {
            // === SMM approximation for k != 3 ===
            for (int c = 0; c < numberOfComparisons; c++)
            {
                var (i, j) = comparisons[c];
                double pValue;
                try
                {
                    var dist = new StudentT(0.0, 1.0, degreesOfFreedom[c]);
                    // This is P(|T| ≤ |t|), and raising it to the number of comparisons multiplies
                    // them as if independent. For example, maxP = 0.99 with 6 comparisons gives p
                    // = 1 − 0.99^6 ≈ 0.0585.
                    double maxP = 2 * dist.CumulativeDistribution(Math.Abs(tStats[c])) - 1;
                    pValue = 1 - Math.Pow(Math.Max(0.0, maxP), numberOfComparisons);
                    pValue = Math.Min(1.0, Math.Max(0.0, pValue));
                }
                catch (Exception ex)
                {
                    // NaN < alpha is false, so an entry whose p-value failed is marked not
                    // significant.
                    _logger.LogDebug(ex, "Failed to compute Dunnett T3 p-value");
                    pValue = double.NaN;
                }

                double crit;
                try { crit = FindSMMCriticalValue(numberOfComparisons, degreesOfFreedom[c], alpha); }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute SMM critical value");
                    crit = 1.96;
                }

                double margin = crit * sesOfDiffs[c];
                string gn1 = groupLabels.FirstOrDefault(kv => kv.Value == i).Key ?? $"Group {i + 1}";
                string gn2 = groupLabels.FirstOrDefault(kv => kv.Value == j).Key ?? $"Group {j + 1}";

                result.Results.Add(new GamesHowellEntry
                {
                    GroupName1 = gn1, GroupName2 = gn2,
                    MeanDifference = meanDiffs[c], SE = sesOfDiffs[c], TStatistic = tStats[c], DF = degreesOfFreedom[c],
                    PValue = pValue, CILower = meanDiffs[c] - margin, CIUpper = meanDiffs[c] + margin,
                    Significant = pValue < alpha
                });
            }
        }

        return result;
    }

    // ========================================================================
    // 3-variate t CDF via Gauss-Legendre quadrature
    // ========================================================================

    /// <summary>
    /// Multivariate t CDF of 3 symmetric variables with pairwise correlations.
    /// P(all |q_i| ≤ q) with common correlation structure defined by R.
    /// </summary>
    internal static double MvtSymmCdf3(double q, double r01, double r02, double r12, double df)
    {
        // A nonpositive limit returns probability 0 without integrating.
        if (q <= 0) return 0.0;

        // Cholesky-like decomposition: get upper-triangular T from R
        double t00 = Math.Sqrt(Math.Max(1e-30, 1.0 - r01 * r01));
        double t01 = t00 > 1e-12 ? (r12 - r01 * r02) / t00 : 0.0;

        var chiDist = new ChiSquared(df);
        var normDist = new Normal(0, 1);

        double sqrt2pi_inv = 1.0 / Math.Sqrt(2.0 * Math.PI);

        // Gauss-Legendre nodes/weights on (-1,1), mapped onto (0,1) for the chi-transform
        GaussLegendre48(out var nodes, out var weights);

        // We use a variable transformation: the chi parameter w = sqrt(V/df)
        // where V ~ chi²(df). The integral over V maps to (0,1) through the CDF.
        double a = 1e-10;
        double sum = 0.0;

        // The weights sum to 2 and the Jacobian is about 0.5, so a constant integrand of 1 totals
        // about 1 after the final scaling by jacobian.
        double jacobian = (1.0 - 2.0 * a) / 2.0;
        double offset = 0.5;

        for (int ik = 0; ik < nodes.Length; ik++)
        {
            double pt = offset + jacobian * nodes[ik];
            double vSample = chiDist.InverseCumulativeDistribution(pt); // V ~ chi²(df)
            // Each outer node turns q into a limit scaled by sqrt(V/df), so a larger chi-square
            // draw widens the region whose normal probability is integrated.
            double Wval = q * Math.Sqrt(vSample / df);

            // Skip if Wval is too small
            if (Wval < 1e-15) continue;

            // The middle variable must itself lie within ±Wval, and beyond 8.5 its density is
            // negligible. halfRange maps the nodes from (−1, 1) onto that range and is multiplied
            // back after the loop.
            double gridMax = Math.Min(Wval, 8.5);
            double innerIntegral = 0.0;
            double halfRange = gridMax;

            for (int ip = 0; ip < nodes.Length; ip++)
            {
                double z2Val = halfRange * nodes[ip];
                double phiVal = sqrt2pi_inv * Math.Exp(-0.5 * z2Val * z2Val);

                double l1, u1, l2, u2;

                // Given z2, the first bound becomes an interval for the remaining normal variable
                // after dividing by t00. With t00 near zero, the point counts only if |r01·z2| <
                // Wval, and that bound is then left open.
                if (t00 > 1e-12)
                {
                    double a1 = (-Wval - r01 * z2Val) / t00;
                    double b1 = (Wval - r01 * z2Val) / t00;
                    l1 = a1; u1 = b1;
                }
                else
                {
                    if (Math.Abs(r01 * z2Val) >= Wval) continue;
                    l1 = -1e15; u1 = 1e15;
                }

                if (Math.Abs(t01) > 1e-12)
                {
                    double v1 = (-Wval - r02 * z2Val) / t01;
                    double v2 = (Wval - r02 * z2Val) / t01;
                    // Dividing by a negative t01 swaps the ends, so they are reordered to keep l2
                    // ≤ u2.
                    if (t01 > 0) { l2 = v1; u2 = v2; }
                    else { l2 = v2; u2 = v1; }
                }
                else
                {
                    if (Math.Abs(r02 * z2Val) >= Wval) continue;
                    l2 = -1e15; u2 = 1e15;
                }

                // Both bounds constrain the same normal variable, so its allowed range is their
                // intersection; an empty range contributes nothing.
                double combLo = Math.Max(l1, l2);
                double combHi = Math.Min(u1, u2);

                if (combHi <= combLo) continue;

                // Adds the normal mass of that range times the density at z2, weighted by the
                // inner node.
                double cdfDiff = normDist.CumulativeDistribution(combHi) - normDist.CumulativeDistribution(combLo);
                innerIntegral += weights[ip] * phiVal * cdfDiff;
            }

            innerIntegral *= halfRange;
            sum += weights[ik] * innerIntegral;
        }

        sum *= jacobian;

        return Math.Max(0.0, Math.Min(1.0, sum));
    }

    // ========================================================================
    // Gauss-Legendre 48-point nodes and weights on (-1, 1)
    // ========================================================================
    internal static void GaussLegendre48(out double[] nodes, out double[] weights)
    {
        var xPos = new double[] {
            0.0323801709628694, 0.0970046992094627, 0.1612223560688917, 0.2247637903946891,
            0.2873624873554556, 0.3487558862921607, 0.4086864819907167, 0.4669029047509584,
            0.523160974722233,  0.5772247260839727, 0.6288673967765136, 0.6778723796326639,
            0.7240341309238146, 0.7671590325157404, 0.8070662040294426, 0.8435882616243935,
            0.8765720202742479, 0.9058791367155697, 0.9313866907065543, 0.9529877031604309,
            0.9705915925462473, 0.9841245837228269, 0.9935301722663508, 0.9987710072524261 };

        var wPos = new double[] {
            0.0647376968126839, 0.06446616443595,  0.0639242385846482, 0.063114192286254,
            0.0620394231598927, 0.0607044391658939, 0.0591148396983956, 0.0572772921004032,
            0.0551995036999842, 0.0528901894851937, 0.0503590355538545, 0.0476166584924905,
            0.0446745608566943, 0.0415450829434647, 0.0382413510658307, 0.0347772225647704,
            0.0311672278327981, 0.0274265097083569, 0.0235707608393244, 0.0196161604573555,
            0.0155793157229438, 0.0114772345792345, 0.0073275539012763, 0.0031533460523058 };

        nodes = new double[48]; weights = new double[48];
        for (int i = 0; i < 24; i++)
        {
            // The 24 positive nodes are mirrored into interleaved (−x, +x) pairs that share a
            // weight; the quadrature sums do not depend on node order.
            nodes[2 * i] = -xPos[i];
            nodes[2 * i + 1] = xPos[i];
            weights[2 * i] = wPos[i];
            weights[2 * i + 1] = wPos[i];
        }
    }

    // ========================================================================
    // Fallback: find the SMM critical value via bisection (k != 3)
    // ========================================================================
    internal static double FindSMMCriticalValue(int nComparisons, double df, double alpha)
    {
        // Bisects [0, 10] for c with (2F(c) − 1)^m = 1 − alpha, where F is the t CDF; m = 1, alpha
        // = 0.05 and large df give about 1.96. 100 halvings exceed double precision, and a root
        // above 10 returns just under 10.
        double target = 1 - alpha;
        double lo = 0.0, hi = 10.0;
        var dist = new StudentT(0.0, 1.0, df);
        for (int i = 0; i < 100; i++)
        {
            double mid = (lo + hi) / 2;
            double pMax = 2 * dist.CumulativeDistribution(mid) - 1;
            double overall = Math.Pow(pMax, nComparisons);
            if (overall < target) lo = mid;
            else hi = mid;
        }
        return (lo + hi) / 2;
    }
}
