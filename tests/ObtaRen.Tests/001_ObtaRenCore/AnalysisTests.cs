using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Transforms;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class AnalysisTests
{
    [Fact]
    public void Rsm_fit_of_noise_free_quadratic_recovers_its_coefficients()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(2), new FullFactorialOptions { ContinuousLevels = 3 }).Design;
        var y = Rows(d).Select(x => 5 + 2 * x[0] - 3 * x[1] + 1.5 * x[0] * x[1] - x[0] * x[0] + 0.5 * x[1] * x[1]).ToList();
        var fit = RsmAnalyzer.Fit(d, y, ModelSpec.Standard(d.Factors, RsmModelKind.Quadratic));
        // Standard order: intercept, A, B, AB, A², B².
        Assert.Equal(new[] { 5, 2, -3, 1.5, -1, 0.5 }, fit.Coefficients.Select(c => Math.Round(c.Estimate, 9)));
        Assert.Equal(5, fit.Predict([1, 1]), 9);   // 5 + 2 − 3 + 1.5 − 1 + 0.5
    }

    [Fact]
    public void Poisson_glm_recovers_log_linear_effects()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        // Mean 2 at A = −1 and 8 at A = +1, whatever B: log μ = ln 4 + ln 2·A.
        var y = Rows(d).Select(x => x[0] < 0 ? 2.0 : 8.0).ToList();
        var fit = GlmAnalyzer.Fit(d, y, ModelSpec.Standard(d.Factors, RsmModelKind.MainEffects), ResponseDistribution.Poisson);
        Assert.True(fit.Converged);
        // The intercept is the log of the geometric mean of 2 and 8, since √16 = 4.
        Assert.Equal(Math.Log(4), fit.Coefficients[0].Estimate, 6);
        Assert.Equal(Math.Log(2), fit.Coefficients[1].Estimate, 6);
        // B has no effect on the mean, so its log-scale coefficient is 0.
        Assert.Equal(0, fit.Coefficients[2].Estimate, 6);
    }

    [Fact]
    public void Lenth_pse_trims_the_active_contrast()
    {
        // s0 = 1.5·median(1,2,3,4,20) = 4.5; |c| < 11.25 keeps 1..4; PSE = 1.5·2.5 = 3.75.
        Assert.Equal(3.75, LenthPse.Compute([1, -2, 3, -4, 20]).Pse, 9);
    }

    [Fact]
    public void BoxCox_of_exponential_data_suggests_the_log()
    {
        // There are 21 points from −1 to +1 in steps of 0.1. Log y is linear in x up to a wobble
        // of 0.05, so λ near 0, the log, should fit best.
        var rows = Enumerable.Range(0, 21).Select(i => new[] { -1 + i / 10.0 }).ToList();
        var y = rows.Select(r => Math.Exp(1 + 0.8 * r[0] + 0.05 * Math.Sin(7 * r[0]))).ToList();
        var result = BoxCoxEstimator.Estimate(rows, y, ModelSpec.Standard(1, RsmModelKind.MainEffects));
        Assert.InRange(result.Lambda, -0.2, 0.2);
    }

    private sealed class Parabola : IResponsePredictor
    {
        /// <summary>
        /// The peak value 10 at x = 0.3 equals the upper bound, so the best desirability is 1.
        /// </summary>
        public double PredictNatural(IReadOnlyList<double> x) => 10 - 20 * (x[0] - 0.3) * (x[0] - 0.3);
    }

    [Fact]
    public void Desirability_optimum_of_a_parabola_is_its_vertex()
    {
        var response = new Response("Y", Goal.Maximize) { LowerBound = 0, UpperBound = 10 };
        var result = new DesirabilityOptimizer().Optimize([new DesirabilityResponse(new Parabola(), response)], Continuous(1));
        Assert.Equal(0.3, result.BestCoded[0], 3);
        Assert.Equal(1, result.OverallDesirability, 6);
    }
}
