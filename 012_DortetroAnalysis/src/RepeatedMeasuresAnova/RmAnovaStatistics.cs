/*
 * Computes multivariate test statistics from hypothesis and error SSCP matrices, and a permutation
 * p-value for the within-subject F. ComputeMultivariateStats takes the eigenvalues of E⁻¹H once
 * and derives Pillai, Wilks, Hotelling and Roy from the same sorted roots.
 * ComputePermutationFWithin shuffles each subject's scores across conditions in parallel and
 * counts how often the recomputed F reaches the observed one. The permutation workers share the
 * static seed counter and the exceed count.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.MathExpressions;

namespace Dortetro.Analysis.RepeatedMeasuresAnova;

internal static class RmAnovaStatistics
{
    /// <summary>
    /// H and E are p×p matrices, b is the number of groups and N the number of subjects, giving dfH
    /// = b − 1 and dfE = N − b.
    /// </summary>
    internal static MultivariateTestStats ComputeMultivariateStats(
        Matrix<double> H,
        Matrix<double> E,
        int p,
        int b,
        int N)
    {
        var result = new MultivariateTestStats();
        int dfH = b - 1;
        int dfE = N - b;
        // The tests use the roots of E⁻¹H; imaginary parts are dropped and negative real parts
        // from rounding are clamped to 0. Sorting descending makes lambdas[0] the largest root.
        var H_times_Einv = E.Inverse().Multiply(H);
        var evd = H_times_Einv.Evd();
        var eigenvalues = evd.EigenValues
            .Select(ev => Math.Max(ev.Real, 0.0));
        var lambdas = eigenvalues.OrderByDescending(v => v).ToArray();
        // s is the number of nonzero roots. For p = 3, b = 2 and N = 20: dfH = 1, dfE = 18, s = 1,
        // m = 0.5 and n = 7.
        int s = Math.Min(p, dfH);
        double m = (Math.Abs(p - dfH) - 1) / 2.0;
        double n = (dfE - p - 1) / 2.0;
        double pillaiTrace = lambdas.Sum(lam => lam / (1 + lam));
        result.Pillai = pillaiTrace;
        // When the trace reaches s, the denominator s − V becomes zero, so F is left at 0 and the
        // p-value at 1.
        if (s > 0 && pillaiTrace < s)
        {
            double F_Pillai = ((2 * n + s + 1) / (2 * m + s + 1)) * (pillaiTrace / (s - pillaiTrace));
            // The degrees of freedom use the exact 2m and 2n forms, which are whole numbers.
            int df1_P = s * (int)(2 * m + s + 1);
            int df2_P = s * (int)(2 * n + s + 1);
            // Non-positive df after truncation fall back to p·dfH and p·dfE. In the example above,
            // df1 = 3 and df2 = 16, matching the exact s = 1 values.
            if (df1_P <= 0) df1_P = p * dfH;
            if (df2_P <= 0) df2_P = p * dfE;
            result.PillaiF = F_Pillai;
            result.PillaiDf1 = df1_P;
            result.PillaiDf2 = df2_P;
            if (df1_P > 0 && df2_P > 0 && F_Pillai > 0)
                result.PillaiP = 1.0 - new FisherSnedecor(df1_P, df2_P).CumulativeDistribution(F_Pillai);
        }
        // Wilks' lambda is the product of 1/(1 + λ) over all roots.
        double wilksLambda = lambdas.Aggregate(1.0, (acc, lam) => acc / (1 + lam));
        result.Wilks = wilksLambda;
        // With a single nonzero root, the F transform of Wilks' lambda is exact with degrees of
        // freedom p·dfH and dfE − p + 1.
        if (s == 1)
        {
            int df1_W = p * dfH;
            int df2_W = dfE - p + 1;
            double F_Wilks = df2_W > 0 ? ((double)df2_W / df1_W) * ((1 - wilksLambda) / wilksLambda) : 0.0;
            result.WilksF = F_Wilks;
            result.WilksDf1 = df1_W;
            result.WilksDf2 = df2_W;
            if (df1_W > 0 && df2_W > 0 && F_Wilks > 0)
                result.WilksP = 1.0 - new FisherSnedecor(df1_W, df2_W).CumulativeDistribution(F_Wilks);
        }
        else
        {
            double df1 = p * dfH;
            // This is Rao's approximation, with t clamped to 1 when the ratio is NaN or below 1; p
            // = 2 and dfH = 2 give df1 = 4 and t = √(12/3) = 2.
            double t = Math.Sqrt((df1 * df1 - 4) / (p * p + dfH * dfH - 5));
            if (double.IsNaN(t) || t < 1.0) t = 1.0;
            double df1_W = df1;
            double W1_t = Math.Pow(wilksLambda, 1.0 / t);
            double df2_W = (dfE - (p - dfH + 1) / 2.0) * t - (df1 - 2) / 2.0;
            double F_Wilks = df2_W > 0 ? ((1 - W1_t) / W1_t) * (df2_W / df1_W) : 0.0;
            result.WilksF = F_Wilks;
            result.WilksDf1 = (int)Math.Round(df1_W);
            result.WilksDf2 = (int)Math.Round(df2_W);
            // The p-value uses the fractional df2, while the stored df are rounded to integers.
            if (df1_W > 0 && df2_W > 0 && F_Wilks > 0)
                result.WilksP = 1.0 - new FisherSnedecor(df1_W, df2_W).CumulativeDistribution(F_Wilks);
        }

        // The sum of all roots is stored under the Hotelling name.
        double hotellingT2 = lambdas.Sum();
        result.Hotelling = hotellingT2;
        // With s = 1, Hotelling's trace times (dfE − p + 1) / (p·dfH) is exactly F(p·dfH, dfE − p + 1).
        if (s == 1)
        {
            int df1_Hs = p * dfH;
            int df2_Hs = dfE - p + 1;
            double F_Hotelling = df2_Hs > 0 ? hotellingT2 * df2_Hs / df1_Hs : 0.0;
            result.HotellingF = F_Hotelling;
            result.HotellingDf1 = df1_Hs;
            result.HotellingDf2 = df2_Hs;
            if (df1_Hs > 0 && df2_Hs > 0 && F_Hotelling > 0)
                result.HotellingP = 1.0 - new FisherSnedecor(df1_Hs, df2_Hs).CumulativeDistribution(F_Hotelling);
        }
        else
        {
            // The approximate F for s > 1 uses df truncated to integers for both the stored value
            // and the distribution.
            double F_Hotelling = (hotellingT2 / s) * (2.0 * (s * n + 1)) / (s * (2.0 * m + s + 1));
            int df1_H = s * (int)(2 * m + s + 1);
            int df2_H = (int)(2 * (s * n + 1));
            result.HotellingF = F_Hotelling;
            result.HotellingDf1 = df1_H;
            result.HotellingDf2 = df2_H;
            if (df1_H > 0 && df2_H > 0 && F_Hotelling > 0)
                result.HotellingP = 1.0 - new FisherSnedecor(df1_H, df2_H).CumulativeDistribution(F_Hotelling);
        }

        double largestEigenvalue = lambdas.Length > 0 ? lambdas[0] : 0.0;
        result.Roy = largestEigenvalue;
        int r_Roy = Math.Max(p, dfH);
        // Roy's F with r = max(p, dfH) is the usual upper bound, so its p-value is a lower bound.
        double F_Roy = largestEigenvalue * (dfE - r_Roy + dfH) / r_Roy;
        result.RoyF = F_Roy;
        result.RoyDf1 = r_Roy;
        result.RoyDf2 = dfE - r_Roy + dfH;
        if (r_Roy > 0 && result.RoyDf2 > 0 && F_Roy > 0)
            result.RoyP = 1.0 - new FisherSnedecor(r_Roy, result.RoyDf2).CumulativeDistribution(F_Roy);

        return result;
    }

    /// <summary>
    /// Each worker's Random is seeded by incrementing this shared counter, so seeds differ across
    /// threads and across calls, and repeated calls in one process give different p-values.
    /// </summary>
    private static int _permSeed = 42;

    /// <summary>
    /// D is an sValid × a subject-by-condition matrix. The method returns NaN when there are fewer
    /// than 2 subjects or conditions, or when no permutations are requested.
    /// </summary>
    internal static double ComputePermutationFWithin(
        double[,] D, int sValid, int a, double observedF, int nPerm)
    {
        if (sValid < 2 || a < 2 || nPerm <= 0) return double.NaN;

        int nExceed = 0;
        Parallel.For(0, nPerm,
            () => new Random(Interlocked.Increment(ref _permSeed)),
            (perm, state, localRng) =>
            {
                var dPerm = new double[sValid, a];
                for (int s = 0; s < sValid; s++)
                {
                    // Each subject's row is shuffled independently by sorting indices on random
                    // keys, which permutes condition labels within subjects and keeps subject
                    // effects intact.
                    var idx = Enumerable.Range(0, a).OrderBy(_ => localRng.Next()).ToArray();
                    for (int lv = 0; lv < a; lv++)
                        dPerm[s, lv] = D[s, idx[lv]];
                }

                double grandMean = 0;
                for (int s = 0; s < sValid; s++)
                    for (int lv = 0; lv < a; lv++)
                        grandMean += dPerm[s, lv];
                grandMean /= sValid * a;

                var condMeans = new double[a];
                for (int lv = 0; lv < a; lv++)
                {
                    for (int s = 0; s < sValid; s++)
                        condMeans[lv] += dPerm[s, lv];
                    condMeans[lv] /= sValid;
                }

                var subjMeans = new double[sValid];
                for (int s = 0; s < sValid; s++)
                {
                    for (int lv = 0; lv < a; lv++)
                        subjMeans[s] += dPerm[s, lv];
                    subjMeans[s] /= a;
                }

                double ssWithin = 0;
                for (int lv = 0; lv < a; lv++)
                    ssWithin += sValid * (condMeans[lv] - grandMean) * (condMeans[lv] - grandMean);

                double ssTotal = 0, ssSubj = 0;
                for (int s = 0; s < sValid; s++)
                {
                    ssSubj += a * (subjMeans[s] - grandMean) * (subjMeans[s] - grandMean);
                    for (int lv = 0; lv < a; lv++)
                        ssTotal += (dPerm[s, lv] - grandMean) * (dPerm[s, lv] - grandMean);
                }
                // Error SS is what remains after removing subject and condition SS; it is clamped
                // at 0 so rounding can't make it negative.
                double ssError = ssTotal - ssSubj - ssWithin;
                if (ssError < 0) ssError = 0;

                int dfWithin = a - 1;
                int dfError = (sValid - 1) * (a - 1);
                var msWithin = dfWithin > 0 ? ssWithin / dfWithin : 0.0;
                var msError = dfError > 0 ? ssError / dfError : 0.0;
                // A zero error mean square gives F = 0, which counts as exceeding only when
                // observedF ≤ 0.
                var fPerm = msError > 0 ? msWithin / msError : 0.0;

                // The counter is shared by all worker threads, hence the interlocked increment.
                if (fPerm >= observedF)
                    Interlocked.Increment(ref nExceed);

                return localRng;
            },
            _ => { });

        // Counting the observed data as one permutation keeps p above 0: with 999 permutations and
        // 24 exceedances, p = 25/1000 = 0.025.
        return (nExceed + 1.0) / (nPerm + 1.0);
    }
}
