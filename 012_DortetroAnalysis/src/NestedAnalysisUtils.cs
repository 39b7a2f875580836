/*
 * Turns long-format data into per-cluster summaries and analyses clusters nested in groups.
 * BuildClusterStructure builds ClusterStats per group and a flat ClusterInfo list. FitREML uses
 * those stats and the pooled within-cluster sum of squares to pick the between/within variance
 * ratio by golden-section search on a profile likelihood. It returns variance components, GLS
 * group means and a likelihood-ratio test of the cluster level. Two further tests compare the
 * spread of cluster means across groups, each cluster counting once. groupNames fixes the group
 * order everywhere.
 */
namespace Dortetro.Analysis;

/// <summary>
/// Holds a cluster's size, mean and sum of squared deviations from that mean; this is what FitREML
/// and the spread tests read.
/// </summary>
public class ClusterStats
{
    public string Group { get; set; }
    public string ClusterId { get; set; }
    public int N { get; set; }
    public double Mean { get; set; }
    public double SSWithin { get; set; }
}

/// <summary>
/// Holds the same cluster summary for reporting, with the sample SD (0 for a single observation) in
/// place of the sum of squares.
/// </summary>
public class ClusterInfo
{
    public string Group { get; set; }
    public string ClusterId { get; set; }
    public int N { get; set; }
    public double Mean { get; set; }
    public double SD { get; set; }
}

public class RemlResult
{
    public double SigmaB2 { get; set; }
    public double SigmaE2 { get; set; }
    /// <summary>
    /// Both SDs are derived from the variance fields on each read.
    /// </summary>
    public double SigmaB => Math.Sqrt(SigmaB2);
    public double SigmaE => Math.Sqrt(SigmaE2);
    public double Gamma { get; set; }
    /// <summary>
    /// Gives the share of total variance lying between clusters; e.g. SigmaB2 = 1 and SigmaE2 = 3
    /// give 0.25. It is 0 when both are zero.
    /// </summary>
    public double ICC => (SigmaB2 + SigmaE2) > 0 ? SigmaB2 / (SigmaB2 + SigmaE2) : 0;
    /// <summary>
    /// Indexed like groupNames: GlsMeans holds each group's weighted mean of cluster means, and Si
    /// holds the sum of its cluster weights.
    /// </summary>
    public double[] GlsMeans { get; set; }
    public double[] Si { get; set; }
    public double NestingChi2 { get; set; }
    public double NestingPValue { get; set; }
}

public static class NestedAnalysisUtils
{
    /// <summary>
    /// Builds per-group cluster statistics from long-format data.
    /// </summary>
    /// <param name="y">Outcome values.</param>
    /// <param name="groups">Group label per observation.</param>
    /// <param name="clusters">Cluster label per observation.</param>
    /// <param name="nObs">Number of observations.</param>
    /// <param name="groupNames">Ordered list of group names.</param>
    /// <returns>Tuple of (<c>statsByGroup</c>, <c>info</c>, <c>totalClusters</c>).</returns>
    public static (Dictionary<string, List<ClusterStats>> statsByGroup, List<ClusterInfo> info, int totalClusters)
        BuildClusterStructure(double[] y, string[] groups, string[] clusters, int nObs, List<string> groupNames)
    {
        // Observations are bucketed by "group|cluster", so the same cluster label in two groups
        // forms two clusters. Rows with a NaN outcome or an empty label are skipped.
        var clusterData = new Dictionary<string, List<(string group, double value)>>();
        for (int i = 0; i < nObs; i++)
        {
            if (double.IsNaN(y[i]) || string.IsNullOrEmpty(groups[i]) || string.IsNullOrEmpty(clusters[i]))
                continue;
            string key = groups[i] + "|" + clusters[i];
            if (!clusterData.ContainsKey(key))
                clusterData[key] = new List<(string, double)>();
            clusterData[key].Add((groups[i], y[i]));
        }

        var statsByGroup = new Dictionary<string, List<ClusterStats>>();
        // Every listed group gets a list even if it ends up with no clusters, so later lookups by
        // name succeed.
        foreach (var g in groupNames)
            statsByGroup[g] = new List<ClusterStats>();

        var info = new List<ClusterInfo>();
        int totalClusters = 0;
        // Sorting by key makes the cluster order, and with it the order of info and of each
        // group's list, independent of input order.
        foreach (var kvp in clusterData.OrderBy(k => k.Key))
        {
            string g = kvp.Value[0].group;
            string cId = kvp.Key.Split('|').Last();
            double[] vals = kvp.Value.Select(v => v.value).ToArray();
            int nc = vals.Length;
            double mean = vals.Average();
            // StdDev divides by n−1, so a single-observation cluster gets SD 0 here.
            double sd = nc > 1 ? StdDev(vals) : 0;
            double ssw = vals.Sum(v => (v - mean) * (v - mean));

            // A cluster whose group is not in groupNames is left out of statsByGroup but still
            // appears in info.
            if (statsByGroup.TryGetValue(g, out var list))
                list.Add(new ClusterStats { Group = g, ClusterId = cId, N = nc, Mean = mean, SSWithin = ssw });
            info.Add(new ClusterInfo { Group = g, ClusterId = cId, N = nc, Mean = mean, SD = sd });
            totalClusters += nc;
        }

        return (statsByGroup, info, totalClusters);
    }

