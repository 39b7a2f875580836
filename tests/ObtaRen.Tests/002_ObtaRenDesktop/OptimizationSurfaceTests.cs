using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dortetro.Output.Blocks;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Licensing;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>What the optimization offers beside the optimum: goals and weights, plots, Pareto front, robust optimum, sensitivity, ramps, mixture trace, PoE.</summary>
[Collection("Loc")]
public class OptimizationSurfaceTests
{
    /// <summary>
    /// The 2² with Y1 = 17 + 5A + 3B (+AB) and Y2 = 24 − 5A − B, both to be maximized: they pull A
    /// apart. Bounds are the observed ranges 10..26 and 18..30.
    /// </summary>
    private static DesignBuilderViewModel TwoGoals()
    {
        var vm = AnalysisTests.TwoSquared([[10, 30], [18, 20], [14, 28], [26, 18]],
            [new ResponseSpec("Y1", "Maximize"), new ResponseSpec("Y2", "Maximize")]);
        vm.SelectedTransform = TransformChoice.None;
        vm.EvaluateCommand.Execute(null);
        return vm;
    }

    [Fact]
    public void ImportanceSetInTheGoalRow_MovesTheOptimum()
    {
        // At B = +1 the overall desirability is ∝ (10 + 5A)^w1 (5 − 5A)^w2: equal weights peak at
        // A = −0.5, importance 5 on Y1 at A = +0.5.
        var vm = TwoGoals();
        vm.OptimizeCommand.Execute(null);
        Assert.Equal(-0.5, vm.Profiler!.Current[0], 2);

        vm.Responses[0].Importance = 5;
        vm.OptimizeCommand.Execute(null);
        Assert.Equal(0.5, vm.Profiler!.Current[0], 2);
        Assert.Equal(1.0, vm.Profiler.Current[1], 2);
    }

    [Fact]
    public void DesirabilityPlots_PeakAtTheOptimum()
    {
        // Y = 17 + 5A + 3B maximized on 10..26: d = 0.9375 at A = B = +1, 5/16 at A = −1, B = +1.
        var vm = AnalysisTests.EvaluatedTwoSquared();
        vm.OptimizeCommand.Execute(null);

        Assert.Equal(new[] { Loc.T("Opt.OverallD"), "Y" }, vm.DesirabilityTraces!.Select(t => t.Name));
        var overall = vm.DesirabilityTraces![0];
        Assert.Equal(0.9375, overall.Surface!.Cast<double>().Max(), 9);
        Assert.Equal(0.9375, overall.Surface[40, 40], 9);
        var optimum = Assert.Single(overall.OptimumPoint!);
        Assert.Equal((1.0, 1.0), (optimum.X, optimum.Y));
        Assert.Equal(0.3125, overall.D[0], 9);
        Assert.Equal(0.9375, overall.OptimumY, 9);
    }

    [Fact]
    public void ParetoRows_AreNonDominated_AndPickingOneMovesTheSettings()
    {
        var vm = TwoGoals();
        vm.ComputeParetoCommand.Execute(null);

        Assert.True(vm.HasPareto);
        var rows = vm.ParetoRows!;
        Assert.True(rows.Count > 1);
        foreach (var a in rows)
            foreach (var b in rows)
                Assert.False(ParetoFrontier.Dominates(
                    [a.Solution.PredictedResponses["Y1"], a.Solution.PredictedResponses["Y2"]],
                    [b.Solution.PredictedResponses["Y1"], b.Solution.PredictedResponses["Y2"]]));
        Assert.Equal(rows.Select(r => r.Solution.OverallDesirability).OrderByDescending(d => d), rows.Select(r => r.Solution.OverallDesirability));

        var picked = rows[^1];
        vm.SelectedParetoRow = picked;
        Assert.Equal(picked.Solution.Coded, vm.Profiler!.Current);
        Assert.Equal(picked.Solution.PredictedResponses["Y2"], vm.Ramps!.Rows.Single(r => r.Name == "Y2").Value, 9);
    }

