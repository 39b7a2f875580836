/*
 * Computes Tukey's pairwise comparisons for a one-way layout from group arrays and a pooled
 * within-group mean square, returning per-pair differences, studentized-range statistics,
 * intervals and p-values. PerformTukeyTest calls QTukey for the critical range value that sets
 * interval width, and PtUkey for each pair's p-value. QTukey finds a quantile by secant search:
 * qinv gives the starting point, and each step evaluates PtUkey. PtUkey sums wprob over a
 * degrees-of-freedom-dependent weighting, or returns wprob directly when df exceeds 25000. The
 * numerical routines take the input they are given and share only the constants and the logger.
 */
using Dortetro.Analysis.Logging;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Integration;
using MathNet.Numerics.Statistics;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dortetro.Analysis.MultipleComparisons;

/// <summary>
/// Stateless entry points; all inputs arrive through parameters, so calls can be made in any order.
/// </summary>
public static class Tukey
{
    #region Constants

    /// <summary>
    /// Natural log of 2, subtracted per degree of freedom in PtUkey's log normalizing term.
    /// </summary>
    private const double M_LN2 = 0.6931471805599453; // log(2)
    /// <summary>
    /// Convergence tolerance on successive quantile estimates in QTukey's secant search.
    /// </summary>
    private const double eps = 0.0001;
    /// <summary>
    /// Caps both PtUkey's outer integration steps and QTukey's secant iterations.
    /// </summary>
    private const int maxiter = 50;
    #endregion

    /// <summary>
    /// Logger for this type.
    /// </summary>
    private static readonly ILogger _logger = LogHost.For(typeof(Tukey));

    #region Tukey's Honestly Significant Difference