    /// <summary>
    /// Fits a nested random-intercept model via REML (golden-section search over γ = σ²_A / σ²_W).
    /// </summary>
    /// <param name="statsByGroup">Cluster statistics indexed by group name.</param>
    /// <param name="groupNames">Ordered group names.</param>
    /// <param name="ssW">Within-cluster sum of squares.</param>
    /// <param name="totalN">Total number of observations.</param>
    /// <param name="ml">Fits by plain maximum likelihood instead, as model comparisons need.</param>
    /// <returns>A <see cref="RemlResult"/> containing variance components and GLS estimates.</returns>
    public static RemlResult FitREML(Dictionary<string, List<ClusterStats>> statsByGroup, List<string> groupNames,
        double ssW, int totalN, bool ml = false)
    {
        int k = groupNames.Count;
        var allStats = statsByGroup.Values.SelectMany(s => s).ToList();
        // totalN − k is the REML residual df, with one mean per group removed; a plain ML fit
        // keeps all totalN and has no fixed-effect determinant.
        int residualDf = ml ? totalN : totalN - k;

        // REML (with ml, ML) profile log-likelihood in γ, with σ²_W profiled out. It returns −∞
        // for impossible values so the maximiser moves away from them.
        Func<double, double> profileL = gamma =>
        {
            // Each cluster's weight w = N/(1 + Nγ) is the inverse variance of its mean in units of
            // σ²_W; e.g. N = 4 and γ = 0.5 give w = 4/3. Si sums a group's weights, and Brow is
            // the weighted mean of its cluster means, the GLS group mean.
            var Si = new double[k];
            var Brow = new double[k];
            for (int g = 0; g < k; g++)
            {
                var stats = statsByGroup[groupNames[g]];
                double si = 0, biNume = 0;
                foreach (var stat in stats)
                {
                    double w = stat.N / (1 + stat.N * gamma);
                    si += w;
                    biNume += w * stat.Mean;
                }
                Si[g] = si;
                Brow[g] = si > 0 ? biNume / si : 0;
            }

            // The profiled residual sum of squares adds the weighted squared deviations of cluster
            // means from their GLS group mean to the pooled within-cluster SS.
            double ssB = ssW;
            for (int g = 0; g < k; g++)
            {
                var stats = statsByGroup[groupNames[g]];
                foreach (var stat in stats)
                    ssB += stat.N * (stat.Mean - Brow[g]) * (stat.Mean - Brow[g]) / (1 + stat.N * gamma);
            }
            if (ssB <= 0) return double.NegativeInfinity;

            // ldV sums log(1 + Nγ) over clusters, the log-determinant of the scaled covariance.
            // ldS is the log-determinant of the fixed-effect information, which is diagonal
            // because each group has its own mean.
            double ldV = 0;
            foreach (var stat in allStats)
                ldV += Math.Log(1 + stat.N * gamma);
            double ldS = 0;
            for (int g = 0; g < k; g++)
            {
                if (Si[g] <= 0) return double.NegativeInfinity;
                ldS += Math.Log(Si[g]);
            }

            return -0.5 * (residualDf * Math.Log(ssB) + ldV + (ml ? 0 : ldS));
        };

        // The search covers γ in [0, 1000] to a width of 1e-12 or 2000 iterations.
        double hi = 1000;
        double bestGamma = GoldenSectionMax(profileL, 0, hi, 1e-12, 2000);
        // The golden-section result is a bracket midpoint and so never exactly 0. The γ = 0
        // boundary is therefore checked explicitly and wins ties.
        if (profileL(0) >= profileL(bestGamma))
            bestGamma = 0;

        // Recomputes the weights, GLS means and SSB at the chosen γ, the same way profileL does,
        // to produce the stored results.
        double[] finalSi = new double[k];
        double[] finalBrow = new double[k];
        for (int g = 0; g < k; g++)
        {
            var stats = statsByGroup[groupNames[g]];
            double si = 0, biNume = 0;
            foreach (var stat in stats)
            {
                double w = stat.N / (1 + stat.N * bestGamma);
                si += w;
                biNume += w * stat.Mean;
            }
            finalSi[g] = si;
            finalBrow[g] = si > 0 ? biNume / si : 0;
        }
        double finalSSB = ssW;
        for (int g = 0; g < k; g++)
        {
            var stats = statsByGroup[groupNames[g]];
            foreach (var stat in stats)
                finalSSB += stat.N * (stat.Mean - finalBrow[g]) * (stat.Mean - finalBrow[g]) / (1 + stat.N * bestGamma);
        }

        // σ²_W is the profiled SSB divided by the residual df, and σ²_B then follows from γ = σ²_B
        // / σ²_W.
        double sigE2 = finalSSB / residualDf;
        double sigB2 = bestGamma * sigE2;

        double nestingChi2 = 0;
        double nestingP = 1;
        if (bestGamma > 0)
        {
            // The likelihood-ratio statistic is floored at 0, and its p-value is the upper tail of
            // χ² with 1 df. When γ is 0 the statistic stays 0 and p stays 1.
            nestingChi2 = Math.Max(0, 2 * (profileL(bestGamma) - profileL(0)));
            nestingP = 1 - MathNet.Numerics.Distributions.ChiSquared.CDF(1, nestingChi2);
        }

        return new RemlResult
        {
            SigmaB2 = sigB2,
            SigmaE2 = sigE2,
            Gamma = bestGamma,
            GlsMeans = finalBrow,
            Si = finalSi,
            NestingChi2 = nestingChi2,
            NestingPValue = nestingP
        };
    }