    [Fact]
    public void RobustOptimum_KeepsThePropagatedSpreadLower()
    {
        // Y = 17 + 5A + 3B + AB: its slopes (5 + B, 3 + A) and so its spread under σ are largest at
        // the nominal optimum A = B = +1 (σ·√52), smallest at A = B = −1 (σ·√20).
        var vm = AnalysisTests.TwoSquared([[10], [18], [14], [26]], model: "TwoFactorInteraction");
        vm.SelectedTransform = TransformChoice.None;
        vm.EvaluateCommand.Execute(null);
        vm.RobustOptimize = true;
        vm.RobustOptSpread = 0.2;
        vm.OptimizeCommand.Execute(null);

        Assert.True(vm.HasRobustResult);
        var table = vm.RobustDocument!.Blocks.OfType<GroupBlock>().Single().Children.OfType<TableBlock>().Single();
        int poe = table.Columns[0].Values.Select(v => v.ToString()).ToList().IndexOf("PoE(Y)");
        double Value(int column) => double.Parse(table.Columns[column].Values[poe].ToString(), CultureInfo.CurrentCulture);
        Assert.Equal(0.2 * Math.Sqrt(52), Value(1), 3);
        Assert.True(Value(2) < Value(1));
    }

    [Fact]
    public void SensitivityAndRamps_OfTheOptimum()
    {
        // d = (10 + 5A)/16 at B = +1 stays at 90 % of 0.9375 down to A = 0.7 (natural 8.5), and
        // d = (12 + 3B)/16 at A = +1 down to B = 0.5 (natural 1.75); the 41-point sweep may stop a step short.
        var vm = AnalysisTests.EvaluatedTwoSquared();
        vm.OptimizeCommand.Execute(null);

        Assert.True(vm.HasSensitivity);
        string N(double v) => v.ToString("0.####", CultureInfo.CurrentCulture);
        Assert.True(vm.SensitivityText.Contains($"A: {N(8.5)} … 10") || vm.SensitivityText.Contains($"A: {N(8.75)} … 10"), vm.SensitivityText);
        Assert.True(vm.SensitivityText.Contains($"B: {N(1.75)} … 2") || vm.SensitivityText.Contains($"B: {N(1.8)} … 2"), vm.SensitivityText);

        var ramps = vm.Ramps!;
        Assert.Equal(new[] { "A", "B", "Y" }, ramps.Rows.Select(r => r.Name));
        Assert.Equal(25.0, ramps.Rows[2].Value, 6);
        Assert.Equal(0.9375, ramps.OverallDesirability, 6);

        // A dragged to the left end: y = 17 − 5 + 3 = 15, d = 5/16, and the settings follow.
        vm.RampsFactorChangedCommand.Execute(new ProfilerFactorChange(0, -1));
        Assert.Equal(15.0, vm.Ramps!.Rows[2].Value, 6);
        Assert.Equal(0.3125, vm.Ramps.OverallDesirability, 6);
        Assert.Equal(-1.0, vm.Profiler!.Current[0], 9);
    }