    /// <summary>
    ///     Performs Tukey's Honestly Significant Difference (HSD) test on the given parameter
    /// </summary>
    /// <param name="parameter">The TukeyTestParameter object containing the input parameters</param>
    /// <returns>A TukeyTestResult object containing the Tukey results</returns>
    public static TukeyTestResult PerformTukeyTest(TukeyTestParameter parameter)
    {
        var result = new TukeyTestResult();
        // Fewer than two groups leaves no pair to compare, so the empty result (never null, see
        // TukeyTestResult) is returned.
        if (parameter.GroupArrays == null || parameter.GroupArrays.Length < 2) return result;

        // Fully-degenerate single-cell guard: with fewer than 2 residual
        // degrees of freedom (e.g. all groups are single-replicate), the
        // studentized-range quantile degenerates to 0 and every pair would
        // be reported as significant. Return an empty result so the caller
        // can surface this as "no post-hoc differences" instead of propagating
        // the degenerate p-values into a template-facing failure path.
        if (parameter.WithinDf < 2.0)
        {
            _logger.LogDebug("WithinDf < 2 — insufficient data for Tukey test.");
            return result;
        }

        // Average throws InvalidOperationException on an empty group, so every array must hold at
        // least one value.
        var means = new List<double>();
        foreach (var array in parameter.GroupArrays) means.Add(array.Average());
        var meanDifferences = new List<double>();
        var testStatistics = new List<double>();
        var confidenceIntervalsLower = new List<double>();
        var confidenceIntervalsUpper = new List<double>();

        var groupA = new List<double>();
        var groupB = new List<double>();

        // Visits each unordered pair once with i < j; four groups give six pairs in the order
        // (0,1), (0,2), (0,3), (1,2), (1,3), (2,3). All per-pair lists below are filled in this
        // same order and read back by the shared index.
        for (var i = 0; i < means.Count() - 1; i++)
        for (var j = i + 1; j < means.Count(); j++)
        {
            groupA.Add(i);
            groupB.Add(j);
            var sampleSizesEqual = parameter.GroupArrays[i].Length == parameter.GroupArrays[j].Length;
            var meanDifference = means[i] - means[j];
            meanDifferences.Add(meanDifference);
            // Both branches give the same standard error when sizes match, because the harmonic
            // mean of n and n is n.
            if (sampleSizesEqual)
            {
                // With equal sizes n, the standard error is sqrt(MSE / n). The sign of the
                // difference is dropped for q but kept for the interval.
                var standardError = Math.Sqrt(parameter.WithinMeanSquares / parameter.GroupArrays[i].Length);
                var q = (Math.Abs(meanDifference) / standardError);
                testStatistics.Add(q);
                // The critical value uses p = 1 - alpha (0.95 for alpha 0.05), one range and as
                // many groups as there are arrays, so every pair shares the same multiplier.
                confidenceIntervalsLower.Add(meanDifference - QTukey(1 - parameter.alpha, 1, parameter.GroupArrays.Length,
                                                 parameter.WithinDf,
                                                 true, false) * standardError);
                confidenceIntervalsUpper.Add(meanDifference + QTukey(1 - parameter.alpha, 1, parameter.GroupArrays.Length,
                                                 parameter.WithinDf,
                                                 true, false) * standardError);
            }
            else
            {
                var sampleSizeSum = parameter.GroupArrays[i].Length + parameter.GroupArrays[j].Length;
                var sampleSizeProduct = parameter.GroupArrays[i].Length * parameter.GroupArrays[j].Length;
                // Harmonic-mean sample size: sizes 4 and 6 give 2 * 24 / 10 = 4.8, which is used
                // as n in the standard error.
                var sampleSize = 2.0 * sampleSizeProduct / sampleSizeSum;

                var standardError = Math.Sqrt(parameter.WithinMeanSquares / sampleSize);
                var q = Math.Abs(meanDifference) / standardError;

                testStatistics.Add(q);
                confidenceIntervalsLower.Add(meanDifference - QTukey(1 - parameter.alpha, 1, parameter.GroupArrays.Length,
                                                 parameter.WithinDf,
                                                 true, false) * standardError);
                confidenceIntervalsUpper.Add(meanDifference + QTukey(1 - parameter.alpha, 1, parameter.GroupArrays.Length,
                                                 parameter.WithinDf,
                                                 true, false) * standardError);
            }
        }

        var pValues = new List<double>();
        foreach (var qValue in testStatistics)
        {
            // Calculate the cumulative distribution using PtUkey
            var pValue = 1.0 - PtUkey(qValue, 1.0, parameter.GroupArrays.Length, parameter.WithinDf, true, false);

            pValues.Add(pValue);
        }

        for (var i = 0; i < groupA.Count; i++)
        {
            var interimRes = new TukeyResultEntry();
            // Names are found by a reverse search on dictionary values, so GroupIdDictionary must
            // map each index 0..k-1. A missing index yields a null name, and the lookup on the
            // line that sets GroupArray1 then throws.
            interimRes.GroupName1 = parameter.GroupIdDictionary.FirstOrDefault(e => e.Value == groupA[i]).Key;
            interimRes.GroupName2 = parameter.GroupIdDictionary.FirstOrDefault(e => e.Value == groupB[i]).Key;
            interimRes.GroupId1 = groupA[i];
            interimRes.GroupId2 = groupB[i];
            interimRes.MeanDifference = meanDifferences[i];
            interimRes.ConfidenceIntervalLower = confidenceIntervalsLower[i];
            interimRes.ConfidenceIntervalUpper = confidenceIntervalsUpper[i];
            interimRes.TestStatistic = testStatistics[i];
            interimRes.PValue = pValues[i];

            // A p-value exactly equal to alpha counts as significant.
            interimRes.IsSignificantlyDifferent = interimRes.PValue <= parameter.alpha;
            // The entry holds references to the caller's input arrays, not copies.
            interimRes.GroupArray1 = parameter.GroupArrays[parameter.GroupIdDictionary[interimRes.GroupName1]];
            interimRes.GroupArray2 = parameter.GroupArrays[parameter.GroupIdDictionary[interimRes.GroupName2]];
            result.TukeyResults.Add(interimRes);
        }

        return result;
    }

