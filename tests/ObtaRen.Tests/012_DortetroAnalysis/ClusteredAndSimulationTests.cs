using System.Globalization;
using Dortetro.Analysis.MonteCarlo;
using Dortetro.Analysis.MultipleTTests;
using Dortetro.Analysis.NestedTTest;
using Dortetro.Analysis.ROUTOutlier;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class ClusteredAndSimulationTests
{
    [Fact]
    public void NestedTTest_BalancedClustersEqualTheClusterMeansTTest()
    {
        // Cluster means A: 2, 4 and B: 7, 9; each group's variance of means is 2 →
        // SE = √(2/2 + 2/2) = √2, |t| = 5/√2 on 2 df.
        var p = new NestedTTestParameter
        {
            DataColumns = new() { new() { 1, 3, 3, 5, 6, 8, 8, 10 } },
            GroupColumn = new() { "A", "A", "A", "A", "B", "B", "B", "B" },
            ClusterColumn = new() { "a1", "a1", "a2", "a2", "b1", "b1", "b2", "b2" },
        };

        var r = new NestedTTestManager().Perform(p);

        Assert.Equal(5.0, Math.Abs(r.MeanDiff), 8);
        Assert.Equal(5 / Math.Sqrt(2), Math.Abs(r.T), 6);
    }

    [Fact]
    public void NestedTTest_NormalLookingClusterMeansAreNotRejected()
    {
        // Pooled cluster means 1, 3, 4, 5, 6, 8 lie close to the normal scores (W ≈ 0.98).
        var p = new NestedTTestParameter
        {
            DataColumns = new() { new() { 0, 2, 2, 4, 3, 5, 4, 6, 5, 7, 7, 9 } },
            GroupColumn = new() { "A", "A", "A", "A", "A", "A", "B", "B", "B", "B", "B", "B" },
            ClusterColumn = new() { "a1", "a1", "a2", "a2", "a3", "a3", "b1", "b1", "b2", "b2", "b3", "b3" },
        };

        var r = new NestedTTestManager().Perform(p);

        Assert.True(r.ShapiroWilkP > 0.05);
    }

    [Fact]
    public void NestedTTest_OutlyingClusterMeanIsRejected()
    {
        // One cluster mean far from the rest, in both p-value branches: the 8 means 1..7, 30 give
        // W ≈ 0.60 (p ≈ 0.001), the 14 means below W ≈ 0.49 (p ≈ 5e-6).
        foreach (var means in new[] { new double[] { 1, 2, 3, 30, 4, 5, 6, 7 }, new double[] { 1, 2, 3, 4, 5, 6, 30, 2, 3, 4, 5, 6, 7, 3 } })
        {
            var p = new NestedTTestParameter
            {
                DataColumns = new() { means.SelectMany(m => new[] { m - 1, m + 1 }).ToList() },
                GroupColumn = means.SelectMany((m, i) => Enumerable.Repeat(i < means.Length / 2 ? "A" : "B", 2)).ToList(),
                ClusterColumn = means.SelectMany((m, i) => Enumerable.Repeat("c" + i, 2)).ToList(),
            };

            Assert.True(new NestedTTestManager().Perform(p).ShapiroWilkP < 0.01);
        }
    }

    [Fact]
    public void NestedTTest_ModelComparisonUsesMaximumLikelihood()
    {
        // Clusters 0,2,4 in A and 1,3,5 in B: no between-cluster variance in either model, so the
        // ML fits give RSS 48 (full) and 52.5 (null) over N = 18 and LR = 18·ln(52.5/48).
        var p = new NestedTTestParameter
        {
            DataColumns = new() { Enumerable.Range(0, 6).SelectMany(c => new double[] { 0, 2, 4 }.Select(v => v + (c < 3 ? 0 : 1))).ToList() },
            GroupColumn = Enumerable.Range(0, 18).Select(i => i < 9 ? "A" : "B").ToList(),
            ClusterColumn = Enumerable.Range(0, 18).Select(i => "c" + i / 3).ToList(),
            ShowModelComparison = true,
        };

        var r = new NestedTTestManager().Perform(p);

        Assert.Equal(18 * Math.Log(52.5 / 48), r.ModelCompLRT_Chi2, 6);
        Assert.Equal(18 * (1 + Math.Log(2 * Math.PI * 48 / 18)) + 2 * 4, r.FullAIC, 6);
    }

    [Fact]
    public void MultipleTTests_OneTestPerColumn()
    {
        // Column 1: (1,2,3) vs (3,4,5) → t = −2/√(2/3); column 2: (5,6,7) vs (5,6,7) → t = 0.
        var p = new MultipleTTestsParameter
        {
            GroupColumn = new() { "g1", "g1", "g1", "g2", "g2", "g2" },
            DataColumns = new() { new() { 1, 2, 3, 3, 4, 5 }, new() { 5, 6, 7, 5, 6, 7 } },
            DataColumnNames = new(new[] { "c1", "c2" }),
        };

        var rows = new MultipleTTestsManager().Perform(p).RowResults;

        Assert.Equal(-2 / Math.Sqrt(2.0 / 3), rows.Single(r => r.RowLabel == "c1").T, 8);
        Assert.Equal(0.0, rows.Single(r => r.RowLabel == "c2").T, 8);
    }

    [Fact]
    public void MultipleTTests_RejectsMoreThanTwoGroups()
    {
        var p = new MultipleTTestsParameter
        {
            GroupColumn = new() { "a", "b", "c", "a", "b", "c" },
            DataColumns = new() { new() { 1, 2, 3, 4, 5, 6 }, new() { 1, 2, 3, 4, 5, 6 } },
        };
        Assert.Throws<Dortetro.Analysis.AnalysisValidationException>(() => new MultipleTTestsManager().Perform(p));
    }

    [Fact]
    public void ROUT_FlagsOnlyTheGrossOutlier()
    {
        var p = new ROUTParameter { DataColumns = new() { new() { 10, 11, 9, 10.5, 9.5, 10.2, 9.8, 60 } } };

        var r = new ROUTOutlierManager().PerformROUT(p).Columns[0];

        Assert.Equal(1, r.NOutliers);
        Assert.True(r.IsOutlier[7]);
    }

    [Fact]
    public void MonteCarlo_NoEffectRejectsAtAlpha()
    {
        // With d = 0 the simulated rejection rate of a two-sample t test estimates α = .05
        // (Monte Carlo SE √(.05·.95/4000) ≈ .0034).
        var p = new MonteCarloParameter
        {
            Mode = MonteCarloMode.PowerSimulation,
            TestType = SimTestType.TwoSampleT,
            EffectSize = 0,
            NPerGroup = 20,
            NSimulations = 4000,
            SimAlpha = 0.05,
        };

        var r = new MonteCarloManager().Perform(p);
        var again = new MonteCarloManager().Perform(p);

        Assert.InRange(r.SimulatedPower, 0.035, 0.065);
        // The default PowerSeed (42) makes a second run repeat every replicate.
        Assert.Equal(r.PValues, again.PValues);
        Assert.Equal(r.TypeIErrorRate, again.TypeIErrorRate);
    }

    [Fact]
    public void MonteCarlo_RobustnessDetectsAUnitShiftUnderExponentialData()
    {
        // Exponential(1) data have SD 1, so a shift of d = 1 with 30 per group is found almost always.
        var p = new MonteCarloParameter
        {
            Mode = MonteCarloMode.PowerSimulation,
            EffectSize = 1,
            NSimulations = 300,
            SimulateTypeIError = false,
            RunRobustnessCheck = true,
        };

        var r = new MonteCarloManager().Perform(p);

        Assert.True(r.RobustnessResults.Single(e => e.Distribution == "Exponential").SimulatedPower > 0.8);
    }

    [Fact]
    public void MonteCarlo_PairedTestReportsNoTwoSampleAlternatives()
    {
        // Welch and Mann-Whitney need two samples; a paired run has none to compare.
        var p = new MonteCarloParameter
        {
            Mode = MonteCarloMode.PowerSimulation,
            TestType = SimTestType.PairedT,
            NSimulations = 200,
            CompareAlternativeTests = true,
            SimulateTypeIError = false,
        };

        var r = new MonteCarloManager().Perform(p);

        Assert.True(double.IsNaN(r.Power_MannWhitney));
        Assert.DoesNotContain("Mann-Whitney", r.InterpretationText);
    }

    [Fact]
    public void MonteCarlo_ReproductionCodeDrawsAndRunsTheSimulatedTest()
    {
        // A paired run under a decimal-comma culture: both scripts draw the differences, test them
        // against 0 and write their numbers with a decimal point.
        var p = new MonteCarloParameter
        {
            Mode = MonteCarloMode.PowerSimulation,
            TestType = SimTestType.PairedT,
            EffectSize = 0.125,
            NSimulations = 100,
            SimulateTypeIError = false,
            ShowReproductionCode = true,
        };
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        MonteCarloResult r;
        try { r = new MonteCarloManager().Perform(p); }
        finally { CultureInfo.CurrentCulture = culture; }

        Assert.Contains("diffs <- rnorm(n, mean = d)\n  t.test(diffs, mu = 0)$p.value", r.RCode);
        Assert.Contains("diffs = np.random.normal(d, 1, n)\n    _, p_values[i] = stats.ttest_1samp(diffs, 0)", r.PythonCode);
        Assert.Contains("d <- 0.125\nalpha <- 0.05\n", r.RCode);
        Assert.Contains("d = 0.125\nalpha = 0.05\n", r.PythonCode);
    }

    [Fact]
    public void MonteCarlo_BinomialMixtureDrawsWholeCounts()
    {
        // Binomial(10, .5) mixed with Binomial(20, .3): every draw is a count in 0..20.
        var p = new MonteCarloParameter
        {
            Mode = MonteCarloMode.DataGeneration,
            Distribution = SimDistribution.Binomial,
            UseMixture = true,
            Param1 = 10,
            Param2 = 0.5,
            MixParam1 = 20,
            MixParam2 = 0.3,
            SampleSize = 200,
            Seed = 7,
        };

        var data = new MonteCarloManager().Perform(p).GeneratedData[0];

        Assert.All(data, v => Assert.True(v == Math.Floor(v) && v >= 0 && v <= 20));
    }

    [Fact]
    public void MonteCarlo_MedianOfEvenSampleAveragesTheMiddlePair()
    {
        var p = new MonteCarloParameter { Mode = MonteCarloMode.DataGeneration, SampleSize = 4, Seed = 3 };

        var r = new MonteCarloManager().Perform(p);

        var sorted = r.GeneratedData[0].OrderBy(v => v).ToArray();
        Assert.Equal((sorted[1] + sorted[2]) / 2, r.Medians[0], 12);
    }
}
