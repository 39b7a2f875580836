using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dortetro.Analysis;
using Dortetro.Output.Blocks;
using ObtaRen.Core.Augmentation;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Licensing;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The design-evaluation jobs: evaluation, strategy comparison and variants, power curves, augmentation and run order.</summary>
[Collection("Loc")]
public class DesignEvaluationTests
{
    /// <summary>A generated 2³ full factorial in A, B, C (main-effects model), with Y = 10 … 17 typed into its eight runs.</summary>
    private static DesignBuilderViewModel Generated2Cubed()
    {
        // The language and licence are process-wide. Tests in the "Loc" collection run one after
        // another, so each run pins the language and clears any override left behind.
        Loc.Instance.Language = AppLanguage.En;
        LicenseManager.ResetForTests();
        var vm = DesignGenerationKindsTests.Vm("FullFactorial",
            new FactorSpec("A", "Continuous", 0, 10), new FactorSpec("B", "Continuous", 1, 2), new FactorSpec("C", "Continuous", 20, 80));
        vm.GenerateCommand.Execute(null);
        // Column 0 is the run number and columns 1 to 3 are A, B and C, so column 4 is Y.
        for (int i = 0; i < 8; i++) vm.DesignRows[i].Cells[4] = 10.0 + i;
        return vm;
    }

    [Fact]
    public void EvaluateDesign_Of2Cubed_IsOrthogonal_WithThePowerOfEachTerm()
    {
        // X'X = 8·I: every VIF is 1, the terms are uncorrelated, and each term's test is F(1, 8 − 4)
        // with non-centrality SNR² / (1/8) = 4 · 8 = 32 at the default signal/noise 2.
        var vm = Generated2Cubed();
        vm.EvaluateDesignCommand.Execute(null);

        Assert.Equal(new[] { "A", "B", "C" }, vm.EvaluationCorrelationLabels);
        Assert.Equal(0.0, vm.EvaluationCorrelation[0, 1], 12);
        var table = vm.EvaluationDocument.Blocks.OfType<GroupBlock>().Single().Children.OfType<TableBlock>().Single();
        Assert.Equal(new[] { "1", "1", "1" }, table.Columns[1].Values.Select(v => v.ToString()));
        // The expected power is formatted the way the table shows it: three decimals, invariant
        // culture.
        string power = StatisticalUtils.FTestPower(1, 4, 32.0, 0.05).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        Assert.All(table.Columns[3].Values, v => Assert.Equal(power, v.ToString()));
    }

    [AvaloniaFact]
    public void CompareStrategies_ListsTheVariants_AndApplyInTheWindow_TakesOne()
    {
        // For 3 factors with 3 centre points: the 2³ scores D = 100 %; the CCD has 8 + 6 + 3 runs.
        var vm = Generated2Cubed();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.CompareStrategiesCommand.Execute(null);
        // Running the dispatcher's jobs builds the variant rows, so their buttons exist before the
        // search.
        Dispatcher.UIThread.RunJobs();

        // The full-factorial variant is matched by the start of its label only.
        var full = vm.StrategyScreeningVariants!.First(v => v.Label.StartsWith(Loc.T("Strategy.Design.Full")));
        Assert.Equal(100.0, full.DEfficiency, 6);
        var ccd = vm.StrategyRsmVariants!.First(v => v.Label == Loc.T("Strategy.Design.Ccd"));
        var apply = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsEffectivelyVisible && b.DataContext == ccd && Equals(b.Content, Loc.T("Eval.Variant.Apply")));
        apply.Command!.Execute(apply.CommandParameter);

