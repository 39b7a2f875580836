using Dortetro.Analysis.ContingencyAnalysis;
using Dortetro.Analysis.FriedmanTest;
using Dortetro.Analysis.NestedOneWayAnova;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.TTest;
using MathNet.Numerics.Distributions;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class GroupComparisonTests
{
    [Fact]
    public void TTest_UnpairedStudent()
    {
        // Means 3 and 5, both variances 2.5: SE = √(2.5·(1/5+1/5)) = 1, t = -2 on 8 df, p = 0.08052.
        var p = new TTestParameter(null!, TestPreferences.Service)
        {
            Data1 = new double[] { 1, 2, 3, 4, 5 },
            Data2 = new double[] { 3, 4, 5, 6, 7 },
        };

        var r = new TTestManager().PerformTTest(p);

        Assert.Equal(-2.0, r.TStat, 10);
        Assert.Equal(0.08052, r.PValue, 4);
    }

    [Fact]
    public void TTest_OneSampleCohensD()
    {
        // Mean 3 against reference 1 with SD √2.5: d = 2/√2.5 ≈ 1.2649.
        var p = new TTestParameter(null!, TestPreferences.Service)
        {
            OneSample = true,
            ReferenceValue = 1,
            Data1 = new double[] { 1, 2, 3, 4, 5 },
        };

        var r = new TTestManager().PerformTTest(p);

        Assert.Equal(2 / Math.Sqrt(2.5), r.CohensD, 8);
    }

    [Fact]
    public void OneWayAnova_ClassicF()
    {
        // Groups (1,2,3), (4,5,6), (7,8,9): SSB = 3·(9+0+9) = 54 on 2 df, SSW = 6 on 6 df → F = 27.
        var p = new OneWayAnovaParameter(TestPreferences.Service)
        {
            NumericVector = new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 },
            Categories = new[] { "a", "a", "a", "b", "b", "b", "c", "c", "c" },
            Alpha = 0.01,
            PerformFollowUpTest = FollowUpTestTypes.AllGroups,
            PreferredPostHoc = PreferredPostHocTest.FisherLSD,
        };

        var r = new OneWayAnovaManager().PerformOneWayAnova(p);

        Assert.Equal(27.0, r.FTestStatistic, 8);
        Assert.Equal(54.0, r.BetweenSumOfSquares, 8);
        Assert.Equal(1 - FisherSnedecor.CDF(2, 6, 27), r.FTestPValue, 8);
        // Fisher LSD at alpha 0.01: a–b differ by 3 with SE √(2/3), t = 3.674 on 6 df, p = 0.0104,
        // so not significant; the interval is ±t(0.995; 6)·√(2/3).
        var lsd = Assert.Single(r.FisherLSDTestResult.Results, e => e.GroupName1 == "a" && e.GroupName2 == "b");
        Assert.False(lsd.Significant);
        Assert.Equal(2 * StudentT.InvCDF(0, 1, 6, 0.995) * Math.Sqrt(2.0 / 3), lsd.CIUpper - lsd.CILower, 8);
        var row = Assert.Single(r.PostHocResults.Single(kv => kv.Key.TestId == "fisher_lsd").Value.Rows, x => x.Group1 == "a" && x.Group2 == "b");
        Assert.False(row.Significant);
        Assert.Equal(lsd.CIUpper - lsd.CILower, row.CIUpper - row.CILower, 8);
    }

    [Fact]
    public void Friedman_CompletelyConsistentRanking()
    {
        // 4 blocks, 3 conditions, every block ranks a < b < c: rank sums 4, 8, 12,
        // χ²F = 12/(n k (k+1)) Σ R² − 3n(k+1) = 12/48·224 − 48 = 8, Kendall's W = 1.
        var p = new FriedmanTestParameter
        {
            NumericVector = new double[] { 1, 2, 3, 2, 5, 9, 0, 4, 6, 3, 7, 8 },
            ConditionData = new[] { "a", "b", "c", "a", "b", "c", "a", "b", "c", "a", "b", "c" },
            BlockData = new[] { "1", "1", "1", "2", "2", "2", "3", "3", "3", "4", "4", "4" },
            PostHocMethod = FriedmanPostHocMethod.Nemenyi,
        };

        var r = new FriedmanTestManager().PerformFriedmanTest(p);

        Assert.Equal(8.0, r.Statistic, 8);
        Assert.Equal(1.0, r.KendallW, 8);
        // Nemenyi: mean ranks 1 and 3 for a and c, SE √(k(k+1)/(6n)) = √0.5, so z = 2√2 and
        // p = 2(1 − Φ(2.8284)) = 0.004678.
        var ac = Assert.Single(r.PostHocPairs, x => x.Group1 == "a" && x.Group2 == "c");
        Assert.Equal(2 * (1 - Normal.CDF(0, 1, 2 * Math.Sqrt(2))), ac.RawPValue, 8);
    }

    [Fact]
    public void Contingency_ChiSquaredOf2x2()
    {
        // [[10, 20], [30, 40]]: expected 12, 18, 28, 42 → χ² = 4/12 + 4/18 + 4/28 + 4/42 = 0.79365.
        var p = new ContingencyAnalysisParameter
        {
            ObservedCounts = new[,] { { 10, 20 }, { 30, 40 } },
            RowLabels = new() { "r1", "r2" },
            ColumnLabels = new() { "c1", "c2" },
        };

        var r = new ContingencyAnalysisManager().PerformContingencyAnalysis(p);

        Assert.Equal(4.0 / 12 + 4.0 / 18 + 4.0 / 28 + 4.0 / 42, r.ChiSquared, 8);
    }

    [Fact]
    public void NestedOneWayAnova_GroupsTestedAgainstClusters()
    {
        // Two groups, two clusters each, two observations per cluster.
        // Cluster means: A1 = 2, A2 = 4, B1 = 7, B2 = 9; group means 3 and 8, grand mean 5.5.
        // SSGroups = 4·(2.5² + 2.5²) = 50 (1 df); SSClusters = 2·(1+1+1+1) = 8 (2 df);
        // SSWithin = 4 clusters · 2 = 8 (4 df). F = 50 / 4 = 12.5 on (1, 2).
        var p = new NestedOneWayAnovaParameter
        {
            DataColumns = new() { new() { 1, 3, 3, 5, 6, 8, 8, 10 } },
            GroupColumn = new() { "A", "A", "A", "A", "B", "B", "B", "B" },
            ClusterColumn = new() { "1", "1", "2", "2", "1", "1", "2", "2" },
            UseREML = false,
            RequireSignificantOmnibus = false,
            Adjustment = Dortetro.Analysis.NestedOneWayAnova.PValueAdjustment.None,
        };

        var r = new NestedOneWayAnovaManager().PerformNestedOneWayAnova(p);

        Assert.Equal(50.0, r.SSGroups, 10);
        Assert.Equal(8.0, r.SSClusters, 10);
        Assert.Equal(8.0, r.SSWithin, 10);
        Assert.Equal(12.5, r.FGroups, 10);
        Assert.Equal(1 - FisherSnedecor.CDF(1, 2, 12.5), r.PValueGroups, 10);
        // ANOVA estimators: σe² = MSWithin = 2, σb² = (MSClusters − MSWithin)/n0 = (4 − 2)/2 = 1 →
        // ICC 1/3; with the fixed share SSGroups/N = 6.25 the cluster VPC is 1/9.25.
        Assert.Equal(1.0 / 3, r.ICC, 10);
        Assert.Equal(1 / 9.25, r.VPC_Cluster, 10);
        // Pair A-B: diff -5, SE = √(MSClusters·(1/4 + 1/4)) = √2
        var pw = Assert.Single(r.Pairwise);
        Assert.Equal(-5.0, pw.MeanDiff, 10);
        Assert.Equal(Math.Sqrt(2), pw.SE, 10);
    }
}