    /// <summary>
    ///     Calculates the studentized range probability integral for the range w.
    /// </summary>
    /// <param name="w">The range value.</param>
    /// <param name="rr">The number of ranges.</param>
    /// <param name="cc">The number of groups.</param>
    /// <returns>The probability integral value.</returns>
    public static double wprob(double w, double rr, double cc)
    {
        // Define constants
        double[] xx = new double[]
        {
            0.9815606342467192, 0.9041172563704749, 0.7699026741943047, 0.5873179542866175, 0.3678314989981802,
            0.1252334085114689
        };
        // The xx and ww arrays are paired by position: xx holds node offsets, used mirrored as
        // negative for slots 1-6 and positive for 7-12, and ww holds the matching weights.
        double[] ww = new double[]
        {
            0.04717533638651183, 0.10693932599531843, 0.16007832854334622, 0.20316742672306592, 0.2334925365383548,
            0.24914704581340277
        };

        // Initialize variables
        double pr_w, a, b, c, d, h, i, j, ca, cb, pr_a, wi, xi;
        double qsimp = 0.0, yvalue = 0.0;

        // Calculate variables
        i = cc - 1;
        // Half the range. At 8 or above, the probability is treated as exactly 1 and the
        // integration is skipped.
        ca = w * 0.5;

        // Calculate pr_w
        if (ca >= 8)
            return 1;

        // Probability that a standard normal lies within ±w/2. Below, it is raised to the group
        // count cc.
        pr_w = 2 * Normal.CDF(0, 1, ca) - 1;
        // If pr_w^cc would fall below e^-50, it is taken as 0 rather than computed.
        pr_w = pr_w >= Math.Exp(-50.0 / cc) ? Math.Pow(pr_w, cc) : 0.0;

        // Sets the number of integration intervals covering [w/2, 8]. For example, w = 2 gives ca
        // = 1 and three intervals of width 7/3: [1, 3.33], [3.33, 5.67] and [5.67, 8].
        if (w > 3.0)
            yvalue = 2.0;
        else
            yvalue = 3.0;

        b = (8.0 - ca) / yvalue;
        a = ca;
        cb = a + b;

        // Calculate qsimp
        for (j = 1; j <= yvalue; j++)
        {
            double qsimp_j = 0.0;
            // Interval midpoint. From here on, ca is reused as the interval half-width, and the
            // scaling after the inner loop relies on that.
            c = 0.5 * (cb + a);
            ca = -1;

            // Loop for calculating qsimp
            for (wi = 1; wi <= 12; wi++)
            {
                int wi_int = (int)wi;
                int index;

                if (6 < wi_int)
                {
                    // Slots 7-12 read the table backwards (slot 7 reads index 6, slot 12 reads
                    // index 1), placing positive offsets symmetric to slots 1-6.
                    index = 12 - wi_int + 1;
                    xi = xx[index - 1];
                }
                else
                {
                    index = wi_int;
                    xi = -xx[index - 1];
                }

                ca = 0.5 * (cb - a);
                d = ca * xi;
                h = c + d;
                d = h * h;

                // Once h² exceeds 60, the exp(-h²/2) factor is negligible, and the remaining nodes
                // of this interval are skipped.
                if (d > 60.0)
                    break;

                var funct = new Normal(w, 1);
                var twiceCdf = 2 * Normal.CDF(0, 1, h);
                // Combined with the next line, this gives Φ(h) - Φ(h - w), the standard normal
                // mass between h - w and h.
                pr_a = 2 * funct.CumulativeDistribution(h);
                pr_a = (twiceCdf * 0.5) - (pr_a * 0.5);
                // The term is kept only when pr_a^(cc-1) is at least e^-30. Smaller contributions
                // are dropped.
                if (pr_a >= Math.Exp(-30.0 / i))
                {
                    pr_a = ww[index - 1] * Math.Exp(-(0.5 * d)) * Math.Pow(pr_a, i);
                    qsimp_j += pr_a;
                }
            }

            // Scales the weighted sum by the half-width, by cc and by 1/sqrt(2π), turning the node
            // sum into the interval's integral.
            qsimp_j *= 2 * ca * cc * (1.0 / Math.Sqrt(2 * Math.PI));
            qsimp += qsimp_j;
            a = cb;
            cb = cb + b;
        }

        pr_w += qsimp;

        // Results below e^-30 after raising to rr are returned as 0. Any value that reaches 1 is
        // clamped.
        if (pr_w <= Math.Exp(-30.0 / rr))
            return 0;

        pr_w = Math.Pow(pr_w, rr);

        if (pr_w >= 1)
            return 1;

        return pr_w;
    }

