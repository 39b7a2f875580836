using Dortetro.Analysis.MultipleComparisons;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.NestedOneWayAnova;

public partial class NestedOneWayAnovaManager
{
    /// <summary>
    /// Nested one-way ANOVA: observations within clusters within groups. The group effect is tested
    /// against the clusters-within-groups mean square; variance components come from REML (or the
    /// ANOVA estimator), and pairwise group comparisons use the cluster error term.
    /// </summary>
    public NestedOneWayAnovaResult PerformNestedOneWayAnova(NestedOneWayAnovaParameter parameter,
        CancellationToken cancellationToken = default)
    {
        // Only the first data column is analysed.
        if (parameter.DataColumns == null || parameter.DataColumns.Count == 0 || parameter.DataColumns[0] == null)
            throw new AnalysisValidationException("No data column was given.");
        if (parameter.GroupColumn == null || parameter.ClusterColumn == null)
            throw new AnalysisValidationException("A group column and a cluster column are required.");

        var yList = parameter.DataColumns[0];
        // All three columns are cut to the shortest one.
        int n = Math.Min(yList.Count, Math.Min(parameter.GroupColumn.Count, parameter.ClusterColumn.Count));
        double[] y = yList.Take(n).ToArray();
        string[] groups = parameter.GroupColumn.Take(n).ToArray();
        string[] clusters = parameter.ClusterColumn.Take(n).ToArray();

        // Only rows with a value, a group and a cluster count. A group without such a row is
        // dropped from groupNames.
        var present = new List<string>();
        for (int i = 0; i < n; i++)
            if (!double.IsNaN(y[i]) && !string.IsNullOrEmpty(groups[i]) && !string.IsNullOrEmpty(clusters[i]))
                present.Add(groups[i]);
        // Distinct keeps first-appearance order before ReorderByCategoryOrder is applied.
        var groupNames = ReorderByCategoryOrder(present.Distinct().ToList(), parameter.GroupOrder ?? Array.Empty<string>());

        var (statsByGroup, info, totalN) = NestedAnalysisUtils.BuildClusterStructure(y, groups, clusters, n, groupNames);
        int g = groupNames.Count;
        int k = statsByGroup.Values.Sum(s => s.Count);
        // These checks keep every df below positive. k <= g would make DfClusters 0, and totalN <=
        // k would make DfWithin 0.
        if (g < 2)
            throw new AnalysisValidationException("At least two groups are required.");
        if (k <= g)
            throw new AnalysisValidationException("At least one group needs two or more clusters.");
        if (totalN <= k)
            throw new AnalysisValidationException("At least one cluster needs two or more observations.");

        var result = new NestedOneWayAnovaResult
        {
            VariableName = parameter.DataColumnNames?.FirstOrDefault() ?? "",
            G = g,
            K = k,
            N = totalN,
            GroupNames = groupNames,
        };

        // ── Sums of squares of the nested design ──
        double grandMean = statsByGroup.Values.SelectMany(s => s).Sum(c => c.N * c.Mean) / totalN;
        var groupMean = new Dictionary<string, double>();
        foreach (var name in groupNames)
        {
            var stats = statsByGroup[name];
            int nObs = stats.Sum(c => c.N);
            double mean = stats.Sum(c => c.N * c.Mean) / nObs;
            groupMean[name] = mean;
            var clusterMeans = stats.Select(c => c.Mean).ToArray();
            // A group with one cluster gets SD 0 and SE NaN.
            double sd = clusterMeans.Length > 1 ? NestedAnalysisUtils.StdDev(clusterMeans) : 0;
            result.NClustersPerGroup.Add(stats.Count);
            result.NObsPerGroup.Add(nObs);
            result.GroupMeans.Add(mean);
            result.GroupSD.Add(sd);
            result.GroupMeansSE.Add(clusterMeans.Length > 1 ? sd / Math.Sqrt(clusterMeans.Length) : double.NaN);
            result.SSGroups += nObs * (mean - grandMean) * (mean - grandMean);
            foreach (var c in stats)
            {
                result.SSClusters += c.N * (c.Mean - mean) * (c.Mean - mean);
                result.SSWithin += c.SSWithin;
            }
        }
        // Built from the three parts rather than from the raw data. This equals the total sum of
        // squares around the grand mean.
        result.SSTotal = result.SSGroups + result.SSClusters + result.SSWithin;
        result.DfGroups = g - 1;
        result.DfClusters = k - g;
        result.DfWithin = totalN - k;
        result.MSGroups = result.SSGroups / result.DfGroups;
        result.MSClusters = result.SSClusters / result.DfClusters;
        result.MSWithin = result.SSWithin / result.DfWithin;
        // Groups are tested against clusters-within-groups, not against the residual. F is NaN
        // when every cluster mean equals its group mean.
        result.FGroups = result.MSClusters > 0 ? result.MSGroups / result.MSClusters : double.NaN;
        result.PValueGroups = double.IsNaN(result.FGroups) ? double.NaN
            : 1 - FisherSnedecor.CDF(result.DfGroups, result.DfClusters, result.FGroups);
        result.FClusters = result.MSWithin > 0 ? result.MSClusters / result.MSWithin : double.NaN;
        result.PValueClusters = double.IsNaN(result.FClusters) ? double.NaN
            : 1 - FisherSnedecor.CDF(result.DfClusters, result.DfWithin, result.FClusters);

        // ── Variance components ──
        double sigmaB2, sigmaE2;
        if (parameter.UseREML)
        {
            var reml = NestedAnalysisUtils.FitREML(statsByGroup, groupNames, result.SSWithin, totalN);
            sigmaB2 = reml.SigmaB2;
            sigmaE2 = reml.SigmaE2;
            result.UsedREML = true;
            result.NestingChi2 = reml.NestingChi2;
            result.NestingPValue = reml.NestingPValue;
            result.MethodLabel = "REML";
        }
        else
        {
            double n0 = NestedAnovaStatisticalUtils.EstimateN0(statsByGroup, groupNames, k, g, totalN);
            sigmaE2 = result.MSWithin;
            // Floored at 0 when MSClusters < MSWithin. For example, MSClusters = 10, MSWithin = 4
            // and n0 = 3 give σB² = 2.
            sigmaB2 = n0 > 0 ? Math.Max(0, (result.MSClusters - result.MSWithin) / n0) : 0;
            result.NestingChi2 = double.NaN;
            // Without REML there is no likelihood-ratio test, so the clusters F test p-value
            // stands in.
            result.NestingPValue = result.PValueClusters;
            result.MethodLabel = "ANOVA (method of moments)";
        }
        result.SigmaB = Math.Sqrt(sigmaB2);
        result.SigmaE = Math.Sqrt(sigmaE2);
        // For example, σB² = 2 and σE² = 4 give ICC = 1/3. With a mean cluster size of 7, the
        // design effect is then 1 + 6/3 = 3.
        result.ICC = sigmaB2 + sigmaE2 > 0 ? sigmaB2 / (sigmaB2 + sigmaE2) : 0;
        result.MeanClusterSize = (double)totalN / k;
        result.DesignEffect = 1 + (result.MeanClusterSize - 1) * result.ICC;
        result.EtaSquared = result.SSTotal > 0 ? result.SSGroups / result.SSTotal : double.NaN;
        // Uses MSClusters as the error term, matching the group F test, and is floored at 0.
        result.OmegaSquared = result.SSTotal > 0
            ? Math.Max(0, (result.SSGroups - result.DfGroups * result.MSClusters) / (result.SSTotal + result.MSClusters))
            : double.NaN;
        if (parameter.ShowClusterDetails)
            result.Clusters = info;
        result.ClusterSizeMin = info.Count > 0 ? info.Min(c => c.N) : 0;
        result.ClusterSizeMax = info.Count > 0 ? info.Max(c => c.N) : 0;

        // Shares of variance: fixed part from the group means, cluster and residual components.
        double sigmaF2 = result.SSGroups / totalN;
        double totalVar = sigmaF2 + sigmaB2 + sigmaE2;
        if (parameter.ShowR2 && totalVar > 0)
        {
            result.MarginalR2 = sigmaF2 / totalVar;
            result.ConditionalR2 = (sigmaF2 + sigmaB2) / totalVar;
        }
        if (parameter.ShowVPC && totalVar > 0)
        {
            result.VPC_Fixed = sigmaF2 / totalVar;
            result.VPC_Cluster = sigmaB2 / totalVar;
            result.VPC_Residual = sigmaE2 / totalVar;
        }
        if (parameter.ShowPower && result.MSClusters > 0)
        {
            // Observed (post-hoc) power of the group F test with λ = SSGroups / MSClusters.
            double fCrit = FisherSnedecor.InvCDF(result.DfGroups, result.DfClusters, 1 - parameter.Alpha);
            // The noncentrality passed is SSGroups / MSClusters.
            result.PostHocPowerOmnibus = 1 - StatisticalUtils.NonCentralFCdf(fCrit, result.DfGroups, result.DfClusters, result.SSGroups / result.MSClusters);
        }
        if (parameter.ShowClusterImbalance && info.Count > 1)
        {
            // Coefficient of variation with the n − 1 SD. Fewer than two sizes give 0.
            static double Cv(IEnumerable<int> sizes)
            {
                var v = sizes.Select(x => (double)x).ToArray();
                if (v.Length < 2) return 0;
                double m = v.Average();
                return m > 0 ? Math.Sqrt(v.Sum(x => (x - m) * (x - m)) / (v.Length - 1)) / m : double.NaN;
            }
            result.ClusterSizeCV = Cv(info.Select(c => c.N));
            foreach (var name in groupNames)
            {
                var sizes = statsByGroup[name].Select(c => c.N).ToList();
                double cv = Cv(sizes);
                // Imbalance levels: 2 when CV > 0.5, 1 when CV > 0.25, otherwise 0.
                result.ClusterImbalancePerGroup.Add((name, cv > 0.5 ? 2 : cv > 0.25 ? 1 : 0, sizes.Count, sizes.Sum(), cv));
            }
            if (result.ClusterSizeCV > 0.5)
                result.ClusterImbalanceWarning = $"Cluster sizes are strongly unbalanced (CV = {result.ClusterSizeCV:F2}).";
        }
        // BLUPs of the cluster effects: shrunken deviation of each cluster mean from its group mean.
        var blup = new Dictionary<(string, string), double>();
        foreach (var name in groupNames)
            foreach (var c in statsByGroup[name])
            {
                // For example, σB² = 2, σE² = 4 and a cluster of 4 give shrink = 2 / (2 + 1) =
                // 2/3. Larger clusters shrink less, and σB² = 0 makes every BLUP 0.
                double shrink = sigmaB2 > 0 ? sigmaB2 / (sigmaB2 + sigmaE2 / c.N) : 0;
                // Keyed by group and cluster together, so the same cluster id in two groups stays
                // separate.
                blup[(name, c.ClusterId)] = shrink * (c.Mean - groupMean[name]);
            }
        if (parameter.ShowClusterBLUPs)
            foreach (var kv in blup)
                result.ClusterBLUPs.Add((kv.Key.Item2, kv.Key.Item1, kv.Value, grandMean));
        if (parameter.ShowResidualPlotData)
        {
            for (int i = 0; i < n; i++)
            {
                if (double.IsNaN(y[i]) || string.IsNullOrEmpty(groups[i]) || string.IsNullOrEmpty(clusters[i])) continue;
                if (!groupMean.TryGetValue(groups[i], out double gm)) continue;
                // Fitted values are group mean plus BLUP, not the raw cluster mean.
                double fitted = gm + (blup.TryGetValue((groups[i], clusters[i]), out double b) ? b : 0);
                result.ResidualVsFitted.Add((fitted, y[i] - fitted));
            }
        }

        if (parameter.PerformLeveneTest)
            (result.LeveneF, result.LeveneP) = NestedAnalysisUtils.LeveneTestOnClusterMeans(statsByGroup, groupNames);
        if (parameter.PerformBrownForsytheTest)
            (result.BrownForsytheF, result.BrownForsytheP) = NestedAnalysisUtils.BrownForsytheTestOnClusterMeans(statsByGroup, groupNames);

        // ── Pairwise comparisons on the cluster error term ──
        bool omnibusOk = !parameter.RequireSignificantOmnibus || result.PValueGroups < parameter.Alpha;
        if (parameter.PairwiseComparisons && omnibusOk && result.MSClusters > 0)
        {
            // ConfidenceLevel is in percent: 95 gives alphaCi = 0.05.
            double alphaCi = 1 - parameter.ConfidenceLevel / 100.0;
            int df = result.DfClusters;
            double tCrit = StudentT.InvCDF(0, 1, df, 1 - alphaCi / 2);
            double sdTotal = Math.Sqrt(sigmaB2 + sigmaE2);
            for (int i = 0; i < g; i++)
            {
                for (int j = i + 1; j < g; j++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string a = groupNames[i], b = groupNames[j];
                    double diff = groupMean[a] - groupMean[b];
                    // Uses the nested error term with observation counts. Indices i and j line up
                    // because NObsPerGroup was filled in groupNames order.
                    double se = Math.Sqrt(result.MSClusters * (1.0 / result.NObsPerGroup[i] + 1.0 / result.NObsPerGroup[j]));
                    double t = diff / se;
                    var pw = new PairwiseResult
                    {
                        Group1 = a,
                        Group2 = b,
                        MeanDiff = diff,
                        SE = se,
                        T = t,
                        Df = df,
                        PValueRaw = 2 * (1 - StudentT.CDF(0, 1, df, Math.Abs(t))),
                        CILower = diff - tCrit * se,
                        CIUpper = diff + tCrit * se,
                        CohensD = sdTotal > 0 ? diff / sdTotal : double.NaN,
                    };
                    if (parameter.Adjustment == PValueAdjustment.TukeyHSD)
                    {
                        // Studentized range with g means: q = |t|·√2.
                        pw.PValueAdj = 1 - Tukey.PtUkey(Math.Abs(t) * Math.Sqrt(2), 1, g, df, true, false);
                        // Dividing by √2 puts the range critical value on the t scale, so it
                        // replaces tCrit in the interval.
                        double qCrit = Tukey.QTukey(1 - alphaCi, 1, g, df, true, false) / Math.Sqrt(2);
                        pw.CILower = diff - qCrit * se;
                        pw.CIUpper = diff + qCrit * se;
                    }
                    result.Pairwise.Add(pw);
                }
            }
            // Returns early for Tukey, keeping the p-values set in the loop.
            AdjustPairwise(result.Pairwise, parameter.Adjustment);
            foreach (var pw in result.Pairwise)
            {
                // Bonferroni and other products can exceed 1, so every adjusted value is clamped
                // to [0, 1].
                pw.PValueAdj = Math.Min(1.0, Math.Max(0.0, pw.PValueAdj));
                pw.Significant = pw.PValueAdj < parameter.Alpha;
                if (parameter.UseBootstrapCI)
                    BootstrapPairCI(pw, statsByGroup, parameter, Math.Max(100, parameter.BootstrapCount), alphaCi, cancellationToken);
            }
        }

        ComputeGenericPostHoc(parameter, result);
        return result;
    }

