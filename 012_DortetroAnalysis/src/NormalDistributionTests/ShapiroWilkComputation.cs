/*
 * Computes the Shapiro–Wilk W statistic and an approximate p-value for one sample. Compute works
 * on a sorted copy of the data and subsamples down to 5000 values when the sample is larger.
 * ComputeWeights supplies the weights; W is the squared weighted sum of the order statistics
 * divided by the sum of squares. ComputePValue then turns W and n into a p-value. Fewer than three
 * values, or a zero range, short-circuit to W = 1 and p = 1.
 */
using System;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// Shapiro–Wilk test for normality (Royston 1995 algorithm,
/// AS R94).
///
/// Algorithm references:
///   Royston, P. (1982). An extension of Shapiro and Wilk's W test
///   for normality to large samples. Applied Statistics, 31, 115–124.
///   Royston, P. (1995). A Remark on AS R94. Applied Statistics, 44, 547–551.
/// </summary>
public static class ShapiroWilkComputation
{
    public readonly struct ShapiroWilkOutput
    {
        public double W { get; init; }
        public double PValue { get; init; }
    }

    public static ShapiroWilkOutput Compute(double[] data)
    {
        int n = data.Length;

        // Callers read W = 1 and p = 1 as a pass.
        if (n < 3)
            return new ShapiroWilkOutput { W = 1.0, PValue = 1.0 };

        // Samples larger than 5000 are subsampled
        if (n > 5000)
        {
            // From here on only the subsample is used, so the weights and the p-value are computed
            // for n = 5000.
            data = SubsampleWithoutReplacement(data, 5000);
            n = 5000;
        }

        var x = (double[])data.Clone();
        Array.Sort(x);

        double range = x[n - 1] - x[0];
        // When all values are equal the sum of squares is zero and W would be 0/0; this return
        // prevents that.
        if (range < 1e-15)
            return new ShapiroWilkComputation.ShapiroWilkOutput { W = 1.0, PValue = 1.0 };

        var a = ComputeWeights(n);
        double mean = x.Take(n).Average();

        double ssq = 0;
        for (int i = 0; i < n; i++)
            ssq += (x[i] - mean) * (x[i] - mean);

        double b = 0;
        for (int i = 0; i < n; i++)
            b += a[i] * x[i];

        double w = (b * b) / ssq;
        // Clamping absorbs rounding, so the boundary checks in ComputePValue apply.
        w = Math.Min(1.0, Math.Max(0.0, w));

        double pValue = ComputePValue(w, n);
        return new ShapiroWilkOutput { W = w, PValue = pValue };
    }

    private static double[] SubsampleWithoutReplacement(double[] data, int k)
    {
        var clone = (double[])data.Clone();
        // The fixed seed makes the same input give the same subsample, and so the same W, on every
        // call.
        var rng = new Random(42);

        for (int i = 0; i < k; i++)
        {
            // This is a partial Fisher–Yates shuffle: slot i swaps with a random index in [i,
            // length), so the first k slots hold k distinct elements.
            int j = i + rng.Next(clone.Length - i);
            (clone[i], clone[j]) = (clone[j], clone[i]);
        }
        // The range expression copies the first k elements into a new array.
        return clone[..k];
    }

    /// <summary>
    /// Computes the Shapiro–Wilk weights a_i following Royston (1995)
    /// AS R94.
    /// </summary>
    private static double[] ComputeWeights(int n)
    {
        var a = new double[n];

        if (n == 3)
        {
            // For n = 3 the weights are fixed, so b = (x_3 − x_1)/√2.
            a[0] = -Math.Sqrt(0.5);
            a[1] = 0;
            a[2] = Math.Sqrt(0.5);
            return a;
        }

        // Blom's approximation for expected normal order statistics
        var m = new double[n];
        double mSum = 0;
        for (int i = 0; i < n; i++)
        {
            // Blom's plotting position; for n = 10 and i = 0, p = 0.625/10.25 ≈ 0.061.
            double p = (i + 1 - 0.375) / (n + 0.25);
            m[i] = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, p);
            mSum += m[i] * m[i];
        }
        double mNorm = Math.Sqrt(mSum);

        // For n = 25, u = 0.2.
        double u = 1.0 / Math.Sqrt(n);

