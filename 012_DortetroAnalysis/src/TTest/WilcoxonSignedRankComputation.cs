/*
 * Runs a Wilcoxon signed-rank test on index-paired samples using a normal approximation. It forms
 * the differences, drops near-zero ones, ranks their absolute values with average ranks for ties,
 * and sums the ranks by sign. The result is packed into an immutable WilcoxonOutput, and IsExact
 * is false on every return path.
 */
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.TTest;

public static class WilcoxonSignedRankComputation
{
    public readonly struct WilcoxonOutput
    {
        public double W         { get; init; }
        public double PValue    { get; init; }
        public bool   Significant { get; init; }
        public bool   IsExact   { get; init; }
    }

    /// <summary>
    /// Pairs are matched by index up to the shorter array; alpha only decides Significant.
    /// </summary>
    public static WilcoxonOutput Compute(double[] sample1, double[] sample2, bool twoTailed, double alpha)
    {
        // signed differences, skip exact zeros
        int n = System.Math.Min(sample1.Length, sample2.Length);
        var diffs = new System.Collections.Generic.List<(double Abs, int Sign)>();
        for (int i = 0; i < n; i++)
        {
            double d = sample1[i] - sample2[i];
            // Differences under 1e-15 in magnitude are dropped, so cnt can be smaller than n; if
            // every difference drops, the result is W 0 and p 1.
            if (System.Math.Abs(d) < 1e-15) continue;
            diffs.Add((System.Math.Abs(d), System.Math.Sign(d)));
        }
        int cnt = diffs.Count;
        if (cnt == 0)
            return new WilcoxonOutput { W = 0, PValue = 1.0, Significant = false, IsExact = false };

        var sorted = diffs.OrderBy(d => d.Abs).ToList();
        var ranks = new double[cnt];
        int p = 0;
        while (p < cnt)
        {
            int q = p;
            while (q < cnt - 1 && System.Math.Abs(sorted[q + 1].Abs - sorted[p].Abs) < 1e-15) q++;
            // Ranks are 1-based, so a tie across sorted positions 2 to 4 gets (3+5)/2 = 4 each.
            double avgRank = (p + 1 + q + 1) / 2.0;
            for (int k = p; k <= q; k++) ranks[k] = avgRank;
            p = q + 1;
        }

        double wPos = 0, wNeg = 0;
        for (int i = 0; i < cnt; i++)
        {
            if (sorted[i].Sign > 0) wPos += ranks[i];
            else wNeg += ranks[i];
        }

        // A one-tailed test uses wPos, and large positive sums give small p.
        double wStat = twoTailed ? System.Math.Min(wPos, wNeg) : wPos;
        double mean = cnt * (cnt + 1.0) / 4.0;
        // For cnt 4, the mean is 4·5/4 = 5 and the variance is 4·5·9/24 = 7.5.
        double variance = cnt * (cnt + 1.0) * (2.0 * cnt + 1.0) / 24.0;

        // tie correction
        var tieGroups = ranks.GroupBy(r => r).Where(g => g.Count() > 1);
        foreach (var grp in tieGroups)
        {
            double t = grp.Count();
            // A group of 3 tied ranks subtracts (27−3)/48 = 0.5.
            variance -= (t * t * t - t) / 48.0;
        }

        double sd = System.Math.Sqrt(System.Math.Max(0, variance));

        double pVal;
        if (twoTailed)
        {
            // The 0.5 is a continuity correction; when sd is 0, z falls to 0.
            double z = sd > 0 ? (System.Math.Abs(wStat - mean) - 0.5) / sd : 0;
            pVal = PValueHelpers.TwoSidedNormal(z);
        }
        else
        {
            double z = sd > 0 ? (wPos - mean - 0.5) / sd : 0;
            pVal = Normal.CDF(0, 1, -z);
        }
        pVal = System.Math.Min(1.0, System.Math.Max(0.0, pVal));

        return new WilcoxonOutput { W = wStat, PValue = pVal, Significant = pVal < alpha, IsExact = false };
    }
}
