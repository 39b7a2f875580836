/*
 * Gathers stand-alone statistics for comparing two groups whose observations are nested in
 * clusters: p-values, rank and resampling tests, effect sizes, power and sample-size figures,
 * diagnostics, REML-based sensitivity checks and generated report text. Every method is static and
 * works only on its arguments, so calls share no state. The only randomness comes from Random
 * instances seeded inside each resampling method, which makes results repeatable for a given seed.
 * Many methods read per-cluster summaries (ClusterStats with N, Mean and SSWithin) and refit
 * through NestedAnalysisUtils.FitREML, combining its GlsMeans, Si, Gamma and variance fields.
 * ComputeCooksDistance can reuse the rows of ComputeLeaveOneClusterOut, and ComputeWinsorizedTest
 * builds on Winsorize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.NestedTTest;

/// <summary>Static computation methods for nested t-test analysis — permutation, bootstrap, effect sizes, Bayesian, Winsorize etc.</summary>
public static class NestedTTestComputation
{
    /// <summary>Computes p-value for a one-sided or two-sided t-test.</summary>
    public static double ComputePValue(double tStat, double df, bool twoTailed,
        AlternativeDirection direction)
    {
        // A non-positive df returns p = 1 instead of passing an invalid df to the t distribution.
        if (df <= 0) return 1.0;
        if (twoTailed)
            return PValueHelpers.TwoSidedStudentT(tStat, df);

        // Standard t CDF (location 0, scale 1) at tStat. For example, tStat = 2 with a large df
        // gives cdf ≈ 0.977. That yields p ≈ 0.023 for Group1Greater and 0.977 for any other
        // direction.
        double cdf = MathNet.Numerics.Distributions.StudentT.CDF(0, 1, df, tStat);
        // One-sided: Group1Greater uses the upper tail, any other direction the lower tail.
        return direction == AlternativeDirection.Group1Greater
            ? 1.0 - cdf
            : cdf; // Group1Less
    }

    /// <summary>Computes Mann-Whitney U statistic and p-value using normal approximation.</summary>
    public static (double U, double P) ComputeMannWhitneyU(double[] x, double[] y)
    {
        // Either sample empty gives a NaN pair.
        int n1 = x.Length, n2 = y.Length;
        if (n1 == 0 || n2 == 0) return (double.NaN, double.NaN);

        // Compute U1 = number of (xi, yj) pairs where xi > yj
        double u1 = 0;
        // Counts pairwise dominance in n1·n2 steps: each strict win adds 1 and each tie adds 0.5.
        // For x = {1, 3} and y = {2, 3}, the pairs give 0 + 0 + 1 + 0.5 = 1.5.
        for (int i = 0; i < n1; i++)
            for (int j = 0; j < n2; j++)
                if (x[i] > y[j]) u1 += 1.0;
                else if (x[i] == y[j]) u1 += 0.5;

        // Reports the smaller of U1 and U2 = n1·n2 − U1. In the example this is min(1.5, 2.5) =
        // 1.5.
        double u = Math.Min(u1, (double)n1 * n2 - u1);

        // Normal approximation for p-value
        double mu = (double)n1 * n2 / 2.0;

        // Tie correction
        var all = x.Concat(y).ToArray();
        // Sorting places equal values next to each other, so tie runs can be measured in one pass.
        Array.Sort(all);
        double tieSum = 0;
        // The inner while advances i to the end of each run of equal values. A run of length t
        // adds t³ − t, so three equal values add 24 and singletons add nothing.
        for (int i = 0; i < all.Length;)
        {
            int start = i;
            while (i < all.Length && all[i] == all[start]) i++;
            int t = i - start;
            if (t > 1) tieSum += ((double)t * t * t - t);
        }
        double nTotal = n1 + n2;
        // Null variance of U with tie correction: n1·n2/12 × (N + 1 − Σ(t³ − t)/(N(N − 1))). In
        // the example the two 3s give tieSum 6, so sigma2 = 4/12 × (5 − 6/12) = 1.5.
        double sigma2 = (double)n1 * n2 / 12.0
            * (nTotal + 1.0 - tieSum / (nTotal * (nTotal - 1.0)));

        // Variance reaches zero when every value is tied, e.g. four equal values: tieSum 60, 60/12
        // = 5 and N + 1 − 5 = 0. Then U is returned with a NaN p.
        if (sigma2 <= 0) return (u, double.NaN);

        // z uses U1 rather than the reported minimum; the two-sided normal p depends only on |z|.
        // In the example z = (1.5 − 2)/√1.5 ≈ −0.41.
        double z = (u1 - mu) / Math.Sqrt(sigma2);
        double pVal = PValueHelpers.TwoSidedNormal(z);
        return (u, pVal);
    }

    /// <summary>Computes log-likelihood ratio Bayes factor BF₁₀.</summary>
    public static double ComputeBF10(double tStat, int n1, int n2, double r)
    {
        // Effective size n1·n2/(n1 + n2); for example, 10 and 10 give 5.
        double nEff = (double)n1 * n2 / (n1 + n2);
        // Pooled degrees of freedom n1 + n2 − 2, used both as ν of the t kernel and in the null
        // density.
        double nu = n1 + n2 - 2;
        double t2 = tStat * tStat;

        // Integrand: prior density × likelihood ratio
        Func<double, double> integrand = (double g) =>
        {
            // The grid below only samples g = e^u > 0, so this branch only guards direct calls.
            if (g <= 0) return 0;
            // Prior: inverse-gamma(1/2, r²/2)
            double priorDensity = Math.Pow(1.0 + nEff * g, -0.5);
            // The t kernel with its scale widened by (1 + nEff·g). As g approaches 0 it tends to
            // (1 + t²/ν)^(−(ν+1)/2), the same kernel as in the null density.
            double term = Math.Pow(1.0 + t2 / (nu * (1.0 + nEff * g)), -(nu + 1) / 2.0);
            double priorR = r / Math.Sqrt(2.0 * Math.PI)
                * Math.Pow(g, -1.5) * Math.Exp(-(r * r) / (2.0 * g));
            return priorDensity * term * priorR;
        };

        // Null: T ~ Student's t(ν)
        double nullDensity = Math.Exp(
            LogGamma((nu + 1) / 2) - LogGamma(nu / 2) - 0.5 * Math.Log(nu * Math.PI)
            - (nu + 1) / 2.0 * Math.Log(1.0 + t2 / nu));

        // Numerical integration over g — avoids closed-form approximation errors
        int intSteps = 10000;
        // Integrates over u = ln g from −10 to 10 in 10000 equal steps. Because dg = g·du, each
        // sample is multiplied by g.
        double glower = -10.0;
        double gupper = 10.0;
        double dg = (gupper - glower) / intSteps;
        double integral = 0;
        for (int i = 0; i <= intSteps; i++)
        {
            double g = Math.Exp(glower + i * dg);
            double fg = integrand(g) * g;
            // Simpson weights 1, 4, 2, 4, …, 2, 4, 1; these need an even step count, which 10000
            // is.
            double weight = (i == 0 || i == intSteps) ? 1.0 : (i % 2 == 0 ? 2.0 : 4.0);
            integral += weight * fg;
        }
        // Applies the Simpson factor du/3 and multiplies by the same normalising constant of the t
        // density that nullDensity contains, so that constant cancels in the ratio below.
        integral *= dg / 3.0 * Math.Exp(LogGamma((nu + 1) / 2) - LogGamma(nu / 2) - 0.5 * Math.Log(nu * Math.PI));

        // If nullDensity underflows to 0 the result is NaN. Math.Max then keeps it NaN, because
        // .NET's Math.Max returns NaN when either argument is NaN; otherwise it floors the ratio
        // at 0.
        double bf10 = nullDensity > 0 ? integral / nullDensity : double.NaN;
        return Math.Max(0, bf10);
    }

    /// <summary>Computes the natural logarithm of the gamma function (Lanczos approximation).</summary>
    public static double LogGamma(double x)
    {
        // Non-positive arguments return 0 rather than a log-gamma value.
        if (x <= 0) return 0;
        double[] coefficients =
        {
            76.18009172947146, -86.50532032941678, 24.01409824083091,
            -1.231739572450155, 0.001208650973866179, -5.395239384953e-6
        };
        double series = 1.000000000190015;
        double denom = x;
        // Prefix increment makes the six divisors x + 1 through x + 6.
        for (int i = 0; i < 6; i++) series += coefficients[i] / ++denom;
        double tmp = x + 5.5;
        // Γ(1) = 1, so LogGamma(1) ≈ 0 is a quick check of this closed form.
        return (x + 0.5) * Math.Log(tmp) - tmp + Math.Log(2.5066282746310007 * series / x);
    }

    /// <summary>Winsorizes array: replaces proportion tails with nearest non-outlier values.</summary>
    public static double[] Winsorize(double[] data, double fraction)
    {
        // Arrays shorter than three are returned as an unchanged copy, so the result never aliases
        // the caller's array.
        if (data.Length < 3) return (double[])data.Clone();
        var sorted = (double[])data.Clone();
        Array.Sort(sorted);
        // At least one value per tail is clipped, even for fraction 0. With n = 10 and fraction
        // 0.1, lowIdx = 1, so the minimum is raised to sorted[1] and the maximum lowered to
        // sorted[8]. Fraction 0.25 gives floor(2.5) = 2.
        int lowIdx = Math.Max(1, (int)Math.Floor(fraction * data.Length));
        double lowVal = sorted[lowIdx];
        double highVal = sorted[sorted.Length - 1 - lowIdx];

        var result = new double[data.Length];
        // Output keeps the input order; only values outside [lowVal, highVal] are replaced.
        for (int i = 0; i < data.Length; i++)
            result[i] = data[i] < lowVal ? lowVal : (data[i] > highVal ? highVal : data[i]);
        return result;
    }

    /// <summary>Permutation test for cluster-level effect size (Cohen's d on cluster means).</summary>
    public static double ComputePermutationPValue(
        List<double> clusterMeans1, List<double> clusterMeans2, double observedDiff, int permCount, int seed = 42)
    {
        int n1 = clusterMeans1.Count;
        int n2 = clusterMeans2.Count;
        var combined = clusterMeans1.Concat(clusterMeans2).ToArray();
        int total = combined.Length;
        // Compares absolute differences of group means, so the test is two-sided.
        double absObservedD = Math.Abs(observedDiff);

        int countExtreme = 0;
        // A fixed seed makes the same inputs always give the same p-value.
        var rng = new Random(seed);
        for (int perm = 0; perm < permCount; perm++)
        {
            // Each permutation starts from the identity ordering before shuffling.
            var indices = Enumerable.Range(0, total).ToArray();
            // Fisher-Yates shuffle of indices
            for (int i = 0; i < n1; i++)
            {
                // Only the first n1 positions are shuffled. rng.Next(i, total) picks from i to
                // total − 1, so after n1 swaps positions 0..n1−1 hold a uniformly random subset
                // labelled group 1, and the rest form group 2.
                int j = rng.Next(i, total);
                (indices[i], indices[j]) = (indices[j], indices[i]);
            }

            double sum1 = 0, sum2 = 0;
            for (int i = 0; i < n1; i++) sum1 += combined[indices[i]];
            for (int i = n1; i < total; i++) sum2 += combined[indices[i]];

            double permD = sum1 / n1 - sum2 / n2;
            if (Math.Abs(permD) >= absObservedD) countExtreme++;
        }
        // Adding one to both counts treats the observed labelling as one permutation, so p is
        // never 0. For example, 0 extreme of 999 gives 1/1000 = 0.001.
        return (countExtreme + 1.0) / (permCount + 1.0);
    }

    /// <summary>Bootstrap CI for the mean difference (percentile or BCa).</summary>
    public static (double Lower, double Upper, double BCaLower, double BCaUpper) ComputeBootstrapCI(
        List<double> clusterMeans1, List<double> clusterMeans2, double observedDiff,
        int nBoot, double confidenceLevel, bool useBCa, int seed = 42)
    {
        int n1 = clusterMeans1.Count;
        int n2 = clusterMeans2.Count;
        // nBoot must be at least 1; with 0 the percentile read from bootDiffs fails on an empty
        // array.
        var bootDiffs = new double[nBoot];
        var rng = new Random(seed);
        var cm1 = clusterMeans1.ToArray();
        var cm2 = clusterMeans2.ToArray();

        // Each replicate resamples cluster means with replacement within each group, keeping the
        // group sizes n1 and n2.
        for (int b = 0; b < nBoot; b++)
        {
            double bm1 = 0, bm2 = 0;
            for (int i = 0; i < n1; i++) bm1 += cm1[rng.Next(n1)];
            for (int i = 0; i < n2; i++) bm2 += cm2[rng.Next(n2)];
            bootDiffs[b] = bm1 / n1 - bm2 / n2;
        }

        // Sorting lets percentiles be read directly by index.
        Array.Sort(bootDiffs);
        // confidenceLevel is a percentage: 95 gives alpha 0.05.
        double alpha = 1 - confidenceLevel / 100.0;
        // With nBoot = 1000 and alpha 0.05, the indices are floor(25) = 25 and floor(975) = 975.
        // Both are clamped to 0..nBoot−1.
        int percLow = Math.Max(0, Math.Min((int)Math.Floor(alpha / 2 * nBoot), nBoot - 1));
        int percHigh = Math.Max(0, Math.Min((int)Math.Floor((1 - alpha / 2) * nBoot), nBoot - 1));
        double lowPct = bootDiffs[percLow];
        double highPct = bootDiffs[percHigh];

        double bcaLower = double.NaN, bcaUpper = double.NaN;
        if (useBCa)
        {
            // Bias correction z0
            var dist = new MathNet.Numerics.Distributions.Normal(0, 1);
            // z0 = Φ⁻¹ of the share of replicates below observedDiff. The share is clamped to
            // [0.0001, 0.9999] so the inverse CDF stays finite when all or none fall below. For
            // example, 500 of 1000 below gives z0 = 0.
            int countBelow = bootDiffs.Count(bd => bd < observedDiff);
            double z0 = dist.InverseCumulativeDistribution(
                Math.Max(1.0 / 10000, Math.Min(9999.0 / 10000, (double)countBelow / nBoot)));

            // Acceleration a (jackknife) — operating on actual cluster means
            var jkW = new double[n1 + n2];
            double wSum = 0;
            double wMean2 = clusterMeans2.Average();
            double wMean1 = clusterMeans1.Average();
            for (int i = 0; i < n1; i++)
            {
                double sum = 0; int cnt = 0;
                for (int k = 0; k < n1; k++) { if (k != i) { sum += cm1[k]; cnt++; } }
                // A group with a single cluster has nothing left after dropping it, so its
                // leave-one-out mean is taken as 0.
                jkW[i] = (cnt > 0 ? sum / cnt : 0) - wMean2;
                wSum += jkW[i];
            }
            for (int i = 0; i < n2; i++)
            {
                double sum = 0; int cnt = 0;
                for (int k = 0; k < n2; k++) { if (k != i) { sum += cm2[k]; cnt++; } }
                jkW[n1 + i] = wMean1 - (cnt > 0 ? sum / cnt : 0);
                wSum += jkW[n1 + i];
            }
            // wSum now holds the mean of the jackknife values.
            wSum /= (n1 + n2);
            double num = 0, den = 0;
            for (int i = 0; i < n1 + n2; i++)
            {
                double diff = wSum - jkW[i];
                den += diff * diff;
                num += diff * diff * diff;
            }
            // Acceleration Σd³ / (6·(Σd²)^1.5), with d = mean − jackknife value. It is 0 when all
            // jackknife values are equal (den = 0).
            double acc = den > 0 ? num / (6.0 * Math.Pow(den, 1.5)) : 0;

            // Normal quantiles of the two tails, e.g. −1.96 and 1.96 for alpha 0.05.
            double za2 = dist.InverseCumulativeDistribution(alpha / 2);
            double z1a2 = dist.InverseCumulativeDistribution(1 - alpha / 2);
            // Adjusted percentile levels Φ(z0 + (z0 + z)/(1 − a(z0 + z))). With z0 = 0 and a = 0
            // they reduce to 0.025 and 0.975, so BCa then matches the percentile interval.
            double lowAdj = dist.CumulativeDistribution(z0 + (z0 + za2) / (1 - acc * (z0 + za2)));
            double highAdj = dist.CumulativeDistribution(z0 + (z0 + z1a2) / (1 - acc * (z0 + z1a2)));

            // Indices are clamped like the percentile ones, so levels near 0 or 1 map to the
            // extreme replicates.
            bcaLower = bootDiffs[Math.Max(0, Math.Min(nBoot - 1, (int)Math.Floor(lowAdj * nBoot)))];
            bcaUpper = bootDiffs[Math.Max(0, Math.Min(nBoot - 1, (int)Math.Floor(highAdj * nBoot)))];
        }

        // BCa bounds stay NaN when useBCa is false.
        return (lowPct, highPct, bcaLower, bcaUpper);
    }

    /// <summary>Post-hoc power computation for fixed-effect SE.</summary>
    public static double ComputePostHocPower(double cohensD, int k1, int k2, double dfVal,
        double alpha, bool twoTailed)
    {
        if (dfVal <= 0) return double.NaN;
        // k1 = k2 = 10 gives nEff 5. With d = 0.8 the noncentrality is 0.8 × √5 ≈ 1.79.
        double nEff = (double)k1 * k2 / (k1 + k2);
        double effectSize = Math.Abs(cohensD) * Math.Sqrt(nEff);
        var dist = new MathNet.Numerics.Distributions.Normal(0, 1);

        double power;
        if (twoTailed)
        {
            // The critical value comes from t(dfVal), but tail areas come from a normal
            // distribution shifted by the noncentrality; the two-sided case adds both rejection
            // tails. For a large dfVal: 1 − Φ(1.96 − 1.79) + Φ(−1.96 − 1.79) ≈ 0.43.
            double tCrit = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, dfVal, 1 - alpha / 2);
            power = (1 - dist.CumulativeDistribution(tCrit - effectSize)) +
                    dist.CumulativeDistribution(-tCrit - effectSize);
        }
        else
        {
            double zCrit = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, dfVal, 1 - alpha);
            power = 1 - dist.CumulativeDistribution(zCrit - effectSize);
        }
        // Clamped to [0, 1].
        return Math.Max(0, Math.Min(1, power));
    }

    /// <summary>Computes TOST (Two One-Sided Tests) for equivalence.</summary>
    public static (double TLower, double TUpper, double PLower, double PUpper, bool Equivalent)
        ComputeTOST(double meanDiff, double seDiff, double dfVal, double equivalenceBound,
        double pooledSD, double alpha)
    {
        // The bound is given in standardised units and converted to the raw scale: 0.5 × pooledSD
        // 4 = 2.
        double deltaRaw = equivalenceBound * pooledSD;
        double tLowerT = (meanDiff - (-deltaRaw)) / seDiff; // H0: d <= -deltaRaw
        double tUpperT = (meanDiff - deltaRaw) / seDiff;    // H0: d >= deltaRaw
        double pLowerT = 1.0 - MathNet.Numerics.Distributions.StudentT.CDF(0, 1, dfVal, tLowerT);
        double pUpperT = MathNet.Numerics.Distributions.StudentT.CDF(0, 1, dfVal, tUpperT);
        // Equivalence needs both one-sided p below alpha, which is what testing the larger one
        // does. With meanDiff 0.3, se 0.5 and bound 2: tLower = 4.6 and tUpper = −3.4.
        bool isEquiv = Math.Max(pLowerT, pUpperT) < alpha;
        return (tLowerT, tUpperT, pLowerT, pUpperT, isEquiv);
    }

    /// <summary>Computes minimum detectable effect (MDE) for given sample sizes and power.</summary>
    public static double ComputeMDE(int k1, int k2, double dfVal, double targetPower,
        double alpha, bool twoTailed)
    {
        if (dfVal <= 0) return double.NaN;
        var dist = new MathNet.Numerics.Distributions.Normal(0, 1);
        // Uses normal quantiles; dfVal only serves as the guard above.
        double zCrit = twoTailed
            ? dist.InverseCumulativeDistribution(1 - alpha / 2)
            : dist.InverseCumulativeDistribution(1 - alpha);
        // targetPower is clamped to [0.5, 0.99]; 0.8 gives zBeta ≈ 0.8416.
        double zBeta = dist.InverseCumulativeDistribution(Math.Max(0.5, Math.Min(0.99, targetPower)));
        double nEff = (double)k1 * k2 / (k1 + k2);
        // Result in standardised units. Two-tailed, alpha 0.05, power 0.8 and k1 = k2 = 10 give
        // (1.96 + 0.8416)/√5 ≈ 1.25.
        return nEff > 0 ? (zCrit + zBeta) / Math.Sqrt(nEff) : double.NaN;
    }

    /// <summary>Computes required number of clusters per group for given power.</summary>
    public static int ComputeRequiredClusters(double cohensD, double icc, double meanClusterSize,
        double targetPower, double alpha, bool twoTailed)
    {
        // A zero effect returns 0, which avoids dividing by |d| below.
        if (Math.Abs(cohensD) <= 0) return 0;
        var dist = new MathNet.Numerics.Distributions.Normal(0, 1);
        double zCrit = twoTailed
            ? dist.InverseCumulativeDistribution(1 - alpha / 2)
            : dist.InverseCumulativeDistribution(1 - alpha);
        double zBeta = dist.InverseCumulativeDistribution(Math.Max(0.5, Math.Min(0.99, targetPower)));
        // Design effect 1 + (m − 1)·ICC; for example, m = 20 and ICC = 0.05 give 1.95.
        double designEffect = 1.0 + (meanClusterSize - 1) * icc;
        // Observations per arm 2((zα + zβ)/d)² × DEFF, divided by mean cluster size to get
        // clusters. With d = 0.5: 2 × 5.603² ≈ 62.8, then × 1.95 ≈ 122.4, then / 20 ≈ 6.12.
        double requiredNPerArm = 2.0 * Math.Pow((zCrit + zBeta) / Math.Abs(cohensD), 2)
            * designEffect / meanClusterSize;
        // Rounded up (6.12 becomes 7) and never below 2.
        return Math.Max(2, (int)Math.Ceiling(requiredNPerArm));
    }

    /// <summary>Computes Cliff's Delta effect size on cluster means.</summary>
    public static (double CliffsDelta, double CiLower, double CiUpper) ComputeCliffsDelta(
        double[] means1, double[] means2, double ciAlpha)
    {
        int n1 = means1.Length, n2 = means2.Length;
        double totalPairs = (double)n1 * n2;
        double dominanceSum = 0;
        // Each pair adds +1 or −1, and ties add 0, so delta lies in [−1, 1].
        for (int i = 0; i < n1; i++)
            for (int j = 0; j < n2; j++)
                if (means1[i] > means2[j]) dominanceSum += 1;
                else if (means1[i] < means2[j]) dominanceSum -= 1;

        double delta = dominanceSum / totalPairs;
        // Variance (1 − δ²)²/(pairs − 1). It is 0 when |δ| = 1 or there is a single pair, and the
        // interval then stays NaN.
        double varDelta = totalPairs > 1 ? (1 - delta * delta) * (1 - delta * delta) / (totalPairs - 1) : 0;
        double ciLow = double.NaN, ciHigh = double.NaN;
        if (varDelta > 0)
        {
            // ciAlpha is a proportion such as 0.05, not a percentage. The bounds are clamped to
            // [−1, 1].
            double zAlpha = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 1 - ciAlpha / 2);
            ciLow = Math.Max(-1, delta - zAlpha * Math.Sqrt(varDelta));
            ciHigh = Math.Min(1, delta + zAlpha * Math.Sqrt(varDelta));
        }
        return (delta, ciLow, ciHigh);
    }

    /// <summary>Computes Probability of Superiority (CLES).</summary>
    public static double ComputeCLES(double[] means1, double[] means2)
    {
        int n1 = means1.Length, n2 = means2.Length;
        double count = 0;
        for (int i = 0; i < n1; i++)
            for (int j = 0; j < n2; j++)
                if (means1[i] > means2[j]) count += 1;
                else if (means1[i] == means2[j]) count += 0.5;
        // Ties count half, as in the Mann-Whitney U1, so this equals U1/(n1·n2). It also equals
        // (Cliff's δ + 1)/2 for the same inputs.
        return count / ((double)n1 * n2);
    }

    /// <summary>Computes cluster size imbalance metrics.</summary>
    public static (double Cv, int MinBeobPerCluster, int MaxBeobPerCluster, string Warning)
        AssessClusterImbalance(List<ClusterStats> allStats)
    {
        // Cluster sizes as doubles; an empty list makes LINQ Average throw
        // InvalidOperationException.
        var csArr = allStats.Select(c => (double)c.N).ToArray();
        double meanCS = csArr.Average();
        int minCS = (int)csArr.Min(), maxCS = (int)csArr.Max();
        double cv = double.NaN;
        if (csArr.Length > 1 && meanCS > 0)
        {
            double ssCS = csArr.Sum(s => (s - meanCS) * (s - meanCS));
            // CV = sample SD / mean. Sizes 10, 20, 30 give mean 20, SD 10 and CV 0.5, which is
            // moderate because high needs CV above 0.5.
            cv = Math.Sqrt(ssCS / (csArr.Length - 1)) / meanCS;
        }
        string warning = "";
        // A single cluster leaves cv NaN; every comparison is then false and the warning stays
        // empty.
        if (cv > 0.5) warning = $"High imbalance (CV = {Math.Round(cv, 3)}) — REML estimates may be less efficient; consider weighting";
        else if (cv > 0.25) warning = $"Moderate imbalance (CV = {Math.Round(cv, 3)}) — REML handles this well";
        else if (!double.IsNaN(cv)) warning = $"Balanced design (CV = {Math.Round(cv, 3)})";
        return (cv, minCS, maxCS, warning);
    }

    /// <summary>Computes effective sample size accounting for nesting.</summary>
    public static (double EffN1, double EffN2, double DeffG1, double DeffG2)
        ComputeEffectiveN(int k1, int k2, int totalN1, int totalN2, double icc)
    {
        // A group with no clusters gets mean size 1, so its design effect is 1.
        double meanCS1 = k1 > 0 ? (double)totalN1 / k1 : 1;
        double meanCS2 = k2 > 0 ? (double)totalN2 / k2 : 1;
        double deffG1 = 1.0 + (meanCS1 - 1) * icc;
        double deffG2 = 1.0 + (meanCS2 - 1) * icc;
        // For example, 200 observations in 10 clusters with ICC 0.1 give mean size 20, DEFF 2.9
        // and effective N ≈ 69.0.
        double effN1 = deffG1 > 0 ? totalN1 / deffG1 : totalN1;
        double effN2 = deffG2 > 0 ? totalN2 / deffG2 : totalN2;
        return (effN1, effN2, deffG1, deffG2);
    }

    /// <summary>Performs Winsorized test as robust alternative for outlier-heavy data.</summary>
    public static (double T, double P, double MeanDiff) ComputeWinsorizedTest(
        List<double> clusterMeans1, List<double> clusterMeans2, double fraction)
    {
        int k1 = clusterMeans1.Count, k2 = clusterMeans2.Count;
        // Each group's cluster means are winsorized separately, using the tails of that group
        // only.
        var cm1Wins = Winsorize(clusterMeans1.ToArray(), fraction);
        var cm2Wins = Winsorize(clusterMeans2.ToArray(), fraction);
        double m1Wins = cm1Wins.Average(), m2Wins = cm2Wins.Average();
        double diff = m1Wins - m2Wins;
        double sd1W = NestedAnalysisUtils.StdDev(cm1Wins), sd2W = NestedAnalysisUtils.StdDev(cm2Wins);
        // Standard errors of the winsorized means, combined Welch-style for the difference.
        double se1W = sd1W / Math.Sqrt(k1), se2W = sd2W / Math.Sqrt(k2);
        double seW = Math.Sqrt(se1W * se1W + se2W * se2W);
        // A zero SE, e.g. when every winsorized value is equal, gives NaN t and p but still
        // reports the difference.
        if (seW <= 0) return (double.NaN, double.NaN, diff);
        double tW = diff / seW;
        double a = se1W * se1W, b = se2W * se2W;
        // Welch–Satterthwaite df; the k − 1 denominators need at least two clusters per group.
        double dfW = (a + b) * (a + b) / (a * a / (k1 - 1) + b * b / (k2 - 1));
        double pW = PValueHelpers.TwoSidedStudentT(tW, dfW);
        return (tW, pW, diff);
    }

    /// <summary>Computes prediction interval for a NEW cluster.</summary>
    public static (double Lower, double Upper) ComputePredictionInterval(
        double meanDiff, double seDiff, double sigmaB2, double sigmaE2, double dfVal,
        double ciAlpha)
    {
        if (dfVal <= 0) return (double.NaN, double.NaN);
        // Adds between- and within-cluster variance to the sampling variance, so the interval
        // covers a new cluster rather than the mean. For example, se 1, sigmaB2 4 and sigmaE2 4
        // give predSe 3.
        double predSe = Math.Sqrt(seDiff * seDiff + sigmaB2 + sigmaE2);
        // ciAlpha is a proportion, e.g. 0.05 for a 95% interval.
        double tCrit = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, dfVal, 1 - ciAlpha / 2);
        return (meanDiff - tCrit * predSe, meanDiff + tCrit * predSe);
    }

    /// <summary>Computes heterogeneous variance components (sigmaE2 separately per group).</summary>
    public static (double SigmaE2_G1, double SigmaE2_G2) ComputeHeteroscedasticREML(
        List<ClusterStats> stats1, List<ClusterStats> stats2, int totalN1, int totalN2)
    {
        int k1 = stats1.Count, k2 = stats2.Count;
        // Within-cluster SS pooled per group and divided by N − k. For example, SS 90 from 100
        // observations in 10 clusters gives 1.0; a non-positive df gives 0.
        double ssW1 = stats1.Sum(c => c.SSWithin);
        double ssW2 = stats2.Sum(c => c.SSWithin);
        int df1 = totalN1 - k1, df2 = totalN2 - k2;
        double sigmaE2_G1 = df1 > 0 ? ssW1 / df1 : 0;
        double sigmaE2_G2 = df2 > 0 ? ssW2 / df2 : 0;
        return (sigmaE2_G1, sigmaE2_G2);
    }

    /// <summary>Builds individual-level residuals (observation − own cluster mean).</summary>
    public static double[] BuildWithinClusterResiduals(
        double[] y, string[] groups, string[] clusters, int nObs)
    {
        var clusterMeansRes = new Dictionary<string, List<double>>();
        for (int i = 0; i < nObs; i++)
        {
            // Rows with a NaN outcome or an empty group or cluster label are skipped.
            if (double.IsNaN(y[i]) || string.IsNullOrEmpty(groups[i]) || string.IsNullOrEmpty(clusters[i])) continue;
            // The key joins group and cluster, so the same cluster id under two groups counts as
            // two clusters.
            string key = groups[i] + "|" + clusters[i];
            if (!clusterMeansRes.ContainsKey(key)) clusterMeansRes[key] = new List<double>();
            clusterMeansRes[key].Add(y[i]);
        }
        // Residuals come out grouped by cluster, not in input row order, and carry no row index.
        var residuals = new List<double>();
        foreach (var kvp in clusterMeansRes)
        {
            double mean = kvp.Value.Average();
            foreach (double v in kvp.Value) residuals.Add(v - mean);
        }
        return residuals.ToArray();
    }

    /// <summary>Computes skewness (g₃) and excess kurtosis (g₄) from raw data.</summary>
    public static (double Skewness, double Kurtosis) ComputeSkewnessKurtosis(double[] data)
    {
        // Fewer than four values give NaN for both.
        if (data.Length < 4) return (double.NaN, double.NaN);
        int n = data.Length;
        double mean = data.Average();
        double m2 = 0, m3 = 0, m4 = 0;
        for (int i = 0; i < n; i++)
        {
            double d = data[i] - mean;
            double d2 = d * d;
            m2 += d2; m3 += d2 * d; m4 += d2 * d2;
        }
        // Population moments (divided by n). Skewness is m3/m2^1.5 and excess kurtosis is m4/m2² −
        // 3, so normal data give about 0 for both; constant data give NaN.
        m2 /= n; m3 /= n; m4 /= n;
        if (m2 <= 0) return (double.NaN, double.NaN);
        return (m3 / Math.Pow(m2, 1.5), m4 / (m2 * m2) - 3.0);
    }

    /// <summary>Computes effect size decomposition (η² and ω²).</summary>
    public static (double EtaSquared, double OmegaSquared) ComputeEtaOmega(
        double ssGroups, double ssClusters, double ssW, int dfGroups, double msClusters)
    {
        // Total SS as the sum of the group, cluster and within components.
        double ssTotal = ssGroups + ssClusters + ssW;
        if (ssTotal <= 0) return (double.NaN, double.NaN);
        double eta2 = ssGroups / ssTotal;
        // ω² = (SSg − dfg·MSc)/(SStotal + MSc), floored at 0. For example, SSg 50, SSc 100, SSW
        // 350, dfg 1 and MSc 5 give η² = 0.1 and ω² = 45/505 ≈ 0.089.
        double omega2 = (ssGroups - dfGroups * msClusters) / (ssTotal + msClusters);
        return (eta2, Math.Max(0, omega2));
    }

    /// <summary>Computes Variance Partition Coefficients (VPC).</summary>
    public static (double VpcFixed, double VpcCluster, double VpcResidual)
        ComputeVPC(double glsMean1, double glsMean2, int totalN1, int totalN2,
        int N, double sigmaB2, double sigmaE2)
    {
        // Each group is weighted by its share of all N observations.
        double w1 = (double)totalN1 / N;
        double w2 = (double)totalN2 / N;
        double wm = w1 * glsMean1 + w2 * glsMean2;
        // Weighted variance of the two GLS means about their weighted mean. Equal weights with
        // means 10 and 12 give wm 11 and ssG 1.
        double ssG = w1 * (glsMean1 - wm) * (glsMean1 - wm) + w2 * (glsMean2 - wm) * (glsMean2 - wm);
        double tot = ssG + sigmaB2 + sigmaE2;
        if (tot <= 0) return (double.NaN, double.NaN, double.NaN);
        // The three shares sum to 1.
        return (ssG / tot, sigmaB2 / tot, sigmaE2 / tot);
    }

    /// <summary>Computes forest plot data: per-cluster mean ± 95% CI.</summary>
    public static List<(string ClusterId, string Group, double Mean, double Lower, double Upper, int N)>
        ComputeForestPlotData(List<ClusterStats> allStats, double confidenceLevel)
    {
        var result = new List<(string ClusterId, string Group, double Mean, double Lower, double Upper, int N)>();
        double ciAlpha = 1 - confidenceLevel / 100.0;
        foreach (var c in allStats)
        {
            // SE = sample SD/√n, derived from SSWithin. A single-observation cluster gets SE 0 and
            // a zero-width interval.
            double se = c.N > 1 ? Math.Sqrt(c.SSWithin / (c.N - 1)) / Math.Sqrt(c.N) : 0;
            // Per-cluster t with n − 1 df. The 1.96 fallback only occurs when SE is already 0, so
            // it never changes the interval.
            double tCrit = c.N > 1 ? MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, c.N - 1, 1 - ciAlpha / 2) : 1.96;
            result.Add((c.ClusterId, c.Group, c.Mean, c.Mean - tCrit * se, c.Mean + tCrit * se, c.N));
        }
        return result;
    }

    /// <summary>Computes studentised residuals for REML model.</summary>
    public static List<(double Fitted, double Raw, double Studentized, double HatDiag)>
        ComputeStudentizedResiduals(
        double[] y, string[] groups, string[] clusters, int nObs,
        List<ClusterInfo> clusterInfos, double sigmaE2, double sigmaB2)
    {
        var result = new List<(double Fitted, double Raw, double Studentized, double HatDiag)>();
        for (int i = 0; i < nObs; i++)
        {
            if (double.IsNaN(y[i]) || string.IsNullOrEmpty(groups[i]) || string.IsNullOrEmpty(clusters[i])) continue;
            // Linear search for each observation, so the cost grows with observations × clusters.
            var ci = clusterInfos.FirstOrDefault(cl => cl.Group == groups[i] && cl.ClusterId == clusters[i]);
            // Observations whose cluster is absent from clusterInfos are skipped, so the list can
            // be shorter than nObs.
            if (ci is null) continue;
            double fittedVal = ci.Mean;
            double raw = y[i] - fittedVal;
            // h = 1/n is the leverage of each observation on its own cluster mean.
            double h = ci.N > 0 ? 1.0 / ci.N : 0;
            // The divisor is √(σe²·(1 − h)). The 1e-15 floor keeps it positive when h = 1 (a
            // one-observation cluster). For example, n = 5 (h = 0.2) and σe² = 4 give 1.789, so a
            // raw residual of 1.5 becomes ≈ 0.84.
            double sqrtSigmaE2_adj = Math.Sqrt(sigmaE2) * Math.Sqrt(Math.Max(1e-15, 1.0 - h));
            // A zero sigmaE2 yields a studentised value of 0.
            double socCorr = sqrtSigmaE2_adj > 0 ? raw / sqrtSigmaE2_adj : 0;
            result.Add((fittedVal, raw, socCorr, h));
        }
        return result;
    }

    /// <summary>Computes caterpillar plot data: random effects ± containment limits.</summary>
    public static List<(string ClusterId, string Group, double RandomEffect, double Lower, double Upper)>
        ComputeCaterpillarPlotData(
        Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames,
        double glsMean1, double glsMean2, double sigmaB2, double sigmaE2,
        double dfContainment, double confidenceLevel)
    {
        var result = new List<(string ClusterId, string Group, double RandomEffect, double Lower, double Upper)>();
        double ciAlpha = 1 - confidenceLevel / 100.0;
        // One critical value serves every cluster; the fallback is 1.96 when dfContainment is not
        // positive.
        double tCrit = dfContainment > 0
            ? MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, dfContainment, 1 - ciAlpha / 2)
            : 1.96;
        for (int k = 0; k < groupNames.Count; k++)
        {
            string g = groupNames[k];
            // The first group name pairs with glsMean1 and any later name with glsMean2, so
            // groupNames must follow the same order as the GLS means.
            double glsMean = k == 0 ? glsMean1 : glsMean2;
            foreach (var c in statsByGroup[g])
            {
                // Shrinkage nσb²/(σe² + nσb²). With n = 10, σb² = 1 and σe² = 10 it is 0.5, so a
                // cluster 3 above its group mean gets random effect 1.5 and SE √0.5 ≈ 0.71.
                double shrink = sigmaE2 + c.N * sigmaB2 > 0 ? (sigmaB2 * c.N / (sigmaE2 + c.N * sigmaB2)) : 0;
                double randomEff = shrink * (c.Mean - glsMean);
                double randomSE = Math.Sqrt(sigmaB2 * (1.0 - shrink));
                result.Add((c.ClusterId, g, randomEff, randomEff - tCrit * randomSE, randomEff + tCrit * randomSE));
            }
        }
        return result;
    }

    /// <summary>Computes ICC bootstrap CI.</summary>
    public static (double Lower, double Upper) ComputeICCBootstrapCI(
        Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames,
        int nBoot, double confidenceLevel, int seed = 123)
    {
        var iccBootVals = new double[nBoot];
        // Separate seed (default 123), so results repeat independently of the other resampling
        // methods.
        var rngICC = new Random(seed);
        for (int b = 0; b < nBoot; b++)
        {
            var resampledByGroup = new Dictionary<string, List<ClusterStats>>();
            foreach (var g in groupNames)
            {
                var orig = statsByGroup[g];
                var resampled = new List<ClusterStats>();
                // Clusters are drawn with replacement within each group, keeping each group's
                // cluster count; one cluster can appear several times.
                for (int j = 0; j < orig.Count; j++) resampled.Add(orig[rngICC.Next(orig.Count)]);
                resampledByGroup[g] = resampled;
            }
            // Pooled SSW and N are recomputed from the resample, because FitREML takes them as
            // arguments.
            double ssW = resampledByGroup.Values.SelectMany(s => s).Sum(c => c.SSWithin);
            int N = resampledByGroup.Values.SelectMany(s => s).Sum(c => c.N);
            try
            {
                // A replicate where FitREML throws is stored as NaN and dropped before the
                // percentiles.
                var rr = NestedAnalysisUtils.FitREML(resampledByGroup, groupNames, ssW, N);
                double icc = rr.SigmaB2 + rr.SigmaE2 > 0 ? rr.SigmaB2 / (rr.SigmaB2 + rr.SigmaE2) : 0;
                iccBootVals[b] = icc;
            }
            catch { iccBootVals[b] = double.NaN; }
        }
        var iccSorted = iccBootVals.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToArray();
        // At most ten usable replicates give a NaN interval.
        if (iccSorted.Length <= 10) return (double.NaN, double.NaN);
        double alpha = 1 - confidenceLevel / 100.0;
        // Percentile indices are taken over the usable replicates only, clamped as in
        // ComputeBootstrapCI.
        int lowIdx = Math.Max(0, Math.Min((int)Math.Floor(alpha / 2 * iccSorted.Length), iccSorted.Length - 1));
        int highIdx = Math.Max(0, Math.Min((int)Math.Floor((1 - alpha / 2) * iccSorted.Length), iccSorted.Length - 1));
        return (iccSorted[lowIdx], iccSorted[highIdx]);
    }

    /// <summary>Computes leave-one-cluster-out (LOCO) sensitivity analysis.</summary>
    public static List<(string ClusterId, string Group, double T, double P, double MeanDiff)>
        ComputeLeaveOneClusterOut(
        Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames)
    {
        var result = new List<(string ClusterId, string Group, double T, double P, double MeanDiff)>();
        // Each cluster of each group is removed once, by position, and the model is refitted
        // without it.
        foreach (var excG in groupNames)
        {
            var excGList = statsByGroup[excG];
            for (int excIdx = 0; excIdx < excGList.Count; excIdx++)
            {
                var cluster = excGList[excIdx];
                var lResByGroup = new Dictionary<string, List<ClusterStats>>();
                bool valid = true;
                foreach (var g in groupNames)
                {
                    var orig = statsByGroup[g];
                    var filtered = new List<ClusterStats>();
                    for (int i = 0; i < orig.Count; i++)
                        if (g != excG || i != excIdx) filtered.Add(orig[i]);
                    // Removing the only cluster of a group leaves it empty; that cluster then gets
                    // no row at all.
                    if (filtered.Count < 1) { valid = false; break; }
                    lResByGroup[g] = filtered;
                }
                if (!valid) continue;
                try
                {
                    double lSSW = lResByGroup.Values.SelectMany(s => s).Sum(c => c.SSWithin);
                    int lN = lResByGroup.Values.SelectMany(s => s).Sum(c => c.N);
                    var lrr = NestedAnalysisUtils.FitREML(lResByGroup, groupNames, lSSW, lN);
                    // The difference is taken as the first GLS mean minus the second, so the order
                    // of groupNames sets its sign.
                    double lDiff = lrr.GlsMeans[0] - lrr.GlsMeans[1];
                    // SE adds SigmaE2 divided by each group's Si value from the refit.
                    double lSE = Math.Sqrt(lrr.SigmaE2 / lrr.Si[0] + lrr.SigmaE2 / lrr.Si[1]);
                    // Degrees of freedom are the remaining cluster count minus 2.
                    int lDf = lResByGroup.Values.Sum(s => s.Count) - 2;
                    // A zero SE gives t = 0 and therefore p = 1.
                    double lT = lSE > 0 ? lDiff / lSE : 0;
                    double lP = PValueHelpers.TwoSidedStudentT(lT, lDf);
                    result.Add((cluster.ClusterId, excG, lT, lP, lDiff));
                }
                catch { result.Add((cluster.ClusterId, excG, double.NaN, double.NaN, double.NaN)); }
            }
        }
        return result;
    }

    /// <summary>Computes Cook's Distance for each cluster.</summary>
    public static List<(string ClusterId, string Group, double CooksD, bool Influential)>
        ComputeCooksDistance(
        List<(string ClusterId, string Group, double T, double P, double MeanDiff)> locoResults,
        Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames,
        double meanDiff, double seDiff, int K)
    {
        var result = new List<(string ClusterId, string Group, double CooksD, bool Influential)>();
        // Use analytical formula: Cook's D = (β̂_full - β̂_loo)² / Var(β̂_full)
        // This avoids needing stored parameters per cluster
        double varFull = seDiff * seDiff;
        // Cut-off 4/(K − 1); for example, K = 21 gives 0.2. Max(1, …) prevents division by zero
        // when K ≤ 2.
        double threshold = 4.0 / Math.Max(1, K - 1);
        // An empty locoResults triggers a fresh leave-one-out run, which refits the model once per
        // cluster.
        var locoList = locoResults.Count > 0 ? locoResults : ComputeLeaveOneClusterOut(statsByGroup, groupNames);
        foreach (var loco in locoList)
        {
            if (!double.IsNaN(loco.MeanDiff) && varFull > 0)
            {
                // Squared shift of the difference in units of the full-model variance. For
                // example, 2.0 versus 1.6 with se 0.5 gives 0.16/0.25 = 0.64, which exceeds 0.2
                // and is flagged.
                double cooksD = (meanDiff - loco.MeanDiff) * (meanDiff - loco.MeanDiff) / varFull;
                result.Add((loco.ClusterId, loco.Group, cooksD, cooksD > threshold));
            }
            else result.Add((loco.ClusterId, loco.Group, double.NaN, false));
        }
        return result;
    }

    /// <summary>Computes the model comparison: REML criteria, ML LR test and information criteria.</summary>
    public static (double FullREML, double FullAIC, double FullBIC, double NullREML, double NullAIC, double NullBIC, double LRT_Chi2, double LRT_P)
        ComputeModelComparison(
        Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames,
        List<ClusterStats> allStats, double ssW, int N, int G)
    {
        var remlFull = NestedAnalysisUtils.FitREML(statsByGroup, groupNames, ssW, N);
        // Log-determinant term Σ ln(1 + n_c·Gamma) over all clusters, using the full fit's Gamma.
        double logDetFull = allStats.Sum(c => Math.Log(1 + c.N * remlFull.Gamma));
        double logDetWFull = 0;
        for (int k = 0; k < G; k++)
            if (remlFull.Si[k] > 0) logDetWFull += Math.Log(remlFull.Si[k]);
        double sigmaE2Full = Math.Max(1e-15, remlFull.SigmaE2);
        // REML deviance uses N − G residual degrees of freedom plus both log terms; sigmaE2 is
        // floored so the log stays finite.
        double devianceFull = (N - G) * (1 + Math.Log(2 * Math.PI * sigmaE2Full))
            + logDetFull + logDetWFull;
        int nParamFull = 2 + G; // sigmaE2, sigmaB2, G group means
        // The null model puts every cluster into one group named "all", so it fits a single common
        // mean.
        var nullByGroup = new Dictionary<string, List<ClusterStats>> { ["all"] = allStats };
        var nullGroups = new List<string> { "all" };
        var remlNull = NestedAnalysisUtils.FitREML(nullByGroup, nullGroups, ssW, N);
        double logDetNull = allStats.Sum(c => Math.Log(1 + c.N * remlNull.Gamma));
        double logDetWNull = remlNull.Si[0] > 0 ? Math.Log(remlNull.Si[0]) : 0;
        double sigmaE2NullP = Math.Max(1e-15, remlNull.SigmaE2);
        double devianceNull = (N - 1) * (1 + Math.Log(2 * Math.PI * sigmaE2NullP))
            + logDetNull + logDetWNull;
        int nParamNull = 3; // sigmaE2, sigmaB2, mean
        // REML criteria of models with different fixed effects are not comparable, so the LR test
        // and the information criteria use ML fits of both models.
        var mlFull = NestedAnalysisUtils.FitREML(statsByGroup, groupNames, ssW, N, ml: true);
        var mlNull = NestedAnalysisUtils.FitREML(nullByGroup, nullGroups, ssW, N, ml: true);
        // ML deviance uses N in place of N − G and leaves out the Si log term.
        double mlDevianceFull = N * (1 + Math.Log(2 * Math.PI * Math.Max(1e-15, mlFull.SigmaE2)))
            + allStats.Sum(c => Math.Log(1 + c.N * mlFull.Gamma));
        double mlDevianceNull = N * (1 + Math.Log(2 * Math.PI * Math.Max(1e-15, mlNull.SigmaE2)))
            + allStats.Sum(c => Math.Log(1 + c.N * mlNull.Gamma));
        // LR statistic floored at 0 and compared with χ²(G − 1). For two groups, a statistic of
        // 3.84 gives p ≈ 0.05.
        double lrtStat = Math.Max(0, mlDevianceNull - mlDevianceFull);
        double lrtP = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(G - 1, lrtStat);
        // REML fields are −deviance/2, while AIC (dev + 2p) and BIC (dev + p·ln N) use the ML
        // deviances.
        return (-devianceFull / 2, mlDevianceFull + 2 * nParamFull, mlDevianceFull + nParamFull * Math.Log(N),
                -devianceNull / 2, mlDevianceNull + 2 * nParamNull, mlDevianceNull + nParamNull * Math.Log(N), lrtStat, lrtP);
    }

    /// <summary>Computes cluster-robust SE (Liang-Zeger sandwich estimator).</summary>
    public static (double ClusterRobustSE, double ClusterRobustTStat, double ClusterRobustP)
        ComputeClusterRobustSE(
        Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames,
        List<ClusterStats> stats1, List<ClusterStats> stats2, double ssW, int N,
        double meanDiff, int K, int G)
    {
        // The model is refitted here; the meanDiff argument only serves as the numerator of t.
        var resultReml = NestedAnalysisUtils.FitREML(statsByGroup, groupNames, ssW, N);
        double ss1 = 0;
        foreach (var c in stats1)
        {
            // Cluster weight n/(1 + n·Gamma), using Gamma from the fit.
            double wInv = c.N / (1.0 + c.N * resultReml.Gamma);
            double resid = c.Mean - resultReml.GlsMeans[0];
            double hDiag = resultReml.Si[0] > 0 ? wInv / resultReml.Si[0] : 0;
            // Residuals are inflated by 1/(1 − h) only while 1 − h exceeds 0.01; beyond that, no
            // adjustment is applied.
            double adjust = (1.0 - hDiag) > 0.01 ? 1.0 / (1.0 - hDiag) : 1.0;
            // Each cluster adds (weight·residual/Si)² times the adjustment to its group's
            // variance.
            ss1 += wInv * wInv * resid * resid * adjust / (resultReml.Si[0] * resultReml.Si[0]);
        }
        double ss2 = 0;
        foreach (var c in stats2)
        {
            double wInv = c.N / (1.0 + c.N * resultReml.Gamma);
            double resid = c.Mean - resultReml.GlsMeans[1];
            double hDiag = resultReml.Si[1] > 0 ? wInv / resultReml.Si[1] : 0;
            double adjust = (1.0 - hDiag) > 0.01 ? 1.0 / (1.0 - hDiag) : 1.0;
            ss2 += wInv * wInv * resid * resid * adjust / (resultReml.Si[1] * resultReml.Si[1]);
        }
        double ssTotal = ss1 + ss2;
        // All residuals zero give NaN for all three outputs.
        if (ssTotal <= 0) return (double.NaN, double.NaN, double.NaN);
        double clusterRobustSE = Math.Sqrt(ssTotal);
        double clusterRobustT = clusterRobustSE > 0 ? meanDiff / clusterRobustSE : 0;
        // Degrees of freedom are clusters minus groups.
        double clusterRobustDf = K - G;
        double clusterRobustP = PValueHelpers.TwoSidedStudentT(clusterRobustT, clusterRobustDf);
        return (clusterRobustSE, clusterRobustT, clusterRobustP);
    }

    /// <summary>Generates automatic method recommendation based on diagnostics.</summary>
    public static string GenerateMethodRecommendation(
        List<(string Name, double W, double P)> swPerGroup, double brownForsytheP, double leveneP,
        double icc, int K, double resSkewness, double resKurtosis,
        double alpha, bool testedNormality, bool testedBrownForsythe, bool testedLevene,
        bool showedResidualDiag)
    {
        var recs = new List<string>();
        bool normOk = true;
        if (testedNormality && swPerGroup.Count > 0)
        {
            // Any group with a Shapiro-Wilk p below alpha marks normality as failed; NaN p-values
            // are ignored.
            var nonNormal = swPerGroup.Where(sw => !double.IsNaN(sw.P) && sw.P < alpha).ToList();
            if (nonNormal.Any()) { recs.Add("⚠ Non-normal cluster means detected → consider Permutation test"); normOk = false; }
        }
        bool varOk = true;
        // Brown-Forsythe takes precedence; Levene is consulted only when that check does not fire.
        if (testedBrownForsythe && !double.IsNaN(brownForsytheP) && brownForsytheP < alpha)
        { recs.Add("⚠ Unequal variances → Satterthwaite df recommended; report Glass's Δ"); varOk = false; }
        else if (testedLevene && !double.IsNaN(leveneP) && leveneP < alpha)
        { recs.Add("⚠ Unequal variances (Levene) → Satterthwaite df recommended"); varOk = false; }
        // An ICC between 0.05 and 0.30, or NaN, adds no message.
        if (icc < 0.05) recs.Add("✓ ICC < 0.05 → nesting effect minimal; standard t-test may suffice");
        else if (icc > 0.30) recs.Add("✓ ICC > 0.30 → strong clustering; nested model essential");
        if (K < 10) recs.Add("⚠ Few clusters (K < 10) → Permutation test or Bootstrap CI recommended");
        if (showedResidualDiag && !double.IsNaN(resSkewness))
        {
            // |skewness| above 2 or |excess kurtosis| above 7 counts as non-normal.
            if (Math.Abs(resSkewness) > 2 || Math.Abs(resKurtosis) > 7)
                recs.Add("⚠ Non-normal residuals → robust methods advisable");
        }
        // The residual check does not affect this verdict. Because each failed condition adds its
        // own message, the joined text always has at least one entry.
        if (normOk && varOk && K >= 10) recs.Add("✓ Assumptions met → REML mixed model is appropriate");
        return string.Join("; ", recs);
    }

    /// <summary>Generates Methods section for publication (AMA format).</summary>
    public static string GenerateMethodsSection(
        bool useREML, DfMethod dfMethod, bool twoTailed,
        int k1, int k2, string g1, string g2, int totalN1, int totalN2,
        bool performNormalityTest, bool performNormalityTestPerGroup,
        bool performBrownForsytheTest, bool performLeveneTest,
        bool performPermutationTest, int permutationCount,
        bool bootstrapCI, int bootstrapCount, bool useBCa, double alpha)
    {
        string method = useREML ? "restricted maximum likelihood (REML)" : "Welch's t-test on cluster means";
        // Any DfMethod other than KenwardRoger or Satterthwaite is described as containment.
        string df = dfMethod == DfMethod.KenwardRoger ? "Kenward-Roger"
            : (dfMethod == DfMethod.Satterthwaite ? "Satterthwaite" : "containment");
        string tails = twoTailed ? "two-tailed" : "one-tailed";
        var sb = new System.Text.StringBuilder();
        sb.Append($"Data were analyzed using a nested {tails} t-test with {method} estimation, ");
        sb.Append("accounting for the hierarchical structure of observations nested within clusters. ");
        sb.Append($"The analysis included {k1} clusters in {g1} (N = {totalN1}) and {k2} clusters in {g2} (N = {totalN2}). ");
        // The df sentence appears only for REML.
        if (useREML) sb.Append($"Degrees of freedom were approximated using the {df} method. ");
        if (performNormalityTest || performNormalityTestPerGroup)
            sb.Append("Normality of cluster means was assessed using the Shapiro-Wilk test. ");
        if (performBrownForsytheTest || performLeveneTest)
            sb.Append($"Homogeneity of variances was evaluated using {(performBrownForsytheTest ? "the Brown-Forsythe test" : "Levene's test")}. ");
        // N0 formatting inserts group separators using the current culture, as does the alpha
        // value below.
        if (performPermutationTest) sb.Append($"A permutation test with {permutationCount:N0} iterations was conducted as a non-parametric alternative. ");
        if (bootstrapCI) sb.Append($"Bootstrap confidence intervals ({bootstrapCount:N0} resamples{(useBCa ? ", BCa-corrected" : ", percentile method")}) were computed. ");
        sb.Append("Effect sizes are reported as Cohen's d and Hedges' g on cluster means. ");
        sb.Append("The intraclass correlation coefficient (ICC) and design effect (DEFF) were computed ");
        sb.Append("to quantify the degree of clustering. ");
        sb.Append($"Statistical significance was set at α = {alpha}.");
        return sb.ToString();
    }

    /// <summary>Generates reproduction code snippets (R and Python).</summary>
    public static (string RCode, string PythonCode) GenerateReproductionCode(
        string variableName, string groupColumnName, string clusterColumnName,
        DfMethod dfMethod, bool useProfileLikelihoodCI)
    {
        // Null names fall back to Y, Group and Cluster; the names are inserted verbatim into the
        // generated formulas.
        string variable = variableName ?? "Y";
        string group = groupColumnName ?? "Group";
        string cluster = clusterColumnName ?? "Cluster";
        var rSb = new System.Text.StringBuilder();
        rSb.AppendLine("# R code to reproduce this analysis");
        rSb.AppendLine("library(lme4)");
        rSb.AppendLine("library(lmerTest)");
        rSb.AppendLine("library(emmeans)");
        rSb.AppendLine("library(performance)  # for ICC");
        rSb.AppendLine();
        rSb.AppendLine($"model <- lmer({variable} ~ {group} + (1 | {cluster}), data = df, REML = TRUE)");
        rSb.AppendLine("summary(model)");
        // The enum name is written as the ddf argument, e.g. "KenwardRoger".
        rSb.AppendLine($"anova(model, ddf = \"{dfMethod}\")");
        rSb.AppendLine();
        rSb.AppendLine("# Variance components and ICC");
        rSb.AppendLine("VarCorr(model)");
        rSb.AppendLine("performance::icc(model)");
        rSb.AppendLine();
        rSb.AppendLine("# Pairwise comparison (equivalent to nested t-test)");
        rSb.AppendLine($"emmeans(model, pairwise ~ {group})");
        // The profile-likelihood line is added only to the R script.
        if (useProfileLikelihoodCI) { rSb.AppendLine(); rSb.AppendLine("confint(model, method = \"profile\")"); }

        var pythonSb = new System.Text.StringBuilder();
        pythonSb.AppendLine("# Python code to reproduce this analysis");
        pythonSb.AppendLine("import statsmodels.formula.api as smf");
        pythonSb.AppendLine("import pandas as pd");
        pythonSb.AppendLine("import numpy as np");
        pythonSb.AppendLine();
        // The Python script always fits by REML and offers no df option.
        pythonSb.AppendLine($"model = smf.mixedlm(\"{variable} ~ {group}\", data=df, groups=df[\"{cluster}\"])");
        pythonSb.AppendLine("result = model.fit(reml=True)");
        pythonSb.AppendLine("print(result.summary())");
        pythonSb.AppendLine();
        pythonSb.AppendLine("# Variance components");
        pythonSb.AppendLine("print('Random effects covariance:', result.cov_re)");
        pythonSb.AppendLine("print('Residual variance:', result.scale)");
        pythonSb.AppendLine("print(result.conf_int())");

        return (rSb.ToString(), pythonSb.ToString());
    }

    /// <summary>Computes profile likelihood CI for mean difference (used in edge cases).</summary>
    public static (double Lower, double Upper, string Note) ComputeProfileLikelihoodCI(
        double meanDiff, double seDiff, double dfVal, double confidenceLevel, double tCrit)
    {
        double ciAlpha = 1 - confidenceLevel / 100.0;
        // χ²(1) quantile; 95% gives ≈ 3.841.
        double chiSqCrit = MathNet.Numerics.Distributions.ChiSquared.InvCDF(1, 1 - ciAlpha);

        // The profile is approximated by a t-shaped log-likelihood centred on meanDiff with scale
        // seDiff; it peaks at 0 when delta = meanDiff.
        Func<double, double> profileLogLik = delta =>
        {
            // Log-likelihood of fixed effect with nuisance variance parameters
            // ℓp(Δ) ≈ -((ν+1)/2) × log(1 + (Δ - meanDiff)² / (ν × se²))
            // where ν is the degrees of freedom
            return -(dfVal + 1.0) / 2.0 * Math.Log(
                1.0 + (delta - meanDiff) * (delta - meanDiff) / (dfVal * seDiff * seDiff));
        };

        // At the peak the log term is ln 1, so currentLL is 0.
        double currentLL = profileLogLik(meanDiff);
        // The interval keeps deltas within χ²/2 of the peak, e.g. a target of −1.92 at 95%.
        double target = currentLL - chiSqCrit / 2.0;

        Func<double, double> diffFunc = (delta) => profileLogLik(delta) - target;

        // Wald bounds use the caller's tCrit and serve as fallbacks.
        double res1 = meanDiff - tCrit * seDiff; // fallback Wald lower
        double res2 = meanDiff + tCrit * seDiff; // fallback Wald upper
        string note = "";

        double low;
        try
        {
            double lHi = meanDiff;
            // Searches [meanDiff − 10·se, meanDiff], where diffFunc is +1.92 at the right end.
            // With dfVal 10 and se 1 the root lies at about meanDiff − 2.04, narrower than the
            // Wald 2.23.
            double lLo = meanDiff - 10.0 * seDiff;
            low = StatisticalUtils.BrentRoot(diffFunc, lLo, lHi, 1e-12, 200);
        }
        catch
        {
            // Any exception from BrentRoot falls back to the Wald bound and records a note.
            low = res1;
            note = "Profile CI: lower bound could not be computed via Brent — using Wald.";
        }

        double high;
        try
        {
            double uLo = meanDiff;
            double uHi = meanDiff + 10.0 * seDiff;
            high = StatisticalUtils.BrentRoot(diffFunc, uLo, uHi, 1e-12, 200);
        }
        catch
        {
            high = res2;
            // When both bounds fail, the two notes are joined with a space.
            note = string.IsNullOrEmpty(note) ? "Profile CI: upper bound could not be computed via Brent — using Wald." : note + " Profile CI: upper bound could not be computed via Brent — using Wald.";
        }

        return (low, high, note);
    }
}
