using Dortetro.Analysis.LinearMixedModel;
using Dortetro.Analysis.LogisticRegression;
using Dortetro.Analysis.PoissonRegression;
using Dortetro.Analysis.Regression;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class RegressionModelTests
{
    private static List<XYTuple> Tuples(double[] x, double[] y)
        => x.Select((v, i) => new XYTuple(new[] { v }, y[i], "A")).ToList();

    [Fact]
    public void LinearRegression_SlopeInterceptAndF()
    {
        // x = 0..3, y = 1,3,2,5: slope = intercept = 1.1, SSE 2.7 (MSE 1.35), SSR 8.75 − 2.7 → F = 6.05/1.35.
        var p = new LinearRegressionParameter(TestPreferences.Service)
        {
            XYTuples = Tuples(new double[] { 0, 1, 2, 3 }, new double[] { 1, 3, 2, 5 }),
            Groups = new() { "A" },
            ExpandedXNames = new() { "x" },
            XNames = new() { "x" },
        };

        var g = new LinearRegressionManager().PerformLinearRegression(p).GroupResults[0];

        Assert.Equal(1.1, g.Regression!.Intercept, 8);
        Assert.Equal(1.1, g.Regression.Weights[0], 8);
        Assert.Equal(6.05 / 1.35, g.FStatistic, 6);
    }

    [Fact]
    public void PolynomialRegression_QuadraticRecoveredExactly()
    {
        // y = 1 − 2x + 3x² at x = −2..2.
        double[] x = { -2, -1, 0, 1, 2 };
        var p = new PolynomialRegressionParameter(TestPreferences.Service)
        {
            XYTuples = Tuples(x, x.Select(v => 1 - 2 * v + 3 * v * v).ToArray()),
            Groups = new() { "A" },
            Degree = 2,
        };

        var c = new PolynomialRegressionManager().PerformPolynomialRegression(p).GroupResults[0].Coefficients;

        Assert.Equal(new[] { 1.0, -2.0, 3.0 }, c.Select(v => Math.Round(v, 8)));
    }

    [Fact]
    public void LogisticRegression_BinaryPredictorGivesLogOddsRatio()
    {
        // x = 0: 2 of 6 events, x = 1: 4 of 6. MLE: β0 = ln(2/4), β1 = ln((4/2)/(2/4)) = ln 4.
        double[] x = { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1 };
        double[] y = { 1, 1, 0, 0, 0, 0, 1, 1, 1, 1, 0, 0 };
        var p = new LogisticRegressionParameter(TestPreferences.Service)
        {
            XYTuples = Tuples(x, y),
            XNames = new() { "x" },
            ExpandedXNames = new() { "x" },
        };

        var r = new LogisticRegressionManager().PerformLogisticRegression(p);

        Assert.Equal(Math.Log(0.5), r.Coefficients[0].Beta, 4);
        Assert.Equal(Math.Log(4), r.Coefficients[1].Beta, 4);
    }

    [Fact]
    public void PoissonRegression_BinaryPredictorGivesLogRateRatio()
    {
        // Mean count 3 at x = 0 and 6 at x = 1: β0 = ln 3, β1 = ln 2.
        var p = new PoissonRegressionParameter(TestPreferences.Service)
        {
            XYTuples = Tuples(new double[] { 0, 0, 0, 1, 1, 1 }, new double[] { 2, 3, 4, 6, 6, 6 }),
            XNames = new() { "x" },
            ExpandedXNames = new() { "x" },
        };

        var r = new PoissonRegressionManager().PerformPoissonRegression(p);

        Assert.Equal(Math.Log(3), r.Coefficients[0].Beta, 5);
        Assert.Equal(Math.Log(2), r.Coefficients[1].Beta, 5);
    }

    [Fact]
    public void PoissonRegression_StrongEffectHasFullPower()
    {
        // Mean count 5 at x = 0 and 100 at x = 1 (six rows each): LR χ² ≈ 630 on 1 df, so power ≈ 1.
        var p = new PoissonRegressionParameter(TestPreferences.Service)
        {
            XYTuples = Tuples(new double[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1 }, new double[] { 4, 5, 6, 5, 4, 6, 95, 100, 105, 98, 102, 100 }),
            XNames = new() { "x" },
            ExpandedXNames = new() { "x" },
        };

        var r = new PoissonRegressionManager().PerformPoissonRegression(p);

        Assert.True(r.PostHocPower > 0.99);
    }

    [Fact]
    public void LinearMixedModel_RandomInterceptVarianceComponents()
    {
        // Three subjects (1,3), (4,6), (8,10): MSW = 6/3 = 2, MSB = 2·[(2−16/3)² + (5−16/3)² + (9−16/3)²]/2 = 74/3;
        // balanced REML equals the ANOVA estimators σe² = MSW = 2, σu² = (MSB − MSW)/2 = 34/3.
        var p = new LmmParameter
        {
            NumericVector = new double[] { 1, 3, 4, 6, 8, 10 },
            RandomEffectColumnNames = new() { "subject" },
            RandomEffectData = new() { new[] { "s1", "s1", "s2", "s2", "s3", "s3" } },
        };

        var r = new LmmManager().PerformLmm(p);

        Assert.Equal(2.0, r.ResidualVariance, 2);
        Assert.Equal(34.0 / 3, r.RandomEffects[0].Variance, 2);
    }

    [Fact]
    public void LinearMixedModel_MmrmRankDeficientDesignFails()
    {
        // A dose column of 1 on every row duplicates the intercept, so XᵀR⁻¹X is singular and
        // there is no MMRM fit to report.
        var p = new LmmParameter
        {
            NumericVector = new double[] { 1, 2, 4, 3, 5, 4, 2, 6 },
            FixedEffectColumnNames = new() { "visit", "dose" },
            FixedEffectIsCategorical = new() { true, false },
            FixedEffectCatData = new() { new[] { "v1", "v2", "v1", "v2", "v1", "v2", "v1", "v2" } },
            FixedEffectNumData = new() { new double[] { 1, 1, 1, 1, 1, 1, 1, 1 } },
            RandomEffectColumnNames = new() { "subject" },
            RandomEffectData = new() { new[] { "s1", "s1", "s2", "s2", "s3", "s3", "s4", "s4" } },
            CovarianceStructure = "CS",
            RepeatedMeasuresFactor = "visit",
        };

        Assert.Throws<Dortetro.Analysis.AnalysisValidationException>(() => new LmmManager().PerformLmm(p));
    }
}
