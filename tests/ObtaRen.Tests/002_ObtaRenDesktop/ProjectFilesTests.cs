using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>Project files through the window: recent projects, tampered files, project information, a recovered auto-save.</summary>
[Collection("Loc")]
public class ProjectFilesTests
{
    private static (MainWindow Window, DesignBuilderViewModel Vm) Open()
    {
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        vm.IsStartScreenVisible = true;
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    /// <summary>A saved container with one factor, as the file service writes it.</summary>
    private static string SavedContainer()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p.doeprj");
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        vm.LoadProjectJson(DoeProjectSerializer.Save(new DoeProject(1, [new FactorSpec("Temp", "Continuous", 20, 80)], [],
            new DesignConfig("FullFactorial", "Rsm", "Linear", "", "", 2, "Circumscribed", 0, 3, "", 0, 0, 0, "DOptimal", 0.0),
            ProjectId: Guid.NewGuid().ToString("N"))), null);
        File.WriteAllBytes(path, vm.BuildProjectContainer(path).Bytes);
        return path;
    }

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task ARecentProject_OnTheStartScreen_OpensWhenClicked()
    {
        string path = SavedContainer();
        var (window, vm) = Open();
        vm.SetRecentFiles([path]);
        Dispatcher.UIThread.RunJobs();
        var tile = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is RecentFileItem);
        Assert.True(tile.Command?.CanExecute(tile.CommandParameter));
        tile.Command!.Execute(tile.CommandParameter);
        await Until(() => vm.CurrentProjectPath == path);
        Assert.False(vm.IsStartScreenVisible);
        window.Close();
    }
}