    /// <summary>
    ///     Function to calculate Ptuk
    /// </summary>
    /// <param name="q">The studentized range value.</param>
    /// <param name="rr">The number of ranges.</param>
    /// <param name="cc">The number of groups.</param>
    /// <param name="df">The degrees of freedom.</param>
    /// <param name="lowerTail">Whether the lower tail is requested.</param>
    /// <param name="logP">Whether the probability is on the log scale.</param>
    /// <returns>The cumulative probability.</returns>
    public static double PtUkey(double q, double rr, double cc, double df, bool lowerTail, bool logP)
    {
        // Sixteen evaluation points per outer step come from these eight offsets, applied on both
        // sides of the step centre, with ww as their weights.
        double[] xx = new double[]
        {
            0.9894009349916499, 0.9445750230732326, 0.8656312023878318, 0.755404408355003, 0.6178762444026438,
            0.45801677765722737, 0.2816035507792589, 0.09501250983763744
        };
        double[] ww = new double[]
        {
            0.027152459411754096, 0.062253523938647894, 0.09515851168249279, 0.12462897125553388,
            0.14959598881657674, 0.16915651939500254, 0.18260341504492358, 0.1894506104550685
        };

        // A non-positive range has zero lower-tail probability, which returns a p-value of 1 in
        // PerformTukeyTest.
        if (q <= 0.0)
            return 0.0;

        if (df < 2.0 || rr < 1 || cc < 2)
            throw new ArgumentException("Invalid input parameters");

        // Infinite q gives probability 1. This check runs after the argument validation, so
        // invalid df, rr or cc still throw.
        if (!double.IsFinite(q))
            return 1.0;

        // For very large df, the range is computed without integrating over the df-dependent
        // weight.
        if (df > 25000)
            return wprob(q, rr, cc);

        double f2 = df * 0.5;
        // Log normalizing term that depends only on df, computed once outside the loops.
        double f2lf = f2 * Math.Log(df) - df * M_LN2 - MathNet.Numerics.SpecialFunctions.GammaLn(f2);
        double f21 = f2 - 1.0;
        double f22 = df * 0.25;

        double ulen1;
        // Step width shrinks as df grows: df = 10 uses 1.0, df = 300 uses 0.5, df = 2000 uses 0.25
        // and larger df uses 0.125.
        if (df <= 100.0)
            ulen1 = 1.0;
        else if (df <= 800.0)
            ulen1 = 0.5;
        else if (df <= 5000.0)
            ulen1 = 0.25;
        else
            ulen1 = 0.125;

        // The step width is folded into the log term, so each weight already carries the interval
        // length.
        f2lf += Math.Log(ulen1);

        double ans = 0.0;

        for (int i = 1; i <= maxiter; i++)
        {
            double ansai = 0.0;
            // otsum is the centre of step i; the nodes lie at otsum ± xx·ulen1.
            double otsum = (2 * i - 1) * ulen1;

            for (int j = 1; j <= 16; j++)
            {
                int jj;
                double qsqz;

                if (8 < j)
                {
                    jj = j - 8 - 1;
                    qsqz = f2lf + f21 * Math.Log(otsum + xx[jj] * ulen1) - (xx[jj] * ulen1 + otsum) * f22;
                }
                else
                {
                    jj = j - 1;
                    qsqz = f2lf + f21 * Math.Log(otsum - xx[jj] * ulen1) + (xx[jj] * ulen1 - otsum) * f22;
                }

                // Points whose log weight falls below -30 contribute nothing and skip the wprob
                // call.
                if (qsqz >= -30.0)
                {
                    double wprb;
                    if (8 < j)
                        wprb = q * Math.Sqrt((xx[jj] * ulen1 + otsum) * 0.5);
                    else
                        wprb = q * Math.Sqrt((-(xx[jj] * ulen1) + otsum) * 0.5);

                    wprb = wprob(wprb, rr, cc) * ww[jj] * Math.Exp(qsqz);
                    ansai += wprb;
                }
            }

            // The loop stops once at least one unit has been covered and a step added no more than
            // 1e-14. Otherwise it runs up to maxiter steps.
            if (i * ulen1 >= 1.0 && ansai <= 1e-14)
                break;

            ans += ansai;
        }

        // Summation error can push the total slightly above 1, so it is clamped to 1.
        if (ans > 1.0)
            ans = 1.0;

        return ans;
    }

