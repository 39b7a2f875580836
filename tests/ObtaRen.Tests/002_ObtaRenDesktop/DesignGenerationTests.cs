using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Licensing;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>Defining factors and generating a design: the gates, the guard and the table.</summary>
[Collection("Loc")]
public class DesignGenerationTests
{
    /// <summary>
    /// Temp runs 20–80 and Time 1–5. Yield follows them in column 3.
    /// </summary>
    private static DesignBuilderViewModel TwoFactorVm(string kind = "FullFactorial")
    {
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        vm.LoadImportedProjectJson(DoeProjectSerializer.Save(new DoeProject(
            DoeProjectSerializer.CurrentVersion,
            [new FactorSpec("Temp", "Continuous", 20, 80), new FactorSpec("Time", "Continuous", 1, 5)],
            [new ResponseSpec("Yield", "Maximize")],
            new DesignConfig(kind, "Rsm", "MainEffects", "", "", 2, "Rotatable", 0, 2, "", 0, 0, 0, "D", 0))));
        return vm;
    }

    /// <summary>
    /// Callers undo this in a finally block, since the override is process-wide.
    /// </summary>
    private static void Licensed() => LicenseManager.OverrideForTests(new LicenseStatus { Mode = LicenseMode.Trial, CanCreateDesigns = true, DaysRemaining = 9 });

    [Fact]
    public void DesignOptions_ReplicateEachRun_InAnOrderTheSeedRepeats()
    {
        var vm = TwoFactorVm();
        vm.Replications = 2;
        vm.RandomSeed = 7;
        vm.GenerateCommand.Execute(null);
        var runs = vm.DesignRows.Select(r => ((double)r.Cells[1]!, (double)r.Cells[2]!)).ToArray();
        Assert.Equal(8, runs.Length);
        Assert.All(runs.GroupBy(r => r), g => Assert.Equal(2, g.Count()));
        // Generating again with the same seed gives the same run order.
        vm.GenerateCommand.Execute(null);
        Assert.Equal(runs, vm.DesignRows.Select(r => ((double)r.Cells[1]!, (double)r.Cells[2]!)));
    }

    [Fact]
    public void ResponsesTypedIntoTheTable_AreSaved_AndMarkTheProjectUnsaved()
    {
        var vm = TwoFactorVm();
        vm.GenerateCommand.Execute(null);
        // Saving clears the dirty flag, so only the typed value can set it again.
        vm.MarkSaved("p.doeprj");
        // The value is typed as text; the saved project reads it back as the number 12.5.
        vm.DesignRows[2].Cells[3] = "12.5";
        var reopened = TwoFactorVm();
        reopened.LoadProjectJson(vm.SaveProjectJson(), null);
        Assert.True(vm.IsDirty);
        Assert.Equal(12.5, reopened.DesignRows[2].Cells[3]);
        Assert.Null(reopened.DesignRows[1].Cells[3]);
    }

    [Fact]
    public void DesignVariant_IsTakenAsTheDesign_OrDroppedFromTheComparison()
    {
        var vm = TwoFactorVm();
        var factors = new ObtaRen.Core.Factors.Factor[] { new ObtaRen.Core.Factors.ContinuousFactor("Temp", 20, 80), new ObtaRen.Core.Factors.ContinuousFactor("Time", 1, 5) };
        // Coded (0, 0) is the centre: Temp = 20 + 60/2 = 50, Time = 1 + 4/2 = 3.
        var design = new ObtaRen.Core.Design.DesignMatrix(factors, new double[,] { { -1, -1 }, { 1, 1 }, { 0, 0 } },
            [ObtaRen.Core.Design.RunKind.Interior, ObtaRen.Core.Design.RunKind.Interior, ObtaRen.Core.Design.RunKind.Center]);
        var variant = new DesignEvaluationVariant { Label = "3 runs", Design = design };
        // The second variant has no design; it only has to remain after the first is removed.
        vm.StrategyRsmVariants = [variant, new DesignEvaluationVariant { Label = "other" }];

        vm.ApplyVariantCommand.Execute(variant);
        Assert.Equal(3, vm.DesignRows.Count);
        Assert.Contains(vm.DesignRows, r => (double)r.Cells[1]! == 50 && (double)r.Cells[2]! == 3);

        vm.RemoveVariantCommand.Execute(variant);
        Assert.Equal("other", Assert.Single(vm.StrategyRsmVariants!).Label);
    }