    /// <summary>
    /// Brown-Forsythe homogeneity test on cluster means.
    /// </summary>
    /// <remarks>
    /// Each cluster is treated as a single observation (its mean).
    /// </remarks>
    public static (double F, double P) BrownForsytheTestOnClusterMeans(
        Dictionary<string, List<ClusterStats>> statsByGroup,
        List<string> groupNames)
    {
        int kG = groupNames.Count;

        // Each cluster = 1 "observation" (its mean score)
        // Deviation = |clusterMean - median of group's cluster means|
        var groupDevs = new List<double[]>();
        var allDevs = new List<double>();

        foreach (var gName in groupNames)
        {
            var cm = statsByGroup[gName].Select(c => c.Mean).ToArray();
            // Robust center: median of cluster means for BF
            var sorted = cm.OrderBy(m => m).ToArray();
            // An empty group has no median, so the test cannot be computed.
            if (sorted.Length == 0)
                return (double.NaN, double.NaN);
            // Takes the median of the sorted cluster means; e.g. means [1, 3, 8] give median 3 and
            // absolute deviations [2, 0, 5].
            double median = sorted.Length % 2 == 1
                ? sorted[sorted.Length / 2]
                : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;
            var devs = sorted.Select(m => Math.Abs(m - median)).ToArray();
            groupDevs.Add(devs);
            allDevs.AddRange(devs);
        }

        // At least one more cluster than groups is needed for a positive denominator df.
        if (allDevs.Count < kG + 1)
            return (double.NaN, double.NaN);

        double overall = allDevs.Average();
        int N = allDevs.Count;

        // Runs a one-way ANOVA on the absolute deviations: between-group SS weighted by group
        // size, then within-group SS, with k−1 and N−k df.
        double ssTreatmentBF = 0;
        for (int gi = 0; gi < kG; gi++)
        {
            double groupDevMean = groupDevs[gi].Average();
            ssTreatmentBF += groupDevs[gi].Length * (groupDevMean - overall) * (groupDevMean - overall);
        }

        double ssErrorBF = 0;
        for (int gi = 0; gi < kG; gi++)
        {
            double groupDevMean = groupDevs[gi].Average();
            ssErrorBF += groupDevs[gi].Sum(d => (d - groupDevMean) * (d - groupDevMean));
        }

        int dfNum = kG - 1;
        int dfDen = N - kG;
        if (dfNum <= 0 || dfDen <= 0)
            return (double.NaN, double.NaN);

        double fStat = (ssTreatmentBF / dfNum) / (ssErrorBF / dfDen);
        // The p-value is the upper tail of the F distribution beyond fStat.
        double pValue = 1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(dfNum, dfDen, fStat);

        return (fStat, pValue);
    }

