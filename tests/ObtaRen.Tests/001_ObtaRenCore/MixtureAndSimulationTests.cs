using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class MixtureAndSimulationTests
{
    /// <summary>
    /// Predicts the first input unchanged, so the response equals the first component or factor.
    /// </summary>
    private sealed class First : IResponsePredictor
    {
        public double PredictNatural(IReadOnlyList<double> x) => x[0];
    }

    [Fact]
    public void Linear_mixture_test_has_components_minus_one_df()
    {
        var options = new SimplexLatticeOptions { Augmentation = new MixtureAugmentationOptions { AxialCheckBlends = false } };
        var d = new SimplexLatticeGenerator().Generate(Components(3), options).Design;
        Assert.Equal(7, d.RunCount);   // 6 lattice blends + the centroid
        var rows = Rows(d).ToList();
        // The 0.3 shift applies only to run 6, the centroid. This leaves a nonzero residual for
        // the one error df that remains after 6 quadratic terms are fitted to 7 runs.
        double[] y = [.. rows.Select((x, i) => 10 * x[0] + 6 * x[1] + 2 * x[2] + 8 * x[0] * x[1] + (i == 6 ? 0.3 : 0))];
        var model = MixtureModelSpec.Build(3, MixtureModel.Quadratic);
        var fit = RsmAnalyzer.Fit(rows, y, model, ["X1", "X2", "X3"]);
        var test = MixtureAnova.LinearMixture(fit, rows, y, model, ["X1", "X2", "X3"]);
        Assert.NotNull(test);
        // Comparing the three linear blending terms uses q − 1 = 2 degrees of freedom.
        Assert.Equal(2, test.Df);
        Assert.True(test.FStatistic > 0);
    }

    [Fact]
    public void Mixture_optimum_of_the_first_component_is_its_vertex()
    {
        var response = new Response("Y", Goal.Maximize) { LowerBound = 0, UpperBound = 1 };
        // Maximizing y = x₁ on the simplex drives x₁ to 1, the pure-component vertex. The blend
        // must still sum to 1.
        var result = new MixtureDesirabilityOptimizer().Optimize([new DesirabilityResponse(new First(), response)],
            [.. Components(3).Cast<MixtureComponent>()]);
        Assert.Equal(1, result.BestCoded[0], 3);
        Assert.Equal(1, result.BestCoded.Sum(), 9);
    }

    [Fact]
    public void Overlay_slice_marks_where_the_response_meets_its_bounds()
    {
        var response = new Response("Y", Goal.Maximize) { LowerBound = 0, UpperBound = 1 };
        var slice = OverlaySlice.Compute([new DesirabilityResponse(new First(), response)], Continuous(2), 0, 1, [0, 0], resolution: 41);
        // A ≥ 0 holds on 21 of the 41 grid columns, for every one of the 41 rows.
        Assert.Equal(21 * 41, slice.Feasible.Cast<bool>().Count(f => f));
    }

    [Fact]
    public void Noise_free_simulation_returns_the_true_model()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        // Coefficients are in the order intercept, A, B. A noise SD of 0 makes the simulated data
        // exact.
        var truth = new PolynomialModel(ModelSpec.Standard(2, RsmModelKind.MainEffects), [5, 2, -1]);
        var data = ResponseSimulator.Simulate(d, [new SimulatedResponseSpec("Y", truth, 0)], seed: 1);
        for (int r = 0; r < d.RunCount; r++)
            Assert.Equal(5 + 2 * d.Coded[r, 0] - d.Coded[r, 1], data.Values[r, 0], 9);
    }

    [Fact]
    public void Grid_simulation_of_an_exact_fit_gives_each_corner_its_model_value()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        var fit = RsmAnalyzer.Fit(d, [.. Rows(d).Select(x => 5 + 2 * x[0] - 3 * x[1])], ModelSpec.Standard(2, RsmModelKind.MainEffects));
        var responses = new[] { new FittedResponse(fit, new Response("Y", Goal.Maximize), ResidualSd: 0) };
        var grid = MonteCarloSimulator.GridSimulate(responses,
            [new GridFactor("A", [-1, 1], 0, InputDistribution.Normal), new GridFactor("B", [1], 0, InputDistribution.Normal)],
            drawsPerCell: 50, seed: 3);
        // No input spread and no residual noise: y = 5 + 2A - 3B, so 0 at A = -1 and 4 at A = +1.
        Assert.Equal([0.0, 4.0], grid.Cells.OrderBy(c => c.LevelsCoded[0]).Select(c => Math.Round(c.Responses[0].Mean, 9)));
        // No input spread and no residual SD: all 50 draws in a cell are equal.
        Assert.All(grid.Cells, c => Assert.Equal(0, c.Responses[0].Sd, 9));
    }

    [Fact]
    public void Mixture_trace_of_a_linear_blend_spans_the_component_effects()
    {
        var components = Components(3);
        // With no augmentation, only the 6 lattice blends remain for the 3-term linear model.
        var none = new SimplexLatticeOptions { Augmentation = null };
        var rows = Rows(new SimplexLatticeGenerator().Generate(components, none).Design).ToList();
        double[] y = [.. rows.Select(x => 10 * x[0] + 6 * x[1] + 2 * x[2])];
        var fit = RsmAnalyzer.Fit(rows, y, MixtureModelSpec.Build(3, MixtureModel.Linear), ["X1", "X2", "X3"]);
        var plot = MixtureTraceBuilder.Build(fit, components, MixtureTraceBuilder.Centroid(components));
        // Piepel direction from the centroid: moving X1 to t leaves (1 − t)/2 to X2 and X3, so
        // y = 10t + 4(1 − t) spans 6 over t in [0, 1]; X3 likewise (8 − 6t); X2 gives 6 throughout.
        var spans = MixtureTraceBuilder.EffectSpans(plot).ToDictionary(s => s.Component, s => s.Span);
        Assert.Equal(6, spans["X1"], 6);
        Assert.Equal(6, spans["X3"], 6);
        Assert.Equal(0, spans["X2"], 6);
    }
}
