using Dortetro.Analysis.Bayesian.Models;
using Dortetro.Analysis.Diagnostics;
using Dortetro.Analysis.Diagnostics.Detectors;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.TTest;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class DiagnosticsAndBayesTests
{
    [Fact]
    public void TTestDetector_ReportsFailedShapiroWilkWithLocalizedMessage()
    {
        // The registry is static, so the detector is registered here instead of relying on another
        // test having done it.
        DetectorRegistry.Register(new TTestAssumptionDetector());
        var result = new TTestResult
        {
            NormalDistributionTestResult = new NormalDistributionTestResult
            {
                ShapiroWilksPerformed = true,
                ShapiroWilksPassed = false,
                ShapiroWilksPValue = 0.01,
            },
        };

        // Filtered by type because other detectors may report their own violations; exactly one
        // Shapiro-Wilk entry must remain.
        var v = Assert.Single(DetectorRegistry.Inspect(result).Violations, x => x.AssumptionType == "Shapiro-Wilk");

        Assert.Equal(0.01, v.PValue);
        // No localization service is set, so the message is the key itself.
        Assert.StartsWith("Emitter.Assumption.TTest.ShapiroWilk", v.Message);
    }

    [Fact]
    public void BestRobustTTest_PosteriorCentersOnTheMeanDifference()
    {
        // Group means 10.05 and 0.05: the posterior of μ1 − μ2 sits near 10 and all its mass is above 0.
        double[] g1 = { 10.1, 9.8, 10.3, 9.9, 10.0, 10.2 };
        double[] g2 = { 0.1, -0.2, 0.3, 0.0, -0.1, 0.2 };

        // The fixed seed makes the sampler repeatable: 2 chains, each keeping 2000 draws after
        // 1000 burn-in draws.
        var r = BestRobustTTest.Fit(g1, g2, new BestRobustTTest.Options(NumSamples: 2000, BurnIn: 1000, NumChains: 2, RandomSeed: 7));

        Assert.Equal(10.0, r.MuDiff.Mean, 0);
        Assert.Equal(1.0, r.ProbabilityMu1GreaterMu2, 3);
        // A wide band, so it checks only that the sampler neither stays stuck nor accepts almost
        // every proposal.
        Assert.InRange(r.AcceptanceRate, 0.05, 0.9);
    }
}
