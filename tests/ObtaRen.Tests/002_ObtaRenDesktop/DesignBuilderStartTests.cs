using System;
using System.IO;
using System.Threading.Tasks;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;
using ObtaRen.Licensing;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The start jobs the design builder carries: new project, start screen, onboarding and auto-save.</summary>
[Collection("Loc")]
public class DesignBuilderStartTests
{
    /// <summary>
    /// Each view model gets its own fresh temp folder for auto-save, so no test sees another's
    /// snapshots. The interval defaults to two minutes.
    /// </summary>
    private static DesignBuilderViewModel NewVm(out string autoSaveDir, TimeSpan? interval = null)
    {
        autoSaveDir = Directory.CreateTempSubdirectory().FullName;
        return new DesignBuilderViewModel(new AutoSaveService(autoSaveDir,
            new AutoSaveOptions { Interval = interval ?? TimeSpan.FromMinutes(2) }));
    }

    /// <summary>
    /// Three coded runs in A (0 to 10) and B (1 to 2). No response values are stored, so Y stays
    /// empty after loading.
    /// </summary>
    private static string TwoFactorProject() => DoeProjectSerializer.Save(new DoeProject(
        DoeProjectSerializer.CurrentVersion,
        [new FactorSpec("A", "Numeric", 0, 10), new FactorSpec("B", "Numeric", 1, 2)],
        [new ResponseSpec("Y", "Maximize")],
        new DesignConfig("FullFactorial", "Rsm", "Linear", "", "", 2, "Circumscribed", 0, 3, "", 0, 0, 0, "DOptimal", 0),
        DesignCoded: [[-1, -1], [1, -1], [1, 1]],
        ProjectId: "p1"));

    [Fact]
    public void OpenThenNewProject_FillsTheTableThenEmptiesIt()
    {
        var vm = NewVm(out _);
        vm.IsStartScreenVisible = true;
        int structureChanges = 0;
        vm.TableStructureChanged += (_, _) => structureChanges++;

        // Loading the project hides the start screen, which was set visible above.
        vm.LoadProjectJson(TwoFactorProject(), "/tmp/p1.doeprj");
        Assert.Equal(new[] { Loc.T("Table.Run"), "A", "B", "Y" }, vm.ColumnHeaders);
        Assert.Equal(3, vm.DesignRows.Count);
        // Row 1 holds the coded run (1, −1), which is A = 10 and B = 1. Its run number is 2, and Y
        // is null because no response was saved.
        Assert.Equal(new object?[] { 2, 10.0, 1.0, null }, vm.DesignRows[1].Cells);
        Assert.False(vm.IsStartScreenVisible);

        vm.ResetToNewProject();
        Assert.Empty(vm.DesignRows);
        Assert.Null(vm.CurrentProjectPath);
        Assert.False(vm.IsDirty);
        // One structure change comes from the load and one from the reset.
        Assert.Equal(2, structureChanges);
        // An empty table gives no CSV and flags the status as an error.
        Assert.Null(vm.BuildCsv());
        Assert.True(vm.StatusIsError);
    }

    [Fact]
    public void StartScreen_ListsTheRecentProjectsByNameAndFolder()
    {
        var vm = NewVm(out _);
        string path = Path.Combine("work", "trials", "coating.doeprj");
        vm.SetRecentFiles([path, "b.doejson"]);
        Assert.Equal(2, vm.RecentFiles.Count);
        Assert.Equal("coating.doeprj", vm.RecentFiles[0].FileName);
        Assert.Equal(Path.Combine("work", "trials"), vm.RecentFiles[0].Directory);
    }