    [Fact]
    public void FullFactorial_OfTwoFactors_FillsTheTableWithItsFourCorners_AndTheFactorsAreSaved()
    {
        var vm = TwoFactorVm();
        try
        {
            Licensed();
            vm.GenerateCommand.Execute(null);
            Assert.Equal(new[] { Loc.T("Table.Run"), "Temp", "Time", "Yield" }, vm.ColumnHeaders);
            Assert.Equal(4, vm.DesignRows.Count);
            var corners = vm.DesignRows.Select(r => ((double)r.Cells[1]!, (double)r.Cells[2]!)).OrderBy(c => c).ToArray();
            Assert.Equal(new[] { (20.0, 1.0), (20.0, 5.0), (80.0, 1.0), (80.0, 5.0) }, corners);

            // Edits made after generation must reach the saved JSON.
            vm.Factors[1].Name = "Pressure";
            vm.Factors[1].Max = "9";
            var reopened = TwoFactorVm();
            reopened.LoadProjectJson(vm.SaveProjectJson(), null);
            Assert.Equal(new[] { "Temp", "Pressure" }, reopened.Factors.Select(f => f.Name));
            Assert.Equal("9", reopened.Factors[1].Max);
            Assert.Equal("Yield", Assert.Single(reopened.Responses).Name);
            Assert.Equal(4, reopened.DesignRows.Count);
        }
        finally
        {
            LicenseManager.ResetForTests();
        }
    }

    [Fact]
    public void LargeDesign_WaitsForTheConfirmation_ThenGenerates()
    {
        var vm = TwoFactorVm();
        LargeDesignEventArgs? asked = null;
        vm.LargeDesignConfirmationRequested += (_, e) => asked = e;
        try
        {
            Licensed();
            // A threshold of 3 is below the 2² design's 4 runs, so confirmation is requested. The
            // limits are static and are reset in the finally block.
            RunCountValidator.ConfirmationThreshold = 3;
            vm.GenerateCommand.Execute(null);
            Assert.Equal(4, asked!.EstimatedRuns);
            // Nothing is generated until the confirmation proceeds.
            Assert.Empty(vm.DesignRows);

            asked.Proceed();
            Assert.Equal(4, vm.DesignRows.Count);
        }
        finally
        {
            RunCountValidator.ResetLimits();
            LicenseManager.ResetForTests();
        }
    }

    [Fact]
    public void BoxBehnken_OfTwoFactors_IsIncompatible_AndTheOfferedOptimalDesignIsGenerated()
    {
        var vm = TwoFactorVm("BoxBehnken");
        DesignIncompatibleEventArgs? incompatible = null;
        vm.DesignIncompatible += (_, e) => incompatible = e;
        try
        {
            Licensed();
            vm.GenerateCommand.Execute(null);
            // With two factors, generation stops and the optimal design is offered instead.
            Assert.True(incompatible!.OfferOptimal);
            Assert.Empty(vm.DesignRows);

            vm.SwitchToOptimalAndGenerate();
            Assert.Equal("Optimal", DoeProjectSerializer.Load(vm.SaveProjectJson()).Config.DesignKind);
            // Intercept and two main effects, plus four runs.
            Assert.Equal(7, vm.DesignRows.Count);
            Assert.False(vm.StatusIsError);
        }
        finally
        {
            LicenseManager.ResetForTests();
        }
    }

    [Fact]
    public void Viewer_CannotGenerateADesign()
    {
        var vm = TwoFactorVm();
        LicenseBlockedEventArgs? blocked = null;
        vm.LicenseActionBlocked += (_, e) => blocked = e;
        try
        {
            LicenseManager.OverrideForTests(new LicenseStatus { Mode = LicenseMode.Viewer, CanCreateDesigns = false });
            vm.GenerateCommand.Execute(null);
            Assert.NotNull(blocked);
            Assert.Empty(vm.DesignRows);
        }
        finally
        {
            LicenseManager.ResetForTests();
        }
    }

    [AvaloniaFact]
    public void FactorRow_InTheWindow_ShowsItsTypeInWords_AndItsRemoveButtonRemovesTheFactor()
    {
        var vm = TwoFactorVm();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var list = window.FindControl<ItemsControl>("FactorList")!;
        Assert.Contains(Loc.T("Enum.FactorType.Continuous"), list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        // The first remove button belongs to the first factor, Temp.
        var remove = list.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("rowRemove"));
        remove.Command!.Execute(remove.CommandParameter);

        Assert.Equal("Time", Assert.Single(vm.Factors).Name);
        Assert.Equal("Time", Assert.Single(DoeProjectSerializer.Load(vm.SaveProjectJson()).Factors).Name);
        Assert.True(vm.IsDirty);
        vm.IsDirty = false; // no unsaved-changes question on closing
        window.Close();
    }