    /// <summary>Fills <see cref="PairwiseResult.PValueAdj"/> from the raw p-values (Tukey is set by the caller).</summary>
    private static void AdjustPairwise(List<PairwiseResult> pairs, PValueAdjustment adjustment)
    {
        int m = pairs.Count;
        // Tukey values are already set by the caller and must not be overwritten.
        if (m == 0 || adjustment == PValueAdjustment.TukeyHSD) return;
        switch (adjustment)
        {
            case PValueAdjustment.Bonferroni:
                foreach (var p in pairs) p.PValueAdj = p.PValueRaw * m;
                break;
            case PValueAdjustment.Sidak:
                foreach (var p in pairs) p.PValueAdj = 1 - Math.Pow(1 - p.PValueRaw, m);
                break;
            case PValueAdjustment.HolmBonferroni:
            {
                // Step-down multipliers are m, m−1, …, and the running maximum keeps results
                // non-decreasing. For example, raw values 0.01, 0.03 and 0.04 with m = 3 give
                // 0.03, 0.06 and 0.06.
                var order = pairs.OrderBy(p => p.PValueRaw).ToList();
                double running = 0;
                for (int r = 0; r < m; r++)
                {
                    running = Math.Max(running, order[r].PValueRaw * (m - r));
                    order[r].PValueAdj = running;
                }
                break;
            }
            case PValueAdjustment.BenjaminiHochberg:
            {
                var order = pairs.OrderBy(p => p.PValueRaw).ToList();
                // The raw p-values are passed in ascending order, and results map back by rank.
                var adjusted = MultipleComparisons.PValueAdjustment.AdjustFDRSorted(order.Select(p => p.PValueRaw).ToArray(),
                    global::Dortetro.Analysis.OneWayAnova.FDRCorrectionType.BenjaminiHochberg, m);
                for (int r = 0; r < m; r++) order[r].PValueAdj = adjusted[r];
                break;
            }
            // Any other setting leaves p-values unadjusted.
            default:
                foreach (var p in pairs) p.PValueAdj = p.PValueRaw;
                break;
        }
    }
}