    /// <summary>
    ///     Function to calculate QTukey
    /// </summary>
    /// <param name="p">The probability.</param>
    /// <param name="rr">The number of ranges.</param>
    /// <param name="cc">The number of groups.</param>
    /// <param name="df">The degrees of freedom.</param>
    /// <param name="lowerTail">Whether the lower tail is requested.</param>
    /// <param name="logP">Whether the probability is on the log scale.</param>
    /// <returns>The studentized range quantile.</returns>
    public static double QTukey(double p, double rr, double cc, double df, bool lowerTail, bool logP)
    {
        // stopifnot(rr >= 1, cc >= 2, df >= 2)
        double ans = 0;
        // Same argument limits as PtUkey, checked before any work so callers fail fast.
        if (df < 2.0 || rr < 1 || cc < 2)
            throw new ArgumentException("Invalid input parameters");

        // R_Q_P01_boundaries(p, 0, ML_POSINF)
        p = R_Q_P01_boundaries(p, 0, double.PositiveInfinity, lowerTail, logP);

        // p_ = R_DT_qIv(p)
        p = R_DT_qIv(p, logP, lowerTail);

        double val, valx;
        // qinv gives the starting estimate. The second point moves one unit toward the root,
        // depending on whether the first overshoots p.
        var q = qinv(p, cc, df);

        val = PtUkey(q, rr, cc, df, true, false) - p;

        var Q = 0.0;
        if (val > 0.0) Q = Math.Max(0.0, q - 1.0);
        else Q = q + 1.0;

        valx = PtUkey(Q, rr, cc, df, true, false) - p;
        for (var i = 1; i < maxiter; i++)
        {
            // Secant update through the last two (estimate, error) points. A negative estimate is
            // clamped to 0.
            ans = Q - valx * (Q - q) / (valx - val);
            val = valx;
            q = Q;

            if (ans < 0.0)
            {
                ans = 0.0;
                valx = -p;
            }

            valx = PtUkey(ans, rr, cc, df, true, false) - p;

            Q = ans;
            // Returns once successive estimates differ by less than eps (0.0001).
            if (Math.Abs(Q - q) < eps)
                return ans;
        }

        // If convergence is not reached within the iteration cap, the method throws rather than
        // returning a partial estimate.
        throw new InvalidOperationException("Convergence not reached in maximum iterations");
    }

    /// <summary>
    /// Throws for p outside [0, 1], or for p &gt; 0 on the log scale. Interior values such as 0.95
    /// are returned unchanged.
    /// </summary>
    private static double R_Q_P01_boundaries(double p, double left, double right, bool lowerTail, bool logP)
    {
        if (logP)
        {
            if (p > 0) throw new InvalidOperationException("Invalid input: p > 0 in log scale");
            if (p == 0)
            {
                if (!lowerTail) return left;
                return right;
            }

            if (p == double.NegativeInfinity)
            {
                if (!lowerTail) return right;
                return left;
            }
        }
        else
        {
            if (p < 0 || p > 1) throw new InvalidOperationException("Invalid input: p out of range [0, 1]");
            if (p == 0)
            {
                if (!lowerTail) return right;
                return left;
            }

            if (p == 1)
            {
                if (!lowerTail) return left;
                return right;
            }
        }

        return p;
    }

