using System.Text.Json.Nodes;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Plots;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class MoreAnalysisTests
{
    private static (ObtaRen.Core.Design.DesignMatrix Design, RsmModelFit Fit) LinearFit()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(2), new FullFactorialOptions { ContinuousLevels = 3 }).Design;
        // y = 5 + 2A − B plus a small disturbance orthogonal to both effects.
        double[] y = [.. Rows(d).Select(x => 5 + 2 * x[0] - x[1] + 0.1 * (x[0] * x[0] - 2.0 / 3))];
        return (d, RsmAnalyzer.Fit(d, y, ModelSpec.Standard(d.Factors, RsmModelKind.MainEffects)));
    }

    [Fact]
    public void Propagation_of_error_is_slope_times_input_spread()
    {
        var (d, fit) = LinearFit();
        var poe = new PropagationOfError(fit, d.Factors, [new FactorVariation("A", 0, 0.1, InputDistribution.Normal)], 0);
        // Only A varies: |∂y/∂A| · σ_A = 2 · 0.1.
        Assert.Equal(0.2, poe.At([0.3, -0.5]), 6);
    }

    [Fact]
    public void Confirmation_run_at_the_prediction_confirms_the_model()
    {
        var (_, fit) = LinearFit();
        double predicted = fit.Predict([0.5, 0.5]);
        var result = ConfirmationAnalyzer.Analyze(fit, [new ConfirmationRun([0.5, 0.5], predicted)]);
        var run = Assert.Single(result.Runs);
        Assert.Equal(0, run.Residual, 9);
        Assert.True(run.WithinInterval);
        Assert.True(result.ModelConfirmed);
        var far = ConfirmationAnalyzer.Analyze(fit, [new ConfirmationRun([0.5, 0.5], predicted + 50)]);
        Assert.False(far.ModelConfirmed);
    }

    [Fact]
    public void Pareto_chart_spec_lists_every_effect()
    {
        var (_, fit) = LinearFit();
        string json = ParetoSpecBuilder.BuildJson(ParetoPlotBuilder.FromFit(fit, "Y"));
        var spec = JsonNode.Parse(json)!;
        Assert.Contains(spec["data"]!.AsArray(), trace => trace!["y"]?.AsArray().Count == 2);
        // Without residual df the builder falls back to Lenth, and the axis says so.
        var lenth = JsonNode.Parse(ParetoSpecBuilder.BuildJson(ParetoPlotBuilder.Build(EffectEstimates.FromFit(fit), 0, "Y")))!;
        Assert.Equal("|t| nach Lenth", (string?)lenth["layout"]!["yaxis"]!["title"]!["text"]);
    }

    [Fact]
    public void Mixed_model_recovers_the_fixed_effect_and_a_block_variance()
    {
        var one = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        var design = CoreTestData.Matrix(Continuous(2), [.. Enumerable.Repeat(Rows(one), 4).SelectMany(r => r)]);
        double[] block = [-1, 0.5, 1.5, -1];
        // Within each block the disturbance follows the AB contrast, so A's estimate stays 2.
        double[] y = [.. Rows(design).Select((x, i) => 10 + 2 * x[0] + block[i / 4] + 0.1 * (i / 4 + 1) * x[0] * x[1])];
        var fit = MixedModelAnalyzer.FitReml(design, y, ModelSpec.Standard(2, RsmModelKind.MainEffects),
            [new RandomEffectSpec("Block", [.. Enumerable.Range(0, 16).Select(i => i / 4)])]);
        Assert.Equal(2, fit.Fit.Coefficients[1].Estimate, 6);
        Assert.True(fit.VarianceComponents[0].Estimate > fit.ResidualVariance);
        // The residuals already hold the block predictions, so only σ²_e is left to scale them.
        var d = fit.Fit.Diagnostics;
        Assert.Equal(d.Residuals[0] / Math.Sqrt(fit.ResidualVariance * (1 - d.Leverage[0])), d.StandardizedResiduals[0], 9);
    }

    [Fact]
    public void Robust_analysis_ranks_the_factor_that_moves_the_sn_ratio_first()
    {
        var inner = new TaguchiGenerator().Generate(Continuous(3)).Design;
        // Outer-array replicates: A shifts the level, so A dominates larger-is-better S/N.
        IReadOnlyList<double>[] responses = [.. Rows(inner).Select(x => (IReadOnlyList<double>)[10 + 5 * x[0], 11 + 5 * x[0]])];
        var analysis = RobustParameterAnalyzer.Analyze(inner, responses, new RobustParameterAnalysisOptions { Objective = SnrObjective.LargerIsBetter });
        Assert.Equal("A", analysis.ResponseTables.Single(t => t.SnRank == 1).Factor.Name);
    }

    private sealed class Line : IResponsePredictor
    {
        public double PredictNatural(IReadOnlyList<double> x) => 5 + 2 * x[0];
    }

    [Fact]
    public void Ramps_show_the_setting_and_its_desirability()
    {
        var response = new Response("Y", Goal.Maximize) { LowerBound = 3, UpperBound = 7 };
        var profiler = new DesirabilityProfiler([new DesirabilityResponse(new Line(), response)], [new ContinuousFactor("T", 20, 80)]);
        profiler.SetFactor(0, 0.5);
        var ramps = profiler.Ramps();
        // Coded 0.5 is 50 + 0.5·30 = 65; y = 5 + 2·0.5 = 6, d = (6 − 3) / (7 − 3) = 0.75.
        Assert.Equal(65, ramps.Rows[0].Value, 9);
        Assert.Equal(6, ramps.Rows[1].Value, 9);
        Assert.Equal(0.75, ramps.Rows[1].Desirability, 9);
        Assert.Equal(0.75, ramps.OverallDesirability, 9);
    }

    [Fact]
    public void Optimum_confidence_brackets_the_glm_prediction()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        var fit = GlmAnalyzer.Fit(d, [.. Rows(d).Select(x => x[0] < 0 ? 2.0 : 8.0)], ModelSpec.Standard(2, RsmModelKind.MainEffects), ResponseDistribution.Poisson);
        var response = new Response("Count", Goal.Maximize) { LowerBound = 0, UpperBound = 10 };
        var rows = OptimumConfidence.AtPoint(
            [new DesirabilityResponse(new GlmResponsePredictor(fit), response), new DesirabilityResponse(new Line(), response)], [0.0, 0.0]);
        // log μ = ln 4 + ln 2·A: μ(0) = 4, the geometric mean of 2 and 8.
        Assert.Equal(4, rows[0].Fit, 6);
        Assert.InRange(4, rows[0].CiLower, rows[0].CiUpper);
        Assert.True(rows[0].CiLower < rows[0].CiUpper);
        // A predictor without intervals gives the fit alone.
        Assert.Equal(5, rows[1].Fit, 9);
        Assert.True(double.IsNaN(rows[1].CiLower));
    }
}
