using ObtaRen.Core.Augmentation;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class OptimalAndAugmentationTests
{
    [Fact]
    public void DOptimal_four_runs_for_interaction_model_is_the_2x2_factorial()
    {
        var factors = Continuous(2);
        // 4 runs for 4 parameters (1, A, B, AB) is saturated, and the D-optimum is the 2²
        // factorial. The fixed seed keeps the search reproducible.
        var r = new CoordinateExchangeDesignBuilder().Build(factors, ModelSpec.Standard(factors, RsmModelKind.TwoFactorInteraction),
            4, OptimalityCriterion.D, new OptimalDesignOptions { RandomStarts = 5, Seed = 1 });
        Assert.Equal(4, Rows(r.Design).Select(Key).Distinct().Count());
        Assert.All(Rows(r.Design), x => Assert.All(x, v => Assert.Equal(1, Math.Abs(v), 6)));
        Assert.Equal(100, r.DEfficiency, 3);
    }

    [Fact]
    public void SplitPlot_keeps_hard_to_change_factor_constant_within_whole_plots()
    {
        var factors = Continuous(3);
        // A is hard to change. 4 whole plots × 4 runs gives 16 runs.
        var r = SplitPlotDesignBuilder.Build(factors, [Changeability.HardToChange, Changeability.Easy, Changeability.Easy],
            ModelSpec.Standard(factors, RsmModelKind.MainEffects), new SplitPlotOptions { WholePlots = 4, RunsPerWholePlot = 4, RandomStarts = 3, Seed = 2 });
        Assert.Equal(16, r.Design.RunCount);
        // A must hold a single setting within each whole plot.
        foreach (var plot in Enumerable.Range(0, 16).GroupBy(i => r.WholePlot[i]))
            Assert.Single(plot.Select(i => r.Design.Coded[i, 0]).Distinct());
        Assert.Equal(4, Enumerable.Range(0, 16).Select(i => r.WholePlot[i]).Distinct().Count());
    }

    /// <summary>
    /// 2³⁻¹ = 4 runs with C = AB: resolution III.
    /// </summary>
    private static DesignMatrix HalfFraction() =>
        new FractionalFactorialGenerator().Generate(Continuous(3), ["C=A*B"]).Design;

    [Fact]
    public void FoldOver_reverses_all_signs_and_lifts_resolution_III_to_IV()
    {
        // 2⁵⁻² with D = AB, E = AC: resolution III.
        var seed = new FractionalFactorialGenerator().Generate(Continuous(5), ["D=A*B", "E=A*C"]).Design;
        // The sign-reversed copies follow the 8 original runs in order, and no centre points are
        // added, giving 16 runs.
        var r = FoldOverAugmenter.Augment(seed, new FoldOverOptions { Mode = FoldOverMode.AllFactors, CenterPoints = 0 });
        Assert.Equal(16, r.Design.RunCount);
        for (int i = 0; i < 8; i++)
            Assert.Equal(Row(seed, i).Select(v => -v), Row(r.Design, 8 + i));
        Assert.Equal(4, r.Aliases!.Resolution);
    }

    [Fact]
    public void Axial_augmentation_turns_a_factorial_into_a_rotatable_ccd()
    {
        var factorial = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        // α = √2 for two factors. 4 corners + 4 axial + 2 centres gives 10 runs. The axial points
        // at √2 lie outside ±1.
        var r = AxialAugmenter.Augment(factorial, new AxialAugmentationOptions { Placement = AxialPlacement.Rotatable, CenterPoints = 2 });
        Assert.Equal(Math.Sqrt(2), r.Alpha, 9);
        Assert.Equal(10, r.Augmentation.Design.RunCount);
        Assert.Equal(4, r.Augmentation.Design.RunKinds.Count(k => k == RunKind.Axial));
        Assert.True(r.LeavesFactorRanges);
    }

    [Fact]
    public void Optimal_augmentation_keeps_the_original_runs_and_adds_the_requested_count()
    {
        var seed = HalfFraction();
        var model = ModelSpec.Standard(seed.Factors, RsmModelKind.TwoFactorInteraction);
        var r = OptimalAugmenter.Augment(seed, model, new OptimalAugmentationOptions { AdditionalRuns = 4, Search = new OptimalDesignOptions { RandomStarts = 3, Seed = 1 } });
        Assert.Equal(8, r.Augmentation.Design.RunCount);
        // The original runs keep the first four positions unchanged.
        for (int i = 0; i < 4; i++) Assert.Equal(Row(seed, i), Row(r.Augmentation.Design, i));
        // 4 runs cannot estimate 7 parameters; 8 well-placed runs can.
        Assert.True(r.After.DEfficiency > r.Before.DEfficiency);
    }

    [Fact]
    public void LackOfFit_points_are_new_settings_inside_the_cube()
    {
        var existing = new List<double[]> { new[] { -1.0, -1 }, new[] { 1.0, -1 }, new[] { -1.0, 1 }, new[] { 1.0, 1 }, new[] { 0.0, 0 } };
        // The proposed points must be new settings with every coordinate in [−1, 1].
        var proposed = LackOfFitAugmenter.Propose(existing, Continuous(2), new LackOfFitOptions { AdditionalRuns = 3 });
        Assert.Equal(3, proposed.Count);
        var known = existing.Select(Key).ToHashSet();
        Assert.All(proposed, p => { Assert.DoesNotContain(Key(p), known); Assert.All(p, v => Assert.InRange(v, -1, 1)); });
    }
}
