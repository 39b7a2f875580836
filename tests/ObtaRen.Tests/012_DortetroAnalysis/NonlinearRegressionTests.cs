using Dortetro.Analysis.Regression;
using Dortetro.Analysis.Regression.FunctionFamilies;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class NonlinearRegressionTests
{
    private static NonlinearRegressionParameter DecayParameter(params (string Group, double B1, double B2, double Noise)[] groups)
    {
        double[] noise = { 0.3, -0.2, 0.1, -0.25, 0.15, -0.1, 0.2 };
        var tuples = new List<XYTuple>();
        foreach (var (g, b1, b2, eps) in groups)
            for (int i = 0; i < 7; i++)
                tuples.Add(new XYTuple(i, b1 * Math.Exp(-b2 * i) + eps * noise[i], g));
        return new NonlinearRegressionParameter(TestPreferences.Service)
        {
            XYTuples = tuples,
            Groups = groups.Select(g => g.Group).ToList(),
            FunctionFamily = FunctionFamilyLoader.GetByName("Exponential Decay 2P"),
        };
    }

    [Fact]
    public void ExponentialDecay_RecoversParametersOfExactData()
    {
        // y = 10·exp(−0.5·x) at x = 0..6, no noise: b1 = 10, b2 = 0.5, R² = 1.
        var r = new NonlinearRegressionManager().PerformNonlinearRegression(DecayParameter(("A", 10, 0.5, 0)));

        var g = Assert.Single(r.GroupResults);
        Assert.Equal(10.0, g.Regression.Coefficients[0], 5);
        Assert.Equal(0.5, g.Regression.Coefficients[1], 5);
        Assert.Equal(1.0, g.R2, 8);
        Assert.Equal("y=10*exp(-0.5*x)", g.FittedEquation.Replace(" ", ""));
    }

    [Fact]
    public void GroupComparison_DetectsDifferentCurves()
    {
        // Two clearly different decays: one shared curve must fit far worse than two, so the
        // extra-sum-of-squares F test rejects, and b1 differs in the pairwise test.
        var r = new NonlinearRegressionManager().PerformNonlinearRegression(DecayParameter(("A", 10, 0.5, 1), ("B", 20, 0.5, 1)));

        Assert.Equal(2, r.GroupResults.Count);
        Assert.True(r.GroupComparisonResults.PValue < 0.001);
        Assert.Equal(2, r.GroupComparisonResults.DFn);
        Assert.Equal(10, r.GroupComparisonResults.DFd);
        Assert.Contains(r.PairwiseResults, t => t.ParameterName == "b1" && t.IsSignificant);
    }

    [Fact]
    public void DoseResponse_OptionalDiagnosticsAndPotency()
    {
        // Two 4-parameter log-logistic curves (Bot 0, Top 100, Hill slope 1), lEC50 = −6 for A and
        // −5 for B, with small noise: ED50 ≈ lEC50, the profile and bootstrap intervals hold the
        // estimate, and A is 10 times as potent as B (RP of B against A = 10^(−6 − (−5)) = 0.1).
        double[] noise = { 0.8, -0.5, 0.3, -0.9, 0.6, -0.2, 0.4, -0.7, 0.5 };
        var tuples = new List<XYTuple>();
        foreach (var (g, lec50) in new[] { ("A", -6.0), ("B", -5.0) })
            for (int i = 0; i < 9; i++)
            {
                double x = -8 + 0.5 * i + (g == "B" ? 1 : 0);
                tuples.Add(new XYTuple(x, 100 / (1 + Math.Pow(10, lec50 - x)) + noise[i], g));
            }
        var p = new NonlinearRegressionParameter(TestPreferences.Service)
        {
            XYTuples = tuples,
            Groups = new() { "A", "B" },
            FunctionFamily = FunctionFamilyLoader.GetByName("Sigmoidal 4P — Variable Slope (log)"),
            ComputeED50 = true,
            ComputeProfileCI = true,
            ComputeBootstrapCI = true,
            BootstrapSamples = 200,
            ComputeRelativePotency = true,
            ComputeInfluenceDiagnostics = true,
            ComputePredictionBands = true,
        };

        var r = new NonlinearRegressionManager().PerformNonlinearRegression(p);

        var a = r.GroupResults.Single(g => g.GroupName == "A");
        Assert.Equal(-6.0, a.ED50, 1);
        Assert.InRange(a.Regression.Coefficients[2], a.ProfileCILower[2], a.ProfileCIUpper[2]);
        Assert.InRange(a.Regression.Coefficients[2], a.BootstrapCILower[2], a.BootstrapCIUpper[2]);
        Assert.Equal(0.1, r.RelativePotencyResults.Single().RP, 1);
        Assert.Equal(9, a.DFFITS.Length);
    }
}
