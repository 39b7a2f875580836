/*
 * Ranks the pooled values of both samples, giving tied values their mean rank, and derives U1 from
 * the first sample's rank sum. The p-value comes from a normal approximation: its standard
 * deviation is reduced for ties and its z carries a 0.5 continuity correction. Results are flagged
 * as not exact.
 */
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.TTest;

public static class MannWhitneyComputation
{
    // ───────────────────────────────────────────────
    // MANN-WHITNEY U TEST
    // ───────────────────────────────────────────────
    public static MannWhitneyOutput Compute(double[] sample1, double[] sample2, bool twoTailed, double alpha)
    {
        int n1 = sample1.Length;
        int n2 = sample2.Length;
        int n = n1 + n2;

        // Combine and rank
        var combined = new (double value, int group)[n];
        for (int i = 0; i < n1; i++) combined[i] = (sample1[i], 1);
        for (int i = 0; i < n2; i++) combined[n1 + i] = (sample2[i], 2);
        Array.Sort(combined, (a, b) => a.value.CompareTo(b.value));

        var ranks = new double[n];
        int pos = 0;
        while (pos < n)
        {
            int end = pos;
            while (end < n - 1 && combined[end + 1].value == combined[pos].value) end++;
            // Positions pos..end share one value, so 0-based positions 2 to 4 hold ranks 3, 4 and
            // 5, and each gets 4.
            double meanRank = ((pos + 1) + (end + 1)) / 2.0;
            for (int k = pos; k <= end; k++) ranks[k] = meanRank;
            pos = end + 1;
        }

        double R1 = 0;
        for (int i = 0; i < n; i++)
            if (combined[i].group == 1) R1 += ranks[i];

        // Subtracts the smallest possible rank sum: with n1 = 3 holding ranks 1, 2 and 3, R1 = 6
        // and U1 = 0.
        double U1 = R1 - n1 * (n1 + 1.0) / 2.0;
        double U2 = (double)n1 * n2 - U1;
        double U = Math.Min(U1, U2);

        // Normal approximation
        double meanU = n1 * n2 / 2.0;
        double sdU = Math.Sqrt((double)n1 * n2 * (n + 1) / 12.0);

        // Tie correction
        var tieGroups = ranks.GroupBy(r => r).Where(g => g.Count() > 1);
        double tieSum = 0;
        foreach (var tg in tieGroups)
        {
            double t = tg.Count();
            tieSum += (t * t * t - t);
        }
        if (tieSum > 0)
            sdU = Math.Sqrt((double)n1 * n2 / 12.0 * (n + 1 - tieSum / (n * (n - 1.0))));

        double pVal;
        if (twoTailed)
        {
            double z = sdU > 0 ? (Math.Abs(U1 - meanU) - 0.5) / sdU : 0;
            pVal = PValueHelpers.TwoSidedNormal(z);
        }
        else
        {
            // The one-tailed z tests whether U1 is large, that is, whether the first sample tends
            // to rank higher.
            double z = sdU > 0 ? (U1 - meanU - 0.5) / sdU : 0;
            pVal = Normal.CDF(0, 1, -z); // upper-tail P(Z > z)
        }
        pVal = Math.Min(1.0, Math.Max(0.0, pVal));

        return new MannWhitneyOutput
        {
            U = U,
            U1 = U1,
            PValue = pVal,
            Significant = pVal < alpha,
            IsExact = false,
        };
    }

    public readonly struct MannWhitneyOutput
    {
        public double U { get; init; }
        public double U1 { get; init; }
        public double PValue { get; init; }
        public bool Significant { get; init; }
        public bool IsExact { get; init; }
    }
}
