using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObtaRen.Core.Evaluation;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Licensing;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>
/// The design kinds that need more than the factors (robust, nested, combined mixture), the option
/// panels of the kinds, split-plot designs from hard-to-change factors, and the design options
/// (blocks, power-based replications).
/// </summary>
[Collection("Loc")]
public class DesignGenerationKindsTests
{
    /// <summary>
    /// Other desktop test classes use this too. The project has one response, Y, which sits in the
    /// column right after the factors.
    /// </summary>
    internal static DesignBuilderViewModel Vm(string kind, params FactorSpec[] factors)
    {
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        vm.LoadImportedProjectJson(DoeProjectSerializer.Save(new DoeProject(
            DoeProjectSerializer.CurrentVersion, factors, [new ResponseSpec("Y", "Maximize")],
            new DesignConfig(kind, "Rsm", "MainEffects", "", "Linear", 2, "Rotatable", 0, 2, "", 0, 0, 0, "D", 0))));
        return vm;
    }

    /// <summary>Generates as the window's button does, behind a licence that allows it.</summary>
    private static void Generate(DesignBuilderViewModel vm, System.Windows.Input.ICommand? button = null)
    {
        // Generation is gated by the licence. The override is always undone in the finally block,
        // so it cannot leak into later tests.
        LicenseManager.OverrideForTests(new LicenseStatus { Mode = LicenseMode.Trial, CanCreateDesigns = true, DaysRemaining = 9 });
        try
        {
            (button ?? vm.GenerateCommand).Execute(null);
            // The status message is shown as the assertion text, so a failed generation says why.
            Assert.False(vm.StatusIsError, vm.StatusMessage);
        }
        finally
        {
            LicenseManager.ResetForTests();
        }
    }

    /// <summary>
    /// Cells hold boxed values of differing numeric types; Convert reads any of them as a double.
    /// </summary>
    private static double Cell(DesignRowViewModel row, int column) => Convert.ToDouble(row.Cells[column]);

    [Fact]
    public void RobustParameterDesign_CrossesTheControlRunsWithTheNoiseLevels_InTheFactorsOrder()
    {
        var vm = Vm("RobustParameterDesign", new FactorSpec("A", "Continuous", 10, 20),
            new FactorSpec("N", "EnvironmentalVariable", 0, 1), new FactorSpec("B", "Continuous", 1, 3));
        Generate(vm);

        // The factors' order is kept, so the noise column stays between A and B.
        Assert.Equal(new[] { "A", "N", "B" }, vm.ColumnHeaders.Skip(1).Take(3));
        // An L4 inner array of A and B, each run under both settings of the noise factor.
        Assert.Equal(8, vm.DesignRows.Count);
        // Rows are grouped by their control settings, A in column 1 and B in column 3.
        var inner = vm.DesignRows.GroupBy(r => (Cell(r, 1), Cell(r, 3))).ToList();
        Assert.Equal(4, inner.Count);
        Assert.All(inner, g => Assert.Equal(new[] { 0.0, 1.0 }, g.Select(r => Cell(r, 2)).OrderBy(v => v)));
    }

