using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObtaRen.Core.Import;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Desktop.Views.Dialogs;
using ObtaRen.Desktop.Services;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The design's data store: measurements imported into it, a table imported with column roles, the column dialogs.</summary>
[Collection("Loc")]
public class DataStoreTests
{
    private static TabularTable Csv(string text)
    {
        // Each call writes to its own temp directory, so the reader gets a real file path.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data.csv");
        File.WriteAllText(path, text);
        return TabularFileReader.Read(path);
    }

    private static MainWindow Show(DesignBuilderViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The project opened once the window shows it, as the program opens one.
        vm.LoadProjectJson(vm.SaveProjectJson(), null);
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static double?[] Measured(DesignBuilderViewModel vm)
        => DoeProjectSerializer.Load(vm.SaveProjectJson()).SimulatedValues.Select(r => r[0]).ToArray();

    /// <summary>The import plan the measurement dialog makes of a file with a run-number column.</summary>
    private static MeasurementImportPlan ByRunNumber(DesignBuilderViewModel vm, TabularTable table)
    {
        // The row count is passed along with the table when guessing which column holds the run
        // numbers.
        int runId = MeasurementImporter.GuessRunIdColumn(table, vm.DataStore!.RowCount);
        return new MeasurementImportPlan
        {
            MatchMode = ImportMatchMode.RunId,
            RunIdSourceColumn = runId,
            Mappings = MeasurementImporter.AutoMap(table, vm.ImportTargetColumns(), runId),
            Conflict = ImportConflictPolicy.Overwrite,
        };
    }

    [Fact]
    public void MeasurementImport_ByRunNumber_FillsTheTableAndTheProject()
    {
        var vm = AnalysisTests.TwoSquared([[null], [null], [null], [null]]);
        // The rows are out of order, so only matching by run number puts the values into the right
        // rows.
        var table = Csv("Run;Y\n2;18\n1;10\n4;26\n3;14\n");

        var result = vm.ApplyMeasurementImport(table, ByRunNumber(vm, table));

        Assert.Equal(4, result.ImportedCount);
        Assert.Equal(new object?[] { 10.0, 18.0, 14.0, 26.0 }, vm.DesignRows.Select(r => r.Cells[3]));
        Assert.Equal(new double?[] { 10, 18, 14, 26 }, Measured(vm));
        Assert.True(vm.IsDirty);
    }

    [AvaloniaFact]
    public async Task MeasurementImport_Conflict_FillEmptyOnly_KeepsTheValuesInTheTable()
    {
        // Run 1 was measured before, run 2 typed into the table; the file brings other values for both.
        var vm = AnalysisTests.TwoSquared([[10], [null], [null], [null]]);
        // Run 2 is typed as text, as a user would type it into the grid.
        vm.DesignRows[1].Cells[3] = "17";
        var window = Show(vm);
        var table = Csv("Run;Y\n1;11\n2;18\n3;14\n4;26\n");
        var plan = ByRunNumber(vm, table);
        var preview = MeasurementImporter.Preview(vm.DataStore!, table, plan);
        // The two conflicts are run 1 (10 against 11) and run 2 (17 against 18). Runs 3 and 4 are
        // empty.
        Assert.Equal(2, preview.ConflictCount);

        // The dialog is started without awaiting it, and RunJobs opens it as an owned window that
        // the click can reach. The answer is awaited after the click.
        var answer = ImportConflictDialog.ShowAsync(window, preview.ConflictCount);
        Dispatcher.UIThread.RunJobs();
        window.OwnedWindows.OfType<ImportConflictDialog>().Single().FindControl<Button>("FillEmptyButton")!
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The plan is copied with only its conflict policy replaced by the dialog's answer.
        var result = vm.ApplyMeasurementImport(table, plan with { Conflict = (await answer)!.Value });

        // Runs 3 and 4 are filled, and runs 1 and 2 keep their values.
        Assert.Equal((2, 2), (result.ImportedCount, result.SkippedConflicts));
        Assert.Equal(new double?[] { 10, 17, 14, 26 }, Measured(vm));
        window.Close();
    }

    [AvaloniaFact]
    public void ImportedTable_WithItsColumnRoles_BecomesTheProjectsDesign()
    {
        var vm = AnalysisTests.TwoSquared([[null], [null], [null], [null]]);
        var window = Show(vm);
        vm.TakeImportedTable(Csv("No;Temp;Catalyst;Note;Yield\n1;20;A;x;5.1\n2;40;A;y;6.3\n3;20;B;z;7.2\n4;40;B;w;9.4\n5;30;A;v;6.0\n6;30;B;u;8.1\n"));
        Dispatcher.UIThread.RunJobs();

        // One role row per column; the note column (text) is proposed as a factor and set to ignore.
        var roles = window.FindControl<ItemsControl>("ImportedColumnList")!.GetVisualDescendants().OfType<ComboBox>().ToList();
        Assert.True(roles[0].IsEffectivelyVisible);
        Assert.Equal(5, roles.Count);
        // Index 3 is the Note column.
        Assert.Equal(TableColumnRole.Factor, roles[3].SelectedItem);
        roles[3].SelectedItem = TableColumnRole.Ignore;
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.ApplyColumnRolesCommand)
            .Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(new[] { "Temp", "Catalyst" }, vm.Factors.Select(f => f.Name));
        Assert.Equal("Yield", Assert.Single(vm.Responses).Name);
        Assert.Equal(6, vm.DesignRows.Count);
        Assert.Equal(new double?[] { 5.1, 6.3, 7.2, 9.4, 6.0, 8.1 }, Measured(vm));
        // Once the roles are applied, the list of imported columns is emptied.
        Assert.Empty(vm.ImportedColumns);
    }