    [AvaloniaFact]
    public void ResponsesTypedIntoTheWindowsTable_ReachTheFit_WhereANonNumberLeavesTheRunUnmeasured()
    {
        // y = 10 + 2·A + 3·B (coded) typed into the 2³'s response column, the last run first as "n/a".
        LicenseManager.ResetForTests();
        var vm = DesignGenerationKindsTests.Vm("FullFactorial", new FactorSpec("A", "Continuous", 0, 10),
            new FactorSpec("B", "Continuous", 1, 2), new FactorSpec("C", "Continuous", 20, 80));
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.GenerateCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var grid = window.FindControl<DataGrid>("DesignGrid")!;
        void Type(int run, string text)
        {
            grid.SelectedIndex = run;
            // Column 4 is the response after Run, A, B and C.
            grid.CurrentColumn = grid.Columns[4];
            Assert.True(grid.BeginEdit());
            // Running the dispatcher's jobs creates the editing text box before it is looked up.
            Dispatcher.UIThread.RunJobs();
            grid.GetVisualDescendants().OfType<TextBox>().Single().Text = text;
            grid.CommitEdit();
        }
        // Coded A = (A − 5)/5 and coded B = (B − 1.5)/0.5. For example, A = 10 and B = 2 give 10 +
        // 2 + 3 = 15.
        string Y(int run) => (10 + 2 * ((double)vm.DesignRows[run].Cells[1]! - 5) / 5 + 3 * ((double)vm.DesignRows[run].Cells[2]! - 1.5) / 0.5)
            .ToString(System.Globalization.CultureInfo.CurrentCulture);
        for (int i = 0; i < 8; i++) Type(i, i < 7 ? Y(i) : "n/a");
        vm.SelectedTransform = TransformChoice.None;
        vm.EvaluateCommand.Execute(null);
        // While run 8 is unmeasured, the evaluation yields no response.
        Assert.Empty(vm.AnalysisResponses);
        // The non-number is saved as null, not as text.
        Assert.Null(DoeProjectSerializer.Load(vm.SaveProjectJson()).SimulatedValues![7][0]);

        Type(7, Y(7));
        vm.EvaluateCommand.Execute(null);
        var fit = Assert.Single(vm.AnalysisResponses).Fit!;
        // C plays no part in y, so its estimate is 0. Rounding to nine places absorbs
        // floating-point noise.
        Assert.Equal(new[] { 10.0, 2.0, 3.0, 0.0 }, fit.Coefficients.Select(c => Math.Round(c.Estimate, 9)));
        vm.IsDirty = false; // no unsaved-changes question on closing
        window.Close();
    }

    [AvaloniaFact]
    public void AResponseTypedIntoTheWindowsTable_StaysShownAfterTheTabsAreSwitched()
    {
        // 2³ with 3 centre points; run 1's response typed as a user does (F2, the value, Enter).
        LicenseManager.ResetForTests();
        var vm = DesignGenerationKindsTests.Vm("FullFactorial", new FactorSpec("A", "Continuous", -1, 1),
            new FactorSpec("B", "Continuous", -1, 1), new FactorSpec("C", "Continuous", -1, 1));
        vm.ContinuousLevels = 2;
        vm.CenterPoints = 3;
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.GenerateCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(11, vm.DesignRows.Count);
        var grid = window.FindControl<DataGrid>("DesignGrid")!;
        // Formatting in the current culture makes the decimal separator match what the grid
        // parses.
        string typed = 71.4.ToString(System.Globalization.CultureInfo.CurrentCulture);
        grid.SelectedIndex = 0;
        grid.CurrentColumn = grid.Columns[4];
        grid.Focus();
        // F2 opens the cell for editing, and Enter commits it.
        window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        foreach (char ch in typed) { window.KeyTextInput(ch.ToString()); Dispatcher.UIThread.RunJobs(); }
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(71.4, vm.DesignRows[0].Cells[4]);

        var tabs = window.FindControl<TabControl>("ResultTabs")!;
        // Two round trips check that the value survives the table being shown again more than
        // once.
        for (int trip = 0; trip < 2; trip++)
        {
            tabs.SelectedIndex = 1;
            Dispatcher.UIThread.RunJobs();
            tabs.SelectedIndex = 0;
            Dispatcher.UIThread.RunJobs();
            // The layout is updated so the cell's content exists before it is read.
            window.UpdateLayout();
            Assert.Equal(typed, Assert.IsType<TextBlock>(grid.Columns[4].GetCellContent(vm.DesignRows[0])).Text);
        }
        vm.TakeTableValues();
        vm.IsDirty = false; // no unsaved-changes question on closing
        window.Close();
    }
}
