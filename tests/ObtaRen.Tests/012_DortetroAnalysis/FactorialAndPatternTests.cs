using Dortetro.Analysis.AlignedRankTransform;
using Dortetro.Analysis.MultinomialRegression;
using Dortetro.Analysis.Regression;
using Dortetro.Analysis.Scagnostics.Engine;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class FactorialAndPatternTests
{
    [Fact]
    public void MultinomialRegression_BinaryPredictorGivesLogRelativeRiskRatio()
    {
        // x = 0: A, A, B, C; x = 1: A, B, B, C, C. Reference A: for B, β0 = ln(1/2) and
        // β1 = ln((2/1)/(1/2)) = ln 4; for C the same.
        string[] y = { "A", "A", "B", "C", "A", "B", "B", "C", "C" };
        double[] x = { 0, 0, 0, 0, 1, 1, 1, 1, 1 };
        var p = new MultinomialRegressionParameter(TestPreferences.Service)
        {
            YCategories = y.ToList(),
            XYTuples = x.Select(v => new XYTuple(new[] { v }, 0, "All")).ToList(),
            ExpandedXNames = new() { "x" },
        };

        var r = new MultinomialRegressionManager().PerformMultinomialRegression(p);

        var b = r.CoeffGroups.Single(g => g.CategoryName == "B").Coefficients;
        Assert.Equal(Math.Log(0.5), b.Single(c => c.Name == "(Intercept)").Beta, 3);
        Assert.Equal(Math.Log(4), b.Single(c => c.Name == "x").Beta, 3);
    }

    [Fact]
    public void ArtAnova_RankedMainEffectOfAPureShift()
    {
        // Cell means 1.25, 2.25 (a1) and 11.25, 12.25 (a2); residuals ±0.25. Aligned for A
        // (residual + A effect ∓5): a1 → −5.25, −4.75 twice (mid-ranks 1.5, 3.5), a2 → ranks 5.5, 7.5.
        // Rank ANOVA: SS_A = 8·2² = 32, SS_error = 4 cells · 2 = 8 on 4 df → F = 32 / 2 = 16.
        var p = new ArtAnovaParameter
        {
            NumericVector = new double[] { 1, 2, 1.5, 2.5, 11, 12, 11.5, 12.5 },
            FactorColumnNames = new() { "A", "B" },
            FactorData = new()
            {
                new[] { "a1", "a1", "a1", "a1", "a2", "a2", "a2", "a2" },
                new[] { "b1", "b2", "b1", "b2", "b1", "b2", "b1", "b2" },
            },
        };

        var r = new ArtAnovaManager().PerformArtAnova(p);

        var a = r.Effects.Single(e => e.FactorIndices.SequenceEqual(new[] { 0 }));
        Assert.Equal(16.0, a.F, 8);
    }

    [Fact]
    public void Scagnostics_StraightLineIsMonotonic()
    {
        var xs = Enumerable.Range(0, 50).Select(i => (double)i).ToArray();

        var r = ScagnosticsEngine.Compute(xs, xs.Select(v => 3 * v + 1).ToArray());

        Assert.NotNull(r);
        Assert.Equal(1.0, r!.Scores.Monotonic, 6);
    }
}