    [AvaloniaFact]
    public async Task ColumnHeaderMenu_PropertiesRecodeAndLimits_ReachTheTableAndTheProject()
    {
        var vm = AnalysisTests.TwoSquared([[10], [18], [14], [26]]);
        var window = Show(vm);
        var grid = window.FindControl<DataGrid>("DesignGrid")!;

        async Task<T> Open<T>(string header, int item) where T : Window
        {
            // The header text is matched exactly. After the rename it reads "Yield [%]".
            var menu = grid.Columns.Select(c => c.Header).OfType<TextBlock>().Single(t => t.Text == header).ContextMenu!;
            // The menu positions are 0 for properties, 1 for limits and 2 for recode.
            var click = ((MenuItem)menu.Items[item]!);
            click.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // Yielding lets the dialog's asynchronous showing finish before it is looked up.
            await Task.Yield();
            return window.OwnedWindows.OfType<T>().Single();
        }
        async Task Ok(Window dialog)
        {
            dialog.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // The second yield and flush let the work that follows the dialog's close reach the
            // table and the project.
            await Task.Yield();
            Dispatcher.UIThread.RunJobs();
        }

        // Properties: the response is renamed and gets a unit.
        var properties = await Open<ColumnPropertiesDialog>("Y", 0);
        properties.FindControl<TextBox>("NameBox")!.Text = "Yield";
        properties.FindControl<TextBox>("UnitBox")!.Text = "%";
        await Ok(properties);
        Assert.Equal("Yield", Assert.Single(vm.Responses).Name);
        Assert.Contains("Yield [%]", grid.Columns.Select(c => (c.Header as TextBlock)?.Text));

        // Recode: run 1's 10 becomes 12, in the table and in the project.
        var recode = await Open<RecodeColumnDialog>("Yield [%]", 2);
        recode.FindControl<TextBox>("MapBox")!.Text = "10=12";
        await Ok(recode);
        Assert.Equal(12.0, vm.DesignRows[0].Cells[3]);
        Assert.Equal(new double?[] { 12, 18, 14, 26 }, Measured(vm));

        // Limits: a value above the plausibility limit shows red in the table.
        var limits = await Open<ColumnLimitsDialog>("Yield [%]", 1);
        limits.FindControl<TextBox>("PlausMaxBox")!.Text = "20";
        await Ok(limits);
        Assert.Equal(20, vm.DataStore!.GetColumnMetadata("Yield").PlausibilityMax);
        // 26 is the only value above the limit of 20, and it is also the only cell with the text
        // "26".
        var cell = grid.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "26");
        Assert.Equal(Brushes.Firebrick, cell.Foreground);
        window.Close();
    }

    [Fact]
    public void Recode_OfADiscreteNumericLevel_AndOfACategoricalOneToAnExistingLevel_BecomesTheFactorsLevels()
    {
        // Clears any licence override so that generation is not refused.
        LicenseManager.ResetForTests();
        var vm = DesignGenerationKindsTests.Vm("FullFactorial",
            new FactorSpec("Speed", "DiscreteNumeric", 100, 300, "100, 200, 300"), new FactorSpec("Tool", "Categorical", -1, 1, "A, B, C"));
        vm.GenerateCommand.Execute(null);

        // As the column header's Recode does: the dialog writes into the data store, the builder takes it over.
        foreach (var (column, map) in new[] { (0, "100=120"), (1, "C=B") })
        {
            // The data store is synced before each recode, so the second map works on the table
            // that already has the first recode.
            vm.SyncDataStore();
            RecodeColumnDialog.Apply(vm.DataStore!, column, RecodeColumnDialog.ParseMap(map));
            vm.TakeDataStore();
        }

        // 100 becomes 120, and C merges into the existing B, so Tool drops to two levels.
        Assert.Equal(new[] { "120, 200, 300", "A, B" }, DoeProjectSerializer.Load(vm.SaveProjectJson()).Factors.Select(f => f.LevelsText));
        // Cells[1] holds Speed and Cells[2] holds Tool.
        Assert.Equal(new object[] { 120.0, 200.0, 300.0 }, vm.DesignRows.Select(r => r.Cells[1]).Distinct().Order());
        Assert.Equal(new object[] { "A", "B" }, vm.DesignRows.Select(r => r.Cells[2]).Distinct().Order());
    }
}
