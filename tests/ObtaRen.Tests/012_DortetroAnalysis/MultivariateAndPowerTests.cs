using Dortetro.Analysis.KMeansClustering;
using Dortetro.Analysis.PCA;
using Dortetro.Analysis.PowerAnalysis;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class MultivariateAndPowerTests
{
    [Fact]
    public void PCA_EigenvaluesLoadingsKmoAndBartlett()
    {
        // x = 1,2,3,4 and y = 2,1,4,3 correlate r = 0.6: eigenvalues 1.6 and 0.4, PC1 loadings √0.8;
        // KMO for two variables = r²/(r² + partial²) = 0.5; Bartlett −(n−1−(2p+5)/6)·ln(1−r²) = 1.5·−ln 0.64.
        var p = new PCAParameter(TestPreferences.Service)
        {
            Data = new[] { new double[] { 1, 2 }, new double[] { 2, 1 }, new double[] { 3, 4 }, new double[] { 4, 3 } },
            VariableNames = new() { "x", "y" },
        };

        var r = new PCAManager().PerformPCA(p);

        Assert.Equal(1, r.NComponents);
        Assert.Equal(1.6, r.Eigenvalues[0], 10);
        Assert.Equal(0.8, r.ProportionExplained[0], 10);
        Assert.Equal(Math.Sqrt(0.8), r.Loadings[0, 0], 10);
        Assert.Equal(0.5, r.KMO, 10);
        Assert.Equal(-1.5 * Math.Log(0.64), r.BartlettChi2, 10);
        // One component reproduces r as √0.8·√0.8 = 0.8, so the residual correlation is 0.6 − 0.8.
        Assert.Equal(-0.2, r.ResidualCorrelation[0, 1], 10);
    }

    [Fact]
    public void PCA_BootstrapLoadingsOfPerfectlyCorrelatedVariablesStayAtOne()
    {
        // y = 2x: in every resample the two standardized variables coincide, so both correlation
        // loadings on PC1 are exactly 1 and so are their bootstrap limits.
        var p = new PCAParameter(TestPreferences.Service)
        {
            Data = Enumerable.Range(1, 8).Select(i => new double[] { i, 2 * i }).ToArray(),
            ComputeKMO = false,
            ComputeBootstrapCIs = true,
            BootstrapCount = 200,
        };

        var r = new PCAManager().PerformPCA(p);

        Assert.Equal(1.0, r.LoadingsCILower[0, 0], 8);
        Assert.Equal(1.0, r.LoadingsCIUpper[1, 0], 8);
    }

    [Fact]
    public void KMeans_TwoSeparatedClusters()
    {
        // Clusters {(0,0),(0,1),(1,0)} and {(10,10),(10,11),(11,10)}: centroid offsets give
        // within-SS 2/9 + 5/9 + 5/9 = 4/3 per cluster, 8/3 in total.
        var p = new KMeansClusteringParameter
        {
            K = 2,
            Standardize = false,
            FeatureColumns = new() { new() { 0, 0, 1, 10, 10, 11 }, new() { 0, 1, 0, 10, 11, 10 } },
        };

        var r = new KMeansClusteringManager().PerformKMeansClustering(p);

        Assert.Equal(8.0 / 3, r.TotalWithinSS, 8);
        Assert.Equal(r.Assignments![0], r.Assignments[2]);
        Assert.NotEqual(r.Assignments[0], r.Assignments[3]);
    }

    [Fact]
    public void Power_TwoSampleT()
    {
        // G*Power: d = 0.5, α = .05 two-sided, 64 per group → power 0.8015.
        var p = new PowerAnalysisParameter
        {
            TestType = PowerTestType.TwoSampleT,
            SolveFor = PowerSolveFor.Power,
            EffectSize = 0.5,
            SampleSize = 64,
            Alpha = 0.05,
        };

        var r = new PowerAnalysisManager(TestPreferences.Service).PerformPowerAnalysis(p);

        Assert.Equal(0.8015, r.ResultPower, 3);
    }

    [Fact]
    public void Power_SolveForEffectSize_TypesWithTheirOwnEffectParameter()
    {
        // At n = 100 and 80 % power the normal approximations need effect/SE = z.975 + z.80 = 2.80158:
        // ln OR and ln HR with SE 0.2 give 0.56032, Cohen's h with SE 0.1 gives 0.28016. Poisson
        // (SE² = (1 + 1/IRR)/100) gives ln IRR 0.36468, McNemar (ncp = 100w²/(0.3 − w²/4)) w 0.15197.
        // Non-inferiority at n = 30: (Δ + 0.5)/√(2/30) = z.95 + z.80 = 2.48647 gives Δ = 0.14201.
        // TOST at n = 100, margin 0.5: the largest difference still shown equivalent is 0.14768.
        static double Solve(PowerTestType type, int n) => new PowerAnalysisManager(TestPreferences.Service)
            .PerformPowerAnalysis(new PowerAnalysisParameter { TestType = type, SolveFor = PowerSolveFor.EffectSize, SampleSize = n }).ResultEffectSize;

        Assert.Equal(0.56032, Solve(PowerTestType.LogisticRegression, 100), 4);
        Assert.Equal(0.56032, Solve(PowerTestType.SurvivalLogRank, 100), 4);
        Assert.Equal(0.28016, Solve(PowerTestType.ProportionTest, 100), 4);
        Assert.Equal(0.36468, Solve(PowerTestType.PoissonRate, 100), 4);
        Assert.Equal(0.15197, Solve(PowerTestType.McNemar, 100), 3);
        Assert.Equal(0.14201, Solve(PowerTestType.NonInferiority, 30), 4);
        Assert.Equal(0.14768, Solve(PowerTestType.Equivalence, 100), 4);
        // The ICC found is the one whose power at n = 30 is the target 0.8.
        var icc = new PowerAnalysisParameter { TestType = PowerTestType.ICC, SolveFor = PowerSolveFor.Power, ExpectedICC = Solve(PowerTestType.ICC, 30) };
        Assert.Equal(0.8, new PowerAnalysisManager(TestPreferences.Service).PerformPowerAnalysis(icc).ResultPower, 4);
    }

    [Fact]
    public void Power_SampleSizeTable_ProportionAndIccRowsFollowTheirEffectSize()
    {
        // Cohen's h of 0.10 and 0.20 need h·√n ≥ 2.80158: n = 785 and 197.
        var prop = new PowerAnalysisParameter { TestType = PowerTestType.ProportionTest };
        var rows = new PowerAnalysisManager(TestPreferences.Service).PerformPowerAnalysis(prop).SampleSizeTable;
        Assert.Equal(785, rows[0].NPerPower[0.80]);
        Assert.Equal(197, rows[1].NPerPower[0.80]);

        // Expected ICCs 0.50 to 0.90 against ICC₀ = 0.2: the larger the ICC, the fewer subjects.
        var icc = new PowerAnalysisParameter { TestType = PowerTestType.ICC, ICC0 = 0.2 };
        var n = new PowerAnalysisManager(TestPreferences.Service).PerformPowerAnalysis(icc).SampleSizeTable.Select(r => r.NPerPower[0.80]).ToList();
        Assert.True(n.Zip(n.Skip(1)).All(p => p.First > p.Second), string.Join(", ", n));
    }

    [Fact]
    public void Power_RepeatedMeasures_CurveAndAssuranceUseTheSolvedValue()
    {
        // Sensitivity mode: the power curve is drawn at the solved f, so at the given n = 30 it
        // shows the target power.
        var es = new PowerAnalysisParameter { TestType = PowerTestType.RepeatedMeasuresAnova, SolveFor = PowerSolveFor.EffectSize };
        var r = new PowerAnalysisManager(TestPreferences.Service).PerformPowerAnalysis(es);
        Assert.Equal(0.8, r.PowerCurve.Single(p => p.N == 30).Power, 4);

        // A priori mode with a narrow prior at f = 0.2: the assurance is the power at the solved n.
        var nParam = new PowerAnalysisParameter
        {
            TestType = PowerTestType.RepeatedMeasuresAnova, EffectSize = 0.2,
            ComputeBayesianAssurance = true, PriorMeanES = 0.2, PriorSDES = 0.001,
        };
        var a = new PowerAnalysisManager(TestPreferences.Service).PerformPowerAnalysis(nParam);
        var atN = new PowerAnalysisParameter { TestType = PowerTestType.RepeatedMeasuresAnova, SolveFor = PowerSolveFor.Power, EffectSize = 0.2, SampleSize = a.ResultN };
        Assert.Equal(new PowerAnalysisManager(TestPreferences.Service).PerformPowerAnalysis(atN).ResultPower, a.BayesianAssurance, 2);
    }
}
