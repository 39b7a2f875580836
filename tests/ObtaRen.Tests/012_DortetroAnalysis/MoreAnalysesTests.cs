using Dortetro.Analysis.AUC;
using Dortetro.Analysis.ClusterValidation;
using Dortetro.Analysis.DistributionFitting;
using Dortetro.Analysis.HierarchicalClustering;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.OneSampleAnalysis;
using Dortetro.Analysis.RepeatedMeasuresAnova;
using Dortetro.Analysis.TwoWayAnova;
using Dortetro.GraphicPlots.DendrogramPlot;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class MoreAnalysesTests
{
    [Fact]
    public void TwoWayAnova_BalancedTwoByTwo()
    {
        // Cells a1b1 (1,3), a1b2 (5,7), a2b1 (2,4), a2b2 (10,12): cell means 2, 6, 3, 11, grand 5.5.
        // SSA = 4·(1.5² + 1.5²) = 18, SSB = 4·(3² + 3²) = 72, SSAB = 2·4·1² = 8, SSE = 8 on 4 df
        // → F = 9, 36 and 4.
        var p = new TwoWayAnovaParameter
        {
            NumericVector = new double[] { 1, 3, 5, 7, 2, 4, 10, 12 },
            FactorColumnNames = new() { "A", "B" },
            FactorData = new()
            {
                new[] { "a1", "a1", "a1", "a1", "a2", "a2", "a2", "a2" },
                new[] { "b1", "b1", "b2", "b2", "b1", "b1", "b2", "b2" },
            },
        };

        var r = new TwoWayAnovaManager().PerformTwoWayAnova(p);

        Assert.Equal(new[] { 9.0, 36.0, 4.0 }, r.Effects.OrderBy(e => e.FactorIndices.Length).ThenBy(e => e.FactorIndices[0]).Select(e => Math.Round(e.F, 8)));
    }

    [Fact]
    public void RepeatedMeasuresAnova_OneWithinFactor()
    {
        // Subjects (1,2,3), (2,4,6), (3,3,6): SS conditions 14 (2 df), SS subjects 8, SS total 24,
        // error 2 on 4 df → F = 7 / 0.5 = 14.
        var p = new RmAnovaParameter(TestPreferences.Service)
        {
            NumericVector = new double[] { 1, 2, 3, 2, 4, 6, 3, 3, 6 },
            WithinFactorName = "time",
            WithinFactorData = new[] { "t1", "t2", "t3", "t1", "t2", "t3", "t1", "t2", "t3" },
            SubjectData = new[] { "s1", "s1", "s1", "s2", "s2", "s2", "s3", "s3", "s3" },
        };

        var r = new RmAnovaManager().PerformRmAnova(p);

        Assert.Equal(14.0, r.FWithin, 8);
    }

    [Fact]
    public void RepeatedMeasuresAnova_MixedDesignBetweenMultivariate()
    {
        // Groups A (1,2), (2,4), (3,3) and B (5,7), (6,6), (4,8): subject means 1.5, 3, 3 and 6, 6, 6,
        // SS between = 6·(1.75² + 1.75²) = 36.75, SS subjects within groups = 2·1.5 = 3 on 4 df
        // → F = 49; the multivariate between test on the subject means gives the same F.
        var p = new RmAnovaParameter(TestPreferences.Service)
        {
            NumericVector = new double[] { 1, 2, 2, 4, 3, 3, 5, 7, 6, 6, 4, 8 },
            WithinFactorName = "time",
            WithinFactorData = Enumerable.Repeat(new[] { "t1", "t2" }, 6).SelectMany(x => x).ToArray(),
            SubjectData = new[] { "s1", "s1", "s2", "s2", "s3", "s3", "s4", "s4", "s5", "s5", "s6", "s6" },
            BetweenFactorName = "group",
            BetweenFactorData = new[] { "A", "A", "A", "A", "A", "A", "B", "B", "B", "B", "B", "B" },
        };

        var r = new RmAnovaManager().PerformRmAnova(p);

        Assert.Equal(49.0, r.FBetween, 8);
        Assert.Equal(49.0, r.BetweenMultivariate.WilksF, 8);
        Assert.Equal(49.0, r.BetweenMultivariate.PillaiF, 8);
    }

    [Fact]
    public void RepeatedMeasuresAnova_MixedDesignConditionMultivariateWithThreeGroups()
    {
        // Three groups of two subjects, three conditions: mean successive differences (1.5, 4/3),
        // pooled within-group error E = [[2.5, −1.5], [−1.5, 3]] on 6 − 3 = 3 df. The condition
        // effect has one hypothesis df, so λ = 6·x̄ᵀE⁻¹x̄ = 6·17.1944/5.25 and Pillai's F on (2, 2)
        // is (3 − 2 + 1)/2·λ.
        var p = new RmAnovaParameter(TestPreferences.Service)
        {
            NumericVector = new double[] { 1, 2, 4, 2, 3, 4, 3, 5, 6, 2, 5, 7, 1, 1, 3, 2, 4, 4 },
            WithinFactorName = "time",
            WithinFactorData = Enumerable.Repeat(new[] { "t1", "t2", "t3" }, 6).SelectMany(x => x).ToArray(),
            SubjectData = new[] { "s1", "s2", "s3", "s4", "s5", "s6" }.SelectMany(x => Enumerable.Repeat(x, 3)).ToArray(),
            BetweenFactorName = "group",
            BetweenFactorData = new[] { "A", "B", "C" }.SelectMany(x => Enumerable.Repeat(x, 6)).ToArray(),
        };

        var r = new RmAnovaManager().PerformRmAnova(p);

        Assert.Equal(2, r.PillaisDf1);
        Assert.Equal(6 * (3 * 2.25 + 6 + 2.5 * 16 / 9.0) / 5.25, r.PillaisF, 8);
        Assert.Equal(r.PillaisF, r.WilksF, 8);
    }

    [Fact]
    public void AUC_Trapezoid()
    {
        // (0,0), (1,2), (2,2), (3,0): 1 + 2 + 1 = 4.
        var p = new AUCParameter { DataColumns = new() { new() { 0, 1, 2, 3 }, new() { 0, 2, 2, 0 } } };

        var r = new AUCManager().PerformAUC(p);

        Assert.Equal(4.0, r.Groups[0].AUC, 10);
    }

    [Fact]
    public void HierarchicalClustering_SeparatesTwoPairs()
    {
        var p = new HierarchicalClusteringParameter(TestPreferences.Service)
        {
            FeatureColumns = new() { new() { 0, 1, 10, 11 } },
            ColumnNames = new() { "x" },
            NumberOfClusters = 2,
            Standardize = false,
            LinkageMethod = LinkageMethod.Average,
        };

        var a = new HierarchicalClusteringManager().PerformHierarchicalClustering(p).Assignments;

        Assert.Equal(a[0], a[1]);
        Assert.Equal(a[2], a[3]);
        Assert.NotEqual(a[0], a[2]);
    }

    [Fact]
    public void ShapiroWilk_ExactForThreeValues()
    {
        // n = 3: W = (a·(x3 − x1))² / SS with a = 1/√2 → 4.5 / (14/3) = 0.9642857,
        // p = 6/π·(asin √W − asin √0.75) = 0.63724.
        var result = new NormalDistributionTestResult();
        NormalDistributionTestComputation.Compute(new NormalDistributionTestParameter { Residuals = new double[] { 1, 2, 4 }, Alpha = 0.05 }, result);

        Assert.Equal(4.5 / (14.0 / 3), result.ShapiroWilksTestStatistic, 6);
        Assert.Equal(6 / Math.PI * (Math.Asin(Math.Sqrt(4.5 / (14.0 / 3))) - Math.Asin(Math.Sqrt(0.75))), result.ShapiroWilksPValue, 3);
    }

    [Fact]
    public void OneSampleAnalysis_TAgainstReference()
    {
        // 1..5 against 2: mean 3, SD √2.5 → t = 1 / (√2.5/√5) = √2.
        var p = new OneSampleAnalysisParameter { DataValues = new double[] { 1, 2, 3, 4, 5 }, ReferenceValue = 2 };

        var r = new OneSampleAnalysisManager().Perform(p);

        Assert.Equal(Math.Sqrt(2), r.TStatistic, 10);
    }

    [Fact]
    public void StudentizedRange_AndDunnettLattice()
    {
        // Tables: q(0.95; 3 means, 10 df) = 3.877; Dunnett two-sided, 2 treatments, ∞ df: 2.212
        // for correlation 0.5, so P(|Z1| < 2.212, |Z2| < 2.212) = 0.95.
        Assert.Equal(3.877, Tukey.QTukey(0.95, 1, 3, 10, true, false), 3);

        var q = new MultivariateSTD().Qmvt(20000, 0, new[,] { { 1, 0.5 }, { 0.5, 1 } },
            new[] { -2.212, -2.212 }, new[] { 2.212, 2.212 }, new Random(1));
        Assert.Equal(0.95, q.Probability, 2);
    }

    [Fact]
    public void ClusterValidation_MatchesRelabelledClusters()
    {
        // Clusters 1,1,0,0,2 against truth a,a,b,b,c: the Hungarian matching pairs 1→a, 0→b, 2→c.
        var r = ClusterValidationComputation.Compute(new[] { 1, 1, 0, 0, 2 }, new[] { "a", "a", "b", "b", "c" });

        Assert.Equal(1.0, r.Accuracy, 10);
        Assert.Equal(1.0, r.AdjustedRandIndex, 10);
    }

    [Fact]
    public void DistributionFit_NormalMaximumLikelihood()
    {
        // MLE of a normal: mean 5 and σ = √(Σ(x−5)²/n) = √(32/8) = 2 for 2,4,4,4,5,5,7,9.
        var fits = DistributionFitEngine.Fit(new double[] { 2, 4, 4, 4, 5, 5, 7, 9 });
        var normal = fits.Single(f => f.DistributionName == "Normal");

        Assert.Equal(5.0, normal.Parameters[0], 6);
        Assert.Equal(2.0, normal.Parameters[1], 4);
    }
}