        Assert.Equal(17, vm.DesignRows.Count);
        // The summary's arguments are the kind, the run count and the factor count.
        Assert.Equal(string.Format(Loc.T("Msg.DesignSummary"), "CentralComposite", 17, 3), vm.Summary);
        vm.IsDirty = false; // closing an unsaved project would ask first
        window.Close();
    }

    [Fact]
    public void PowerCurves_ByReplicates_AndByEffectSize_FollowTheNoncentralF()
    {
        // A main effect of the 2³ has c = 1/8: at N runs its test is F(1, N − 4) with λ = δ² · N.
        var vm = Generated2Cubed();
        vm.PowerDelta = 0.5;
        vm.PowerMaxReplicates = 3;
        vm.ComputePowerCommand.Execute(null);
        var a = vm.PowerSeries.Single(s => s.Label == "A");
        // One replicate is 8 runs and three replicates are 24.
        Assert.Equal((8.0, 24.0), (a.X[0], a.X[^1]));
        // At 24 runs the test is F(1, 24 − 4 = 20), with λ = 0.5² · 24 = 6.
        Assert.Equal(StatisticalUtils.FTestPower(1, 20, 0.25 * 24, 0.05), a.Y[^1], 12);
        Assert.False(vm.PowerCurveSaturated);

        vm.PowerByEffectSize = true;
        vm.ComputePowerCommand.Execute(null);
        a = vm.PowerSeries.Single(s => s.Label == "A");
        Assert.Equal(0.5, a.X[^1]);
        // By effect size, the last point is δ = 0.5 on the design's own 8 runs: F(1, 4) with λ =
        // 0.25 · 8 = 2.
        Assert.Equal(StatisticalUtils.FTestPower(1, 4, 0.25 * 8, 0.05), a.Y[^1], 12);

        // At δ = 5 every term has power ≥ 0.99 on the design itself: the curves end at its 8 runs.
        vm.PowerByEffectSize = false;
        vm.PowerDelta = 5;
        vm.ComputePowerCommand.Execute(null);
        Assert.True(vm.PowerCurveSaturated);
        Assert.Equal(8.0, vm.PowerSeries.Single(s => s.Label == "A").X.Single());
    }

    [Theory]
    [InlineData(AugmentationKind.FoldOver, 16)]
    [InlineData(AugmentationKind.Axial, 15)]
    [InlineData(AugmentationKind.Optimal, 12)]
    public void Augment_2Cubed_AppendsTheRuns_MarkedAndWithoutResponses(AugmentationKind kind, int runs)
    {
        // Fold-over: the 8 mirrored corners; axial: 2 · 3 star points and 1 centre point; optimal: 4 runs.
        var vm = Generated2Cubed();
        vm.AugmentKind = kind;
        vm.AugmentOptimalRuns = 4;
        vm.AugmentCommand.Execute(null);

        Assert.False(vm.StatusIsError, vm.StatusMessage);
        Assert.Equal(runs, vm.DesignRows.Count);
        // The first eight runs keep their responses, in their original order.
        Assert.Equal(Enumerable.Range(0, 8).Select(i => (object?)(10.0 + i)), vm.DesignRows.Take(8).Select(r => r.Cells[4]));
        Assert.All(vm.DesignRows.Skip(8), r => Assert.Null(r.Cells[4]));
        var saved = DoeProjectSerializer.Load(vm.SaveProjectJson());
        // Only the appended runs carry an added-at stamp.
        Assert.Equal(Enumerable.Range(0, runs).Select(i => i >= 8), saved.RunAddedAt.Select(t => t.Length > 0));
        Assert.True(vm.HasAugmentedRuns);
        Assert.StartsWith(Loc.T("Enum.AugmentationKind." + kind), vm.AugmentReport);
    }

    [Fact]
    public void Reshuffle_MovesEachRunWithItsResponseAndExclusion_AndDuplicate_AppendsACopy()
    {
        var vm = Generated2Cubed();
        // The exclusion of the row at index 2 goes in through the saved project and a reload.
        var project = DoeProjectSerializer.Load(vm.SaveProjectJson()) with { RunExclusions = [new RunExclusionSpec(2, "outlier", DateTime.UtcNow)] };
        vm.LoadProjectJson(DoeProjectSerializer.Save(project), null);
        Assert.True(vm.IsRunExcluded(2));
        var before = vm.DesignRows.Select(r => string.Join(";", r.Cells.Skip(1))).ToArray();

        // One shuffle may return the same order by chance, so the test tries up to three times.
        for (int i = 0; i < 3 && vm.DesignRows.Select(r => string.Join(";", r.Cells.Skip(1))).SequenceEqual(before); i++)
            vm.ReshuffleRunsCommand.Execute(null);

        var after = vm.DesignRows.Select(r => string.Join(";", r.Cells.Skip(1))).ToArray();
        Assert.NotEqual(before, after);
        // The rows are the same multiset; only their order changes.
        Assert.Equal(before.Order(), after.Order());
        Assert.True(vm.RandomizationReshuffled);
        // The exclusion follows the run's content to its new position.
        Assert.True(vm.IsRunExcluded(Array.IndexOf(after, before[2])));

        // RunToDuplicate is one-based: run 3 is DesignRows[2], and its copy is appended as row 8.
        vm.RunToDuplicate = 3;
        vm.DuplicateRunCommand.Execute(null);
        Assert.Equal(9, vm.DesignRows.Count);
        Assert.Equal(vm.DesignRows[2].Cells.Skip(1).Take(3), vm.DesignRows[8].Cells.Skip(1).Take(3));
        // The copy takes the factor settings but not the response.
        Assert.Null(vm.DesignRows[8].Cells[4]);
    }

    [AvaloniaFact]
    public void RemoveInTheWindow_DropsTheVariantFromTheComparisonTable()
    {
        var vm = Generated2Cubed();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.CompareStrategiesCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var bbd = vm.StrategyRsmVariants!.First(v => v.Label == Loc.T("Strategy.Design.Bbd"));
        var remove = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsEffectivelyVisible && b.DataContext == bbd && b.Classes.Contains("rowRemove"));
        remove.Command!.Execute(remove.CommandParameter);

        var table = vm.RsmComparisonDocument!.Blocks.OfType<GroupBlock>().Single().Children.OfType<TableBlock>().Single();
        Assert.Equal(vm.StrategyRsmVariants!.Select(v => v.Label), table.Columns[0].Values.Select(v => v.ToString()));
        Assert.DoesNotContain(bbd.Label, table.Columns[0].Values.Select(v => v.ToString()));
        vm.TakeTableValues();
        vm.IsDirty = false; // closing an unsaved project (the typed values taken) would ask first
        window.Close();
    }
}