    [AvaloniaFact]
    public void Nested_TypedInItsPanel_MakesTheHierarchyLevelsTheFactors()
    {
        var vm = Vm("FullFactorial", new FactorSpec("A", "Continuous", 0, 1));
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Running the dispatcher's jobs lets the Nested panel and its text box appear.
        vm.SelectedDesignKind = DesignKindRegistry.For(ObtaRen.Core.Design.DesignKind.Nested);
        Dispatcher.UIThread.RunJobs();
        var box = window.FindControl<TextBox>("NestedSpecBox")!;
        Assert.True(box.IsEffectivelyVisible);
        // Hierarchy levels are separated by '>'. The last entry, n, is the count of measurements
        // per sample, not a factor.
        box.Text = "Batch: 3 > Sample: 2 > n: 2";
        var generate = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T("Design.Generate")));
        // The design is generated through the window's own button command, not the view model's.
        Generate(vm, generate.Command);

        Assert.Equal(new[] { "Batch", "Sample" }, vm.Factors.Select(f => f.Name));
        Assert.Equal(new[] { Loc.T("Table.Run"), "Batch", "Sample", "Y" }, vm.ColumnHeaders);
        // 3 batches × 2 samples × 2 measurements, each sample measured twice.
        Assert.Equal(12, vm.DesignRows.Count);
        // Each (batch, sample) pair is measured exactly twice.
        Assert.All(vm.DesignRows.GroupBy(r => ((string)r.Cells[1]!, (string)r.Cells[2]!)), g => Assert.Equal(2, g.Count()));
        // Levels are named by the factor name plus an index that starts at 1.
        Assert.Contains(vm.DesignRows, r => (string)r.Cells[1]! == "Batch3");
        vm.IsDirty = false;
        window.Close();
    }

    [Theory]
    [InlineData("MixtureProcessCrossed", "Temp", 3 * 2)]
    [InlineData("MixtureAmount", "Amount", 3 * 2)]
    public void CombinedMixture_IsAnOptimalDesignOverTheCombinedModel(string kind, string process, int parameters)
    {
        var vm = Vm(kind, new FactorSpec("X1", "Mixture", 0, 1), new FactorSpec("X2", "Mixture", 0, 1),
            new FactorSpec("X3", "Mixture", 0, 1), new FactorSpec(process, "Continuous", 50, 100));
        Generate(vm);

        // Linear blending crossed with the linear process term (or the amount's first power), plus four runs.
        Assert.Equal(parameters + 4, vm.DesignRows.Count);
        Assert.All(vm.DesignRows, r =>
        {
            // The mixture components of every run sum to 1.
            Assert.Equal(1.0, Cell(r, 1) + Cell(r, 2) + Cell(r, 3), 6);
            Assert.InRange(Cell(r, 4), 50, 100);
        });
        // The process factor must vary, not sit at one setting.
        Assert.True(vm.DesignRows.Select(r => Cell(r, 4)).Distinct().Count() > 1);
    }

    [Fact]
    public void HardToChangeFactor_GivesASplitPlotDesign_WhosePlotsKeepItsSetting_AndAreSaved()
    {
        var vm = Vm("Optimal", new FactorSpec("Oven", "Continuous", 100, 200, Changeability: "HardToChange"),
            new FactorSpec("B", "Continuous", 0, 1), new FactorSpec("C", "Continuous", 0, 1));
        Generate(vm);

        Assert.Equal(new[] { Loc.T("Table.Run"), Loc.T("Table.WholePlot"), "Oven", "B", "C", "Y" }, vm.ColumnHeaders);
        // Column 1 holds the whole-plot number as an int.
        var plots = vm.DesignRows.Select(r => (int)r.Cells[1]!).ToList();
        // Four whole plots of two runs (main effects: 4 parameters + 4), each plot's runs together.
        Assert.Equal(8, plots.Count);
        // Runs of the same plot are adjacent and the plots come in order.
        Assert.Equal(new[] { 1, 1, 2, 2, 3, 3, 4, 4 }, plots);
        // Within a plot, Oven takes a single setting.
        Assert.All(vm.DesignRows.GroupBy(r => r.Cells[1]), g => Assert.Single(g.Select(r => Cell(r, 2)).Distinct()));

        var saved = DoeProjectSerializer.Load(vm.SaveProjectJson());
        Assert.True(saved.IsSplitPlot);
        // A view model with no factors takes everything from the saved JSON.
        var reopened = Vm("Optimal");
        reopened.LoadProjectJson(vm.SaveProjectJson(), null);
        Assert.Equal(plots, reopened.DesignRows.Select(r => (int)r.Cells[1]!));
    }

    [Fact]
    public void Blocks_WithinBlocks_EachBlockHoldsAWholeReplicate_InTheTableAndTheCsv()
    {
        var vm = Vm("FullFactorial", new FactorSpec("Temp", "Continuous", 20, 80), new FactorSpec("Time", "Continuous", 1, 5));
        // A new project starts with one block.
        Assert.Equal(1, vm.Blocks);
        vm.Replications = 2;
        vm.Blocks = 2;
        vm.Randomization = RandomizeScope.WithinBlocks;
        Generate(vm);

        // Block 1 takes the first four rows and block 2 the last four.
        Assert.Equal(new[] { 1, 1, 1, 1, 2, 2, 2, 2 }, vm.DesignRows.Select(r => (int)r.Cells[1]!));
        // Each block holds a whole 2² replicate: all four corners once.
        Assert.All(vm.DesignRows.GroupBy(r => r.Cells[1]), block =>
            Assert.Equal(new[] { (20.0, 1.0), (20.0, 5.0), (80.0, 1.0), (80.0, 5.0) }, block.Select(r => (Cell(r, 2), Cell(r, 3))).OrderBy(c => c)));
        var csv = vm.BuildCsv()!.Split(Environment.NewLine);
        Assert.Equal($"{Loc.T("Table.Run")};{Loc.T("Table.Block")};Temp;Time;Y", csv[0]);
        // The first data row is run 1 in block 1, with fields separated by ';' and an empty
        // response at the end.
        Assert.Matches(@"^1;1;(20|80);(1|5);$", csv[1]);
    }

    [Fact]
    public void PowerBasedReplications_RepeatTheDesignUntilTheTargetPower()
    {
        var vm = Vm("FullFactorial", new FactorSpec("Temp", "Continuous", 20, 80), new FactorSpec("Time", "Continuous", 1, 5));
        vm.PowerBasedReplications = true;
        vm.PowerEffectF2 = 1.0;
        Generate(vm);

        // Intercept and two main effects over the 4-run factorial.
        var expected = ReplicationPowerCalculator.Compute(4, 3, 1.0, 0.05, 0.8);
        // More than one replicate is needed, or the test would not show that the design repeats.
        Assert.True(expected.Replications > 1);
        Assert.Equal(expected.Replications, vm.Replications);
        Assert.Equal(4 * expected.Replications, vm.DesignRows.Count);
        Assert.Contains(expected.TotalRuns.ToString(), vm.PowerInfo);
    }

    private static FactorSpec[] Components(int count, double max = 1)
        => Enumerable.Range(1, count).Select(i => new FactorSpec("X" + i, "Mixture", 0, max)).ToArray();

    [AvaloniaFact]
    public void FullFactorial_TwoLevelsAndThreeCentrePointsInItsPanels_Gives11Runs_AndTheyAreSaved()
    {
        var vm = Vm("FullFactorial", new FactorSpec("A", "Continuous", 0, 1), new FactorSpec("B", "Continuous", 0, 1), new FactorSpec("C", "Continuous", 0, 1));
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The level count starts at 3, so setting the box to 2 is a change that must reach the
        // view model.
        vm.ContinuousLevels = 3;
        Dispatcher.UIThread.RunJobs();
        var levels = window.FindControl<NumericUpDown>("ContinuousLevelsBox")!;
        var centre = window.FindControl<NumericUpDown>("CenterPointsBox")!;
        Assert.True(levels.IsEffectivelyVisible && centre.IsEffectivelyVisible);
        // A full factorial shows no CCD-type box.
        Assert.False(window.FindControl<ComboBox>("CcdTypeBox")!.IsEffectivelyVisible);
        levels.Value = 2;
        centre.Value = 3;
        Generate(vm);

        Assert.Equal(11, vm.DesignRows.Count);
        // The centre of each 0–1 range is 0.5.
        Assert.Equal(3, vm.DesignRows.Count(r => Cell(r, 1) == 0.5 && Cell(r, 2) == 0.5 && Cell(r, 3) == 0.5));
        var reopened = Vm("FullFactorial");
        reopened.LoadProjectJson(vm.SaveProjectJson(), null);
        Assert.Equal((2, 3), (reopened.ContinuousLevels, reopened.CenterPoints));
        vm.IsDirty = false;
        window.Close();
    }

    [AvaloniaFact]
    public void Fractional_TheBoxShowsTheImportedPlan_AndAfterASixthFactorGeneratesTheFirstSixFactorPlan()
    {
        var vm = Vm("FractionalFactorial", new FactorSpec("A", "Continuous", 0, 1), new FactorSpec("B", "Continuous", 0, 1), new FactorSpec("C", "Continuous", 0, 1));
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var box = window.FindControl<ComboBox>("FractionPlanBox")!;
        // The box starts on the first catalogue plan for three factors.
        Assert.Same(FractionalFactorialCatalog.For(3)[0], box.SelectedItem);
        // Importing a five-factor project moves the box to the first five-factor plan.
        vm.LoadImportedProjectJson(Vm("FractionalFactorial", "ABCDE".Select(c => new FactorSpec(c.ToString(), "Continuous", 0, 1)).ToArray()).SaveProjectJson());
        Dispatcher.UIThread.RunJobs();
        Assert.Same(FractionalFactorialCatalog.For(5)[0], box.SelectedItem);

        // The 2^(5-2) plan picked in the box; its generators D=AB, E=AC do not fit six factors: the 2^(6-1) plan takes their place.
        box.SelectedItem = FractionalFactorialCatalog.For(5)[1];
        Assert.Same(FractionalFactorialCatalog.For(5)[1], vm.SelectedFractionPlan);
        vm.AddFactorCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(FractionalFactorialCatalog.For(6)[0], box.SelectedItem);
        Generate(vm);
        // 2^(6−1) = 32 runs.
        Assert.Equal(32, vm.DesignRows.Count);
        vm.IsDirty = false;
        window.Close();
    }

    [Fact]
    public void FaceCentredCcd_KeepsItsAxialPointsOnTheFaces()
    {
        var vm = Vm("CentralComposite", new FactorSpec("A", "Continuous", 10, 20), new FactorSpec("B", "Continuous", 10, 20));
        vm.CcdType = CcdType.FaceCentered;
        vm.CenterPoints = 1;
        Generate(vm);

        // 4 corners, 4 axial points on the faces, 1 centre point.
        Assert.Equal(9, vm.DesignRows.Count);
        // Face-centred axial points sit at coded ±1, so only 10, 15 and 20 occur.
        Assert.All(vm.DesignRows, r => Assert.All(new[] { Cell(r, 1), Cell(r, 2) }, v => Assert.Contains(v, new[] { 10.0, 15.0, 20.0 })));
    }

    [Fact]
    public void LatinHypercube_TakesTheRunsOfItsPanel()
    {
        var vm = Vm("LatinHypercube", new FactorSpec("A", "Continuous", 0, 1), new FactorSpec("B", "Continuous", 0, 1));
        vm.LhsRuns = 12;
        Generate(vm);

        Assert.Equal(12, vm.DesignRows.Count);
        // Twelve distinct values of A across twelve runs: one run per stratum.
        Assert.Equal(12, vm.DesignRows.Select(r => Cell(r, 1)).Distinct().Count());
    }

    [Fact]
    public void Taguchi_TheChosenL9_SetsEachFactorAtThreeLevels()
    {
        var vm = Vm("Taguchi", new FactorSpec("A", "Continuous", 0, 2), new FactorSpec("B", "Continuous", 0, 2), new FactorSpec("C", "Continuous", 0, 2));
        vm.TaguchiArrayName = "L9";
        vm.TaguchiLevels = 3;
        Generate(vm);

        Assert.Equal(9, vm.DesignRows.Count);
        // Three levels over the range 0 to 2 are 0, 1 and 2.
        Assert.All(new[] { 1, 2, 3 }, c => Assert.Equal(new[] { 0.0, 1.0, 2.0 }, vm.DesignRows.Select(r => Cell(r, c)).Distinct().Order()));
    }

    [Fact]
    public void ExtremeVertices_TakesTheCentroidsOfItsPanel()
    {
        var vm = Vm("ExtremeVertices", Components(3));
        vm.ExtremeVerticesFaceCentroids = 0;
        vm.ExtremeVerticesOverallCentroid = true;
        Generate(vm);

        // The three vertices and the overall centroid, no edge centroids.
        Assert.Equal(4, vm.DesignRows.Count);
        // The overall centroid is (1/3, 1/3, 1/3), and it appears exactly once.
        Assert.Single(vm.DesignRows, r => Math.Abs(Cell(r, 1) - 1.0 / 3) < 1e-9 && Math.Abs(Cell(r, 2) - 1.0 / 3) < 1e-9);
    }

    [Fact]
    public void SimplexLattice_Augmented_AddsTheCentroidTheCheckBlendsAndTheReplicates()
    {
        var vm = Vm("SimplexLattice", Components(3));
        vm.SimplexDegree = 2;
        vm.MixtureAugment = true;
        vm.MixtureReplicates = 2;
        Generate(vm);

        // 6 lattice points, the centroid, 3 axial check blends and 2 replicated runs.
        Assert.Equal(6 + 1 + 3 + 2, vm.DesignRows.Count);
        // Degree-2 lattice points use only 0, 1/2 and 1, so a component at 2/3 marks an axial
        // check blend.
        Assert.Equal(3, vm.DesignRows.Count(r => Math.Abs(Cell(r, 1) - 2.0 / 3) < 1e-9 || Math.Abs(Cell(r, 2) - 2.0 / 3) < 1e-9 || Math.Abs(Cell(r, 3) - 2.0 / 3) < 1e-9));
    }

    [Fact]
    public void MixtureOptimal_OverTheLinearMixtureModel_PutsItsRunsOnTheVertices()
    {
        var vm = Vm("MixtureOptimal", Components(3));
        Generate(vm);

        // The three blending terms plus four runs, each a pure component, every component at least once.
        Assert.Equal(7, vm.DesignRows.Count);
        // A largest component of 1 means the run is a vertex.
        Assert.All(vm.DesignRows, r => Assert.Equal(1.0, new[] { Cell(r, 1), Cell(r, 2), Cell(r, 3) }.Max(), 6));
        Assert.All(new[] { 1, 2, 3 }, c => Assert.Contains(vm.DesignRows, r => Math.Abs(Cell(r, c) - 1) < 1e-6));
    }
}
