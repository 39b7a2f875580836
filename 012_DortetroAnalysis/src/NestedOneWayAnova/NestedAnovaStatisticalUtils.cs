/*
 * Static helpers for nested one-way analyses that share no state. One estimates an effective
 * cluster size from cluster sizes per group, and another computes an F statistic treating each
 * cluster mean as a single observation. The rest draw normal variates, winsorize a sample and
 * build orthonormal polynomial contrasts for G ordered groups.
 */
namespace Dortetro.Analysis.NestedOneWayAnova;

/// <summary>
/// Shared statistical utility methods for nested analyses.
/// </summary>
internal static class NestedAnovaStatisticalUtils
{
    /// <summary>
    /// Returns (N − Σ_groups Σ_clusters n²/N_j)/(K − G). For example, two groups each with clusters
    /// of sizes 2 and 4 give N=12 and 20/6 per group, so (12 − 6.667)/2 ≈ 2.667. When K equals G
    /// the double division yields infinity or NaN.
    /// </summary>
    internal static double EstimateN0(
        Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames, int K, int G, int N)
    {
        double sumOfNiSquared = 0;
        foreach (string grp in groupNames)
        {
            int N_j = statsByGroup[grp].Sum(c => c.N);
            double Sum_N_ij2 = statsByGroup[grp].Sum(c => (double)c.N * c.N);
            sumOfNiSquared += Sum_N_ij2 / N_j;
        }
        return (N - sumOfNiSquared) / (K - G);
    }

    /// <summary>
    /// groupIdx[k] gives the zero-based group of cluster k, so the K cluster means form a
    /// balanced-weight one-way ANOVA with K − numGroups within-group degrees of freedom.
    /// </summary>
    internal static double ComputeClusterMeansF(double[] means, int[] groupIdx, int numGroups, List<int> groupSizes)
    {
        int K = means.Length;
        var counts = new int[numGroups];
        var sums = new double[numGroups];
        for (int k = 0; k < K; k++)
        {
            counts[groupIdx[k]]++;
            sums[groupIdx[k]] += means[k];
        }
        var gmeans = new double[numGroups];
        for (int g = 0; g < numGroups; g++)
            gmeans[g] = counts[g] > 0 ? sums[g] / counts[g] : 0;
        double overall = means.Average();
        double ssb = 0;
        for (int g = 0; g < numGroups; g++)
            ssb += counts[g] * (gmeans[g] - overall) * (gmeans[g] - overall);
        double ssw = 0;
        for (int k = 0; k < K; k++)
            ssw += (means[k] - gmeans[groupIdx[k]]) * (means[k] - gmeans[groupIdx[k]]);
        int dfb = numGroups - 1, dfw = K - numGroups;
        // Returns 0 instead of dividing when either df is not positive or the cluster means within
        // groups have no spread.
        return dfb <= 0 || dfw <= 0 || ssw <= 0 ? 0 : (ssb / dfb) / (ssw / dfw);
    }

    internal static double NormalSample(Random rng, double mean, double sd)
    {
        // NextDouble lies in [0,1), so 1 − it lies in (0,1] and Log never receives zero.
        double u1 = 1.0 - rng.NextDouble();
        double u2 = 1.0 - rng.NextDouble();
        // This Box–Muller step keeps only the cosine variate of each pair.
        double z = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        return mean + sd * z;
    }

    internal static double[] Winsorize(double[] data, double fraction)
    {
        if (data.Length < 3) return (double[])data.Clone();
        var sorted = (double[])data.Clone();
        Array.Sort(sorted);
        // At least one value is clipped at each end. With 10 values and fraction 0.1, k=1, so
        // values are clamped to sorted[1] and sorted[8].
        int k = Math.Max(1, (int)Math.Floor(fraction * data.Length));
        double lower = sorted[k];
        double upper = sorted[sorted.Length - 1 - k];
        var result = new double[data.Length];
        for (int i = 0; i < data.Length; i++)
            result[i] = data[i] < lower ? lower : data[i] > upper ? upper : data[i];
        return result;
    }

    internal static List<double[]> GeneratePolynomialContrasts(int G)
    {
        var result = new List<double[]>();
        if (G < 2) return result;

        // Linear contrast: linearly spaced, centered
        var linear = new double[G];
        // With G=4 this gives −1.5, −0.5, 0.5, 1.5, which sums to zero and is then scaled by √5 to
        // unit length.
        for (int i = 0; i < G; i++) linear[i] = i - (G - 1) / 2.0;
        double linNorm = Math.Sqrt(linear.Sum(v => v * v));
        if (linNorm > 0)
            for (int i = 0; i < G; i++) linear[i] /= linNorm;
        result.Add(linear);

        if (G < 3) return result;

        // Quadratic contrast: orthogonal to linear, centered
        var quadratic = new double[G];
        for (int i = 0; i < G; i++)
        {
            double centered = i - (G - 1) / 2.0;
            quadratic[i] = centered * centered;
        }

        // Project out linear
        double linDot = 0, linErrors = 0;
        for (int i = 0; i < G; i++) { linDot += quadratic[i] * linear[i]; linErrors += linear[i] * linear[i]; }
        // Because linear is already unit length, linErrors is 1 here.
        if (linErrors > 0) for (int i = 0; i < G; i++) quadratic[i] -= (linDot / linErrors) * linear[i];
        
        // Center it again
        double meanQ = quadratic.Average();
        // The squared positions are not centered, so subtracting the mean makes the contrast
        // orthogonal to a constant.
        for (int i = 0; i < G; i++) quadratic[i] -= meanQ;
        
        double qNorm = Math.Sqrt(quadratic.Sum(v => v * v));
        if (qNorm > 0) for (int i = 0; i < G; i++) quadratic[i] /= qNorm;
        result.Add(quadratic);

        if (G < 4) return result;

        // Cubic contrast: project out previous contrasts
        var cubic = new double[G];
        
        for (int i = 0; i < G; i++)
        {
            double centered = i - (G - 1) / 2.0;
            cubic[i] = centered * centered * centered;
        }
        
        // Project out previous contrasts (linear and quadratic)
        var allContrasts = new List<double[]> { linear, quadratic };
        // This Gram–Schmidt step removes the cubic's components along the linear and quadratic
        // contrasts, which leaves all three mutually orthogonal.
        foreach (var pc in allContrasts)
        {
            double dot = 0, norm = 0;
            for (int i = 0; i < G; i++) { dot += cubic[i] * pc[i]; norm += pc[i] * pc[i]; }
            if (norm > 0) for (int i = 0; i < G; i++) cubic[i] -= (dot / norm) * pc[i];
        }
        
        // Center cubic
        double meanC = cubic.Average();
        for (int i = 0; i < G; i++) cubic[i] -= meanC;
        
        double cNorm = Math.Sqrt(cubic.Sum(v => v * v));
        if (cNorm > 0) for (int i = 0; i < G; i++) cubic[i] /= cNorm;
        result.Add(cubic);

        return result;
    }
}