    [Fact]
    public void Onboarding_RunsThroughItsStepsAndCompletesOnce()
    {
        var vm = NewVm(out _);
        int completed = 0;
        vm.Onboarding.Completed += (_, _) => completed++;

        vm.Onboarding.Start();
        // A second Start while the tour is active still lets it finish after three steps, with one
        // Completed event.
        vm.Onboarding.Start();
        Assert.True(vm.Onboarding.IsActive);
        for (int i = 0; i < 3; i++) vm.Onboarding.NextCommand.Execute(null);
        Assert.False(vm.Onboarding.IsActive);
        Assert.Equal(1, completed);
        // A step past the end must not raise Completed again.
        vm.Onboarding.NextCommand.Execute(null);
        Assert.Equal(1, completed);
    }

    [Fact]
    public void AutoSaveTick_WritesASnapshotOfADirtyProjectUnlessSuspended()
    {
        // A zero interval lets each tick write a snapshot at once.
        var vm = NewVm(out string dir, TimeSpan.Zero);
        vm.LoadImportedProjectJson(TwoFactorProject());
        vm.AutoSave.Suspended = true;
        vm.AutoSaveTick();
        Assert.Empty(Directory.GetFiles(dir));

        vm.AutoSave.Suspended = false;
        vm.AutoSaveTick();
        var file = Assert.Single(Directory.GetFiles(dir));
        // The snapshot's file name starts with the project id, up to the first underscore.
        string projectId = Path.GetFileName(file).Split('_')[0];
        var latest = vm.AutoSave.FindLatestAutoSave(projectId);
        Assert.Equal(file, latest!.Path);
        Assert.Equal(3, DoeProjectSerializer.Load(vm.AutoSave.TryReadAutoSave(file)!).DesignCoded!.Length);

        // A corrupt snapshot reads back as null; it does not throw.
        File.WriteAllText(file, "{ broken");
        Assert.Null(vm.AutoSave.TryReadAutoSave(file));
    }

    [Fact]
    public async Task SaveAsContainer_ThenOpen_KeepsTheRunsAndAVerifiedAuditTrail()
    {
        var vm = NewVm(out _);
        vm.LoadImportedProjectJson(TwoFactorProject());
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trial" + DoeProjectContainer.Extension);
        vm.ProjectFiles.SaveAsPicker = () => Task.FromResult<string?>(path);
        Assert.True(await vm.ProjectFiles.SaveAsAsync());
        Assert.False(vm.IsDirty);
        Assert.Equal(path, vm.CurrentProjectPath);

        var reopened = NewVm(out _);
        Assert.True(await reopened.ProjectFiles.OpenPathAsync(path));
        Assert.Equal(3, reopened.DesignRows.Count);
        var audit = reopened.VerifyAuditTrail();
        Assert.True(audit.IsValid, string.Join("; ", audit.Issues));
        // A project saved once carries exactly one audit entry.
        Assert.Equal(1, audit.EntryCount);
    }

    [Fact]
    public void Viewer_IsRefusedANewOptimalDesign_AndTheWindowIsAskedForTheLicence()
    {
        var vm = NewVm(out _);
        vm.LoadImportedProjectJson(TwoFactorProject());
        LicenseBlockedEventArgs? blocked = null;
        vm.LicenseActionBlocked += (_, e) => blocked = e;
        string Kind() => DoeProjectSerializer.Load(vm.SaveProjectJson()).Config.DesignKind;
        // The licence override is process-wide, so it is always reset, even when an assertion
        // fails.
        try
        {
            LicenseManager.OverrideForTests(new LicenseStatus { Mode = LicenseMode.Viewer, CanCreateDesigns = false });
            vm.SwitchToOptimalAndGenerate();
            Assert.NotNull(blocked);
            // The blocked switch leaves the design kind unchanged.
            Assert.Equal("FullFactorial", Kind());

            blocked = null;
            LicenseManager.OverrideForTests(new LicenseStatus { Mode = LicenseMode.Trial, CanCreateDesigns = true, DaysRemaining = 12 });
            vm.SwitchToOptimalAndGenerate();
            Assert.Null(blocked);
            Assert.Equal("Optimal", Kind());
        }
        finally
        {
            LicenseManager.ResetForTests();
        }
    }
}