    private static double qinv(double p, double c, double v)
    {
        // Turns the lower-tail probability into a two-sided tail share: p = 0.95 gives p_ = 0.025
        // and r = sqrt(ln(1/0.025²)) ≈ 2.72.
        double p_ = 0.5 - 0.5 * p;
        var minusxpa2 = p_ * p_;
        var r = Math.Sqrt(Math.Log(1.0 / minusxpa2));
        var yi = r + ((((((-4.53642210148e-5) * r + -0.204231210125) * r + -0.342242088547) * r + -1.0) * r) +
                      0.322232421088) /
                     (((((((0.0038560700634) * r) + 0.10353775285) * r + 0.531103462366) * r + 0.588581570495) * r) +
                      0.099348462606);

        // Corrections for small df apply only below 120; at 120 and above, only the fixed
        // coefficients remain.
        if (v < 120.0) yi += (yi * yi * yi + yi) / v / 4.0;

        var s = 0.8832 - 0.2368 * yi;
        if (v < 120.0) s += -1.214 / v + 1.208 * yi / v;

        return yi * (s * Math.Log(c - 1.0) + 1.4142);
    }

    /// <summary>
    /// Converts p to a plain lower-tail probability: it exponentiates on the log scale and takes
    /// the complement for upper-tail input.
    /// </summary>
    private static double R_DT_qIv(double p, bool logP, bool lowerTail)
    {
        if (logP)
        {
            if (lowerTail) return Math.Exp(p);
            return -Math.Exp(p) + 1.0;
        }

        return R_D_Lval(p, lowerTail);
    }

    /// <summary>
    /// 0.5 - p + 0.5 forms the complement 1 - p.
    /// </summary>
    private static double R_D_Lval(double p, bool lowerTail)
    {
        if (!lowerTail)
            return 0.5 - p + 0.5;
        return p;
    }
    #endregion Tukey's Honestly Significant Difference
}

/// <summary>
/// Input for PerformTukeyTest. GroupArrays, WithinMeanSquares, WithinDf and GroupIdDictionary must
/// all be set before the call.
/// </summary>
public class TukeyTestParameter
{
    /// <summary>
    /// Sets both the interval level (1 - alpha) and the significance cut-off.
    /// </summary>
    public double alpha { get; set; } = 0.05;

    public TukeyTestParameter()
    {
    }

    /// <summary>
    ///     Gets or sets the GroupArrays.
    /// </summary>
    public double[][] GroupArrays { get; set; }

    /// <summary>
    ///     Gets or sets the WithinMeanSquares.
    /// </summary>
    public double WithinMeanSquares { get; set; }

    /// <summary>
    ///     Gets or sets the WithinDf.
    /// </summary>
    public double WithinDf { get; set; }

    /// <summary>
    ///     Gets or sets the GroupIdDictionary.
    /// </summary>
    public Dictionary<string, int> GroupIdDictionary { get; set; }

    /// <summary>
    ///     Gets or sets the ControlGroupId.
    /// </summary>
    public int ControlGroupId { get; set; }
}

/// <summary>
/// The list is created up front, so early returns still give an empty list rather than null.
/// </summary>
public class TukeyTestResult
{
    /// <summary>
    ///     Initializes a new instance with an empty result list.
    /// </summary>
    public TukeyTestResult()
    {
        TukeyResults = new List<TukeyResultEntry>();
    }

    /// <summary>
    ///     Gets or sets the TukeyResults.
    /// </summary>
    public List<TukeyResultEntry> TukeyResults { get; set; }
}

/// <summary>
/// One entry per unordered pair. GroupId1 and GroupId2 hold the group indices as doubles, and
/// TestStatistic is the studentized range q.
/// </summary>
public class TukeyResultEntry
{
    public TukeyResultEntry()
    {
    }

    public string GroupName1 { get; set; }

    public string GroupName2 { get; set; }

    public double GroupId1 { get; set; }

    public double GroupId2 { get; set; }

    public double MeanDifference { get; set; }

    public double ConfidenceIntervalLower { get; set; }

    public double ConfidenceIntervalUpper { get; set; }

    public double TestStatistic { get; set; }

    public double PValue { get; set; }

    public bool IsSignificantlyDifferent { get; set; }

    public double[] GroupArray1 { get; set; }

    public double[] GroupArray2 { get; set; }
}