    [Fact]
    public void MixtureTrace_RanksTheComponents_AndTheDirectionChangesIt()
    {
        // y = 10A + 20B + 30C with A ≥ 0.1, traced from the blend (0.4, 0.3, 0.3). Raising B, the
        // others give up mass by their headroom above their lower bounds (Piepel: 0.3 each, so
        // y stays flat) or by their shares (Cox: 4:3, so y rises by 20 − 130/7 per unit of B).
        Loc.Instance.Language = AppLanguage.En;
        LicenseManager.ResetForTests();
        double[][] blends = [[1, 0, 0], [0.1, 0.9, 0], [0.1, 0, 0.9], [0.55, 0.45, 0], [0.55, 0, 0.45], [0.1, 0.45, 0.45], [0.4, 0.3, 0.3]];
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        vm.LoadProjectJson(DoeProjectSerializer.Save(new DoeProject(
            DoeProjectSerializer.CurrentVersion,
            [new FactorSpec("A", "Mixture", 0.1, 1), new FactorSpec("B", "Mixture", 0, 0.9), new FactorSpec("C", "Mixture", 0, 0.9)],
            [new ResponseSpec("Y", "Maximize")],
            new DesignConfig("SimplexCentroid", "Rsm", "MainEffects", "", "Linear", 2, "Circumscribed", 0, 2, "", 0, 0, 0, "DOptimal", 0),
            DesignCoded: blends,
            SimulatedResponseNames: ["Y"],
            SimulatedValues: blends.Select(b => new double?[] { 10 * b[0] + 20 * b[1] + 30 * b[2] }).ToArray(),
            ProjectId: "p1")), null);
        vm.SelectedTransform = TransformChoice.None;
        vm.EvaluateCommand.Execute(null);

        var response = Assert.Single(vm.AnalysisResponses);
        Assert.True(response.HasMixtureTrace);
        double Span(string component) => double.Parse(response.TraceRanking.Single(r => r.Component == component).Span, CultureInfo.InvariantCulture);
        Assert.Equal(0, Span("B"), 6);
        Assert.Equal("B", response.TraceRanking[^1].Component);

        vm.TraceDirection = MixtureDirection.Cox;
        var trace = response.MixtureTraceSeries!.Single(s => s.Label == "B");
        int reference = Array.IndexOf(trace.X, 0.0);
        Assert.Equal(20 - 130.0 / 7, (trace.Y[^1] - trace.Y[reference]) / trace.X[^1], 6);
        Assert.True(Span("B") > 0);
    }

    [Fact]
    public void Poe_AtTheCurrentSettings_PropagatesTheFactorSpread()
    {
        // s = 2 (SS 4 on 1 df) and slope 5 of A with σ = 0.1: √(4 + 0.25) = 2.0616.
        var vm = AnalysisTests.TwoSquared([[10], [18], [14], [26]]);
        vm.SelectedTransform = TransformChoice.None;
        vm.EvaluateCommand.Execute(null);
        vm.SimulatorRows.Single(r => r.Name == "A").Spread = 0.1;

        var response = Assert.Single(vm.AnalysisResponses);
        Assert.True(response.HasInputVariation);
        Assert.Equal(Math.Sqrt(4.25).ToString("0.####", CultureInfo.CurrentCulture), response.PoeAtCurrent);
        Assert.Equal(Math.Sqrt(4.25), response.PoeSurface![0, 0], 6);
        Assert.NotNull(response.PoeSpecJson);
    }

    [AvaloniaFact]
    public void OptimizeButton_ShowsTheRampsPlotsAndPoeCards_InTheOptimizationTab()
    {
        var vm = AnalysisTests.TwoSquared([[10], [18], [14], [26]]);
        vm.SelectedTransform = TransformChoice.None;
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.EvaluateCommand.Execute(null);
        vm.SimulatorRows.Single(r => r.Name == "A").Spread = 0.1;
        Dispatcher.UIThread.RunJobs();

        var goalRow = window.GetVisualDescendants().OfType<NumericUpDown>().Where(n => n.IsEffectivelyVisible).ToList();
        Assert.Contains(goalRow, n => n.Value == 1m);
        var optimize = window.FindControl<Button>("OptimizeButton")!;
        optimize.Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();
        for (int i = 0; i < 3; i++) { Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick(); Dispatcher.UIThread.RunJobs(); }

        Assert.True(window.FindControl<TabItem>("OptimizationTab")!.IsSelected);
        Assert.Equal(vm.Ramps, window.FindControl<RampsControl>("OptimumRamps")!.Solution);
        var contours = window.GetVisualDescendants().OfType<ContourControl>().Where(c => c.IsEffectivelyVisible).ToList();
        // The overall and Y's desirability, and Y's spread in its PoE card.
        Assert.Equal(3, contours.Count);
        Assert.Contains(contours, c => ReferenceEquals(c.Surface, vm.AnalysisResponses[0].PoeSurface));
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<PlotlySpecView>(), p => p.IsEffectivelyVisible);
        vm.IsDirty = false; // no unsaved-changes dialog on close
        window.Close();
    }
}