        // Closed-form coefficients a_n and a_{n-1} from AS R94
        double a1 = PolyC1(u) + m[n - 1] / mNorm;

        if (n > 5)
        {
            double a2 = PolyC2(u) + m[n - 2] / mNorm;
            // The Blom values are symmetric. Dividing the middle values by this factor makes all
            // squared weights, including the two fixed outer pairs, sum to one.
            double denom = Math.Sqrt(
                (mSum - 2 * m[n - 1] * m[n - 1] - 2 * m[n - 2] * m[n - 2])
                / (1 - 2 * a1 * a1 - 2 * a2 * a2));

            a[n - 1] = a1;
            a[n - 2] = a2;
            // The weights are antisymmetric: the smallest order statistics get the negated weights
            // of the largest.
            a[0] = -a1;
            a[1] = -a2;

            for (int i = 2; i < n - 2; i++)
                a[i] = m[i] / denom;
        }
        else
        {
            // For n = 4 and 5 only the outer pair is fixed, and the same normalisation brings the
            // sum of squared weights to one.
            double denom = Math.Sqrt(
                (mSum - 2 * m[n - 1] * m[n - 1]) / (1 - 2 * a1 * a1));

            a[n - 1] = a1;
            a[0] = -a1;

            for (int i = 1; i < n - 1; i++)
                a[i] = m[i] / denom;
        }

        return a;
    }

    /// <summary>
    /// Polynomial coefficient c1 from Royston's closed-form for a_n.
    /// </summary>
    private static double PolyC1(double u)
    {
        return 0.221157 * u
             - 0.147981 * u * u
             - 2.07119 * u * u * u
             + 4.434685 * u * u * u * u
             - 2.706056 * u * u * u * u * u;
    }

    /// <summary>
    /// Polynomial coefficient c2 from Royston's closed-form for a_{n-1}.
    /// </summary>
    private static double PolyC2(double u)
    {
        return 0.042981 * u
             - 0.293762 * u * u
             - 1.752461 * u * u * u
             + 5.682633 * u * u * u * u
             - 3.582633 * u * u * u * u * u;
    }

    /// <summary>
    /// Computes the approximate p-value from the W statistic
    /// (Royston 1995).
    /// </summary>
    private static double ComputePValue(double W, int n)
    {
        // These bounds also keep Math.Log(1 − W) finite.
        if (W >= 1.0)
            return 1.0;
        if (W <= 0.0)
            return 0.0;

        double z;

        if (n == 3)
        {
            // Exact transformation for n=3
            double pi = Math.Asin(Math.Sqrt(0.75));
            // asin(√0.75) equals π/3, so W = 0.75 gives 0 and W = 1 gives (6/π)(π/2 − π/3) = 1.
            // The clamped value is returned directly.
            z = (6.0 / Math.PI) * (Math.Asin(Math.Sqrt(W)) - pi);
            return Math.Max(0, Math.Min(1, z));
        }

        double lw = Math.Log(1 - W);

        if (n <= 11)
        {
            double gamma = -2.273 + 0.459 * n;

            // For n = 4, gamma is −0.437, so any W at or below about 0.354 returns p = 0 at once.
            if (lw >= gamma)
                return 0.0;

            double y = -Math.Log(gamma - lw);
            double m = 0.544 - 0.39978 * n + 0.025054 * n * n - 0.0006714 * n * n * n;
            double s = Math.Exp(1.3822 - 0.77857 * n + 0.062767 * n * n - 0.0020322 * n * n * n);
            z = (y - m) / s;
        }
        else
        {
            // Above 11 values, the mean and spread of ln(1 − W) are polynomials in ln n.
            double ln = Math.Log(n);
            double y = lw;
            double m = -1.5861 - 0.31082 * ln - 0.083751 * ln * ln + 0.0038915 * ln * ln * ln;
            double s = Math.Exp(-0.4803 - 0.082676 * ln + 0.0030302 * ln * ln);
            z = (y - m) / s;
        }

        // This is the upper-tail probability: a larger z comes from a smaller W and gives a
        // smaller p.
        double pValue = 1.0 - Normal.CDF(0, 1, z);
        return Math.Max(0, Math.Min(1, pValue));
    }
}
