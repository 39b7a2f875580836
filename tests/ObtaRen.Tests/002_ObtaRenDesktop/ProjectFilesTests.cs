using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Desktop.Views.Dialogs;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>Project files through the window: recent projects, changed files, project information, a recovered auto-save.</summary>
[Collection("Loc")]
public class ProjectFilesTests
{
    private static (MainWindow Window, DesignBuilderViewModel Vm) Open() => MainWindowStartTests.Open();

    /// <summary>Saves the builder's project through the file service under a new path with <paramref name="extension"/>.</summary>
    private static async Task<string> SaveAs(DesignBuilderViewModel vm, string extension)
    {
        // Each save gets a fresh temp folder, so saves never share a path.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p" + extension);
        // The picker is replaced so that no file dialog opens; it always answers this path.
        vm.ProjectFiles.SaveAsPicker = () => Task.FromResult<string?>(path);
        Assert.True(await vm.ProjectFiles.SaveAsAsync());
        return path;
    }

    /// <summary>
    /// This is a saved 2² project with four measured runs.
    /// </summary>
    private static Task<string> Saved(string extension) => SaveAs(AnalysisTests.TwoSquared([[10], [18], [14], [26]]), extension);

    private static async Task Until(Func<bool> done)
    {
        // It polls up to 500 times, 10 ms apart (about five seconds), and runs queued UI jobs
        // between checks so dialogs and async continuations can proceed.
        for (int i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    private static async Task<T> Dialog<T>(Window owner) where T : Window
    {
        // Dialogs open asynchronously, so the test waits until the owner holds one.
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Single();
    }

    private static void Click(Window dialog, string button)
        => dialog.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task ARecentProject_OnTheStartScreen_OpensWhenClicked()
    {
        string path = await Saved(".doeprj");
        var (window, vm) = Open();
        vm.SetRecentFiles([path]);
        // Running the UI jobs lays out the start screen so the recent-file tile exists.
        Dispatcher.UIThread.RunJobs();
        var tile = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is RecentFileItem);
        Assert.True(tile.Command?.CanExecute(tile.CommandParameter));
        tile.Command!.Execute(tile.CommandParameter);
        await Until(() => vm.CurrentProjectPath == path);
        Assert.False(vm.IsStartScreenVisible);
        Assert.Equal(4, vm.DesignRows.Count);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData(".doeprj", "Container.TamperedWarning", true)]
    [InlineData(".doejson", "Integrity.TamperedWarning", false)]
    public async Task AProjectChangedAfterSaving_WarnsWhenOpened_AndTheUserGoesOnOrStops(string extension, string warning, bool goOn)
    {
        string path = await Saved(extension);
        // Renaming the first factor changes the JSON after saving, so its stored check no longer
        // matches.
        static string Changed(string json) => json.Replace("\"Name\": \"A\"", "\"Name\": \"Z\"");
        // A .doeprj is a zip whose project entry is replaced; a .doejson is plain JSON text.
        if (extension == ".doeprj")
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
            var entry = zip.GetEntry(DoeProjectContainer.ProjectEntry)!;
            string json;
            using (var r = new StreamReader(entry.Open())) json = r.ReadToEnd();
            entry.Delete();
            using var w = new StreamWriter(zip.CreateEntry(DoeProjectContainer.ProjectEntry).Open());
            w.Write(Changed(json));
        }
        else
        {
            File.WriteAllText(path, Changed(File.ReadAllText(path)));
        }

        var (window, vm) = Open();
        // This is not awaited yet: opening waits on the warning dialog, which the test must answer
        // first.
        var opening = window.OpenProjectFileAsync(path);
        var dialog = await Dialog<ConfirmDialog>(window);
        Assert.StartsWith(Loc.T(warning), dialog.FindControl<TextBlock>("MessageText")!.Text);
        Click(dialog, goOn ? "AcceptButton" : "CancelButton");
        await opening;
        if (goOn)
        {
            // Going on opens the project as it now reads.
            Assert.Equal(path, vm.CurrentProjectPath);
            Assert.Equal("Z", DoeProjectSerializer.Load(vm.SaveProjectJson()).Factors[0].Name);
        }
        else
        {
            // Stopping leaves it unopened: the start screen over an empty project.
            Assert.Null(vm.CurrentProjectPath);
            Assert.True(vm.IsStartScreenVisible);
            Assert.Empty(vm.Factors);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task ProjectInformation_AfterASecondSave_ShowsTheLaterModifiedTime()
    {
        var vm = AnalysisTests.EvaluatedTwoSquared();
        string path = await SaveAs(vm, ".doeprj");
        var first = vm.ProjectMetadata;
        // The pause makes the second save's stamp strictly later.
        await Task.Delay(20);
        Assert.True(await vm.ProjectFiles.SaveAsync());
        var second = vm.ProjectMetadata;

        // The creation time survives a save; only the modified time and user change.
        Assert.Equal(first.CreatedUtc, second.CreatedUtc);
        Assert.True(second.LastModifiedUtc > first.LastModifiedUtc);
        Assert.Equal(Environment.UserName, second.LastModifiedByUser);
        // The file holds the stamp; the save changes neither the fitted results nor the audit trail's last state.
        var saved = DoeProjectSerializer.LoadVerified((await ProjectFile.ReadAsync(path)).Json);
        Assert.Equal(ProjectIntegrityStatus.Valid, saved.Status);
        Assert.Equal(second.LastModifiedUtc, saved.Project.Meta!.LastModifiedUtc);
        Assert.False(vm.HasStaleResults);
        Assert.True(vm.VerifyAuditTrail().IsValid);
    }

    [AvaloniaFact]
    public async Task ARecoveredAutoSave_IsUnsaved_SoNewAsksToSaveIt()
    {
        string path = await Saved(".doeprj");
        var (window, vm) = Open();
        string recovered = DoeProjectSerializer.SaveSigned(DoeProjectSerializer.Load((await ProjectFile.ReadAsync(path)).Json)
            with { Factors = [new FactorSpec("A", "Continuous", 0, 10), new FactorSpec("Recovered", "Continuous", 1, 2)] });
        string snapshot = vm.AutoSave.Save("p1", recovered, DateTime.UtcNow)!;
        // The snapshot is dated a minute after the saved file, so opening the file offers the
        // newer auto-save.
        File.SetLastWriteTimeUtc(snapshot, File.GetLastWriteTimeUtc(path).AddMinutes(1));

        var opening = window.OpenProjectFileAsync(path);
        // Accepting takes the recovered snapshot instead of the file.
        Click(await Dialog<ConfirmDialog>(window), "AcceptButton");
        await opening;
        Assert.Equal("Recovered", DoeProjectSerializer.Load(vm.SaveProjectJson()).Factors[1].Name);
        // The recovered project differs from its file, so it counts as unsaved.
        Assert.True(vm.IsDirty);

        var starting = vm.ProjectFiles.NewAsync();
        // New asks about the unsaved changes, and discarding lets it go on.
        Click(await Dialog<UnsavedChangesDialog>(window), "DiscardButton");
        Assert.True(await starting);
        Assert.Null(vm.CurrentProjectPath);
        window.Close();
    }

    [AvaloniaFact]
    public async Task New_AfterASavedProject_SavesATrailOfItsOwnSaveOnly()
    {
        var vm = AnalysisTests.TwoSquared([[10], [18], [14], [26]]);
        await SaveAs(vm, ".doeprj");
        // New must drop the earlier project's audit trail along with its content.
        Assert.True(await vm.ProjectFiles.NewAsync());
        string path = await SaveAs(vm, ".doeprj");

        // The new project's trail holds its own save, none of the earlier project's.
        Assert.Single((await ProjectFile.ReadAsync(path)).AuditLines);
    }
}