    /// <summary>
    /// Levene test on cluster means.
    /// </summary>
    /// <remarks>
    /// Each cluster is treated as a single observation (its mean).
    /// </remarks>
    public static (double F, double P) LeveneTestOnClusterMeans(
        Dictionary<string, List<ClusterStats>> statsByGroup,
        List<string> groupNames)
    {
        int kG = groupNames.Count;

        // Each cluster = 1 "observation" (its mean score)
        // Deviation = |clusterMean - groupMean|
        var groupDevs = new List<double[]>();
        var allDevs = new List<double>();

        foreach (var gName in groupNames)
        {
            var cm = statsByGroup[gName].Select(c => c.Mean).ToArray();
            if (cm.Length == 0)
                return (double.NaN, double.NaN);
            // Uses the same ANOVA as the Brown-Forsythe test, but measures deviations from each
            // group's mean of cluster means; e.g. means [1, 3, 8] have mean 4 and deviations [3,
            // 1, 4].
            double groupMean = cm.Average();
            var devs = cm.Select(m => Math.Abs(m - groupMean)).ToArray();
            groupDevs.Add(devs);
            allDevs.AddRange(devs);
        }

        if (allDevs.Count < kG + 1)
            return (double.NaN, double.NaN);

        double overall = allDevs.Average();
        int N = allDevs.Count;

        double ssTreatment = 0;
        for (int gi = 0; gi < kG; gi++)
        {
            double groupDevMean = groupDevs[gi].Average();
            ssTreatment += groupDevs[gi].Length * (groupDevMean - overall) * (groupDevMean - overall);
        }

        double ssError = 0;
        for (int gi = 0; gi < kG; gi++)
        {
            double groupDevMean = groupDevs[gi].Average();
            ssError += groupDevs[gi].Sum(d => (d - groupDevMean) * (d - groupDevMean));
        }

        int dfNum = kG - 1;
        int dfDen = N - kG;
        if (dfNum <= 0 || dfDen <= 0)
            return (double.NaN, double.NaN);

        double fStat = (ssTreatment / dfNum) / (ssError / dfDen);
        double pValue = 1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(dfNum, dfDen, fStat);

        return (fStat, pValue);
    }

    /// <summary>
    /// Computes the sample SD with an n−1 divisor, so a single value would divide by zero;
    /// BuildClusterStructure calls it only for n &gt; 1.
    /// </summary>
    public static double StdDev(double[] data)
    {
        double mean = data.Average();
        return Math.Sqrt(data.Sum(v => (v - mean) * (v - mean)) / (data.Length - 1));
    }

    public static double GoldenSectionMax(Func<double, double> f, double a, double b, double tol, int maxIter)
    {
        // gr is 1/φ. The two interior points split [a, b] in the golden ratio, so each step reuses
        // one old point and needs only one new evaluation of f. E.g. a = 0 and b = 1000 start at
        // 381.97 and 618.03.
        double gr = 0.61803398874989479;
        double fc = b - gr * (b - a);
        double fd = a + gr * (b - a);
        double fcVal = f(fc);
        double fdVal = f(fd);

        for (int i = 0; i < maxIter && b - a > tol; i++)
        {
            // If f(c) < f(d), the maximum of a unimodal f lies right of c, so a moves to c;
            // otherwise b moves to d.
            if (fcVal < fdVal)
            {
                a = fc; fc = fd; fcVal = fdVal;
                fd = a + gr * (b - a); fdVal = f(fd);
            }
            else
            {
                b = fd; fd = fc; fdVal = fcVal;
                fc = b - gr * (b - a); fcVal = f(fc);
            }
        }
        // Stops when the bracket is narrower than tol or after maxIter steps, and returns the
        // bracket's midpoint.
        return (a + b) / 2;
    }
}
