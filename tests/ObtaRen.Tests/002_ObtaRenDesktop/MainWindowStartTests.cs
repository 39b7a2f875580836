using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Desktop.Views.Dialogs;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>App and main window on the headless platform: the start screen, a new project, the crash-report consent.</summary>
[Collection("Loc")]
public class MainWindowStartTests
{
    internal static (MainWindow Window, DesignBuilderViewModel Vm) Open()
    {
        // Each window gets its own temp folder, so autosaves of one test don't reach another.
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        // This is set before the window binds, so the window opens on the start screen.
        vm.IsStartScreenVisible = true;
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    private static string?[] VisibleTexts(Window window) => window.GetVisualDescendants()
        .OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToArray();

    [AvaloniaFact]
    public void MainWindow_OpensOnTheStartScreen_WithLabelsInWords()
    {
        var (window, _) = Open();
        Assert.IsType<App>(Application.Current);
        Assert.NotNull(window.FindControl<DataGrid>("DesignGrid"));

        var texts = VisibleTexts(window);
        Assert.Contains(Loc.T("Start.Title"), texts);
        Assert.Contains(Loc.T("Start.Recent"), texts);
        // The raw key must not show; an unknown key is displayed as itself.
        Assert.DoesNotContain("Start.Title", texts);
        window.Close();
    }

    [AvaloniaFact]
    public async Task NewProject_FromTheStartScreen_ShowsTheWorkingArea()
    {
        var (window, vm) = Open();
        var newButton = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsEffectivelyVisible && Equals(b.Content, Loc.T("Start.New")));
        // The command is executed directly rather than clicked. It may finish asynchronously,
        // hence the yield and the job run.
        newButton.Command!.Execute(newButton.CommandParameter);
        await Task.Yield();
        Dispatcher.UIThread.RunJobs();
        Assert.False(vm.IsStartScreenVisible);
        Assert.Contains(Loc.T("Main.DesignTable"), VisibleTexts(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task CrashConsent_IsOnlyGivenByTheAcceptButton()
    {
        var (window, _) = Open();
        // Each answer is awaited before the next dialog opens, so only one dialog is owned at a
        // time and Single finds it.
        foreach (var (button, expected) in new[] { ("AcceptButton", true), ("DeclineButton", false) })
        {
            // This is not awaited yet: the dialog has to be shown before its button can be
            // clicked.
            var answer = CrashConsentDialog.ShowAsync(window);
            Dispatcher.UIThread.RunJobs();
            var dialog = window.OwnedWindows.OfType<CrashConsentDialog>().Single();
            // Raising Click goes through the dialog's own handler, the same path as a user click.
            dialog.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(expected, await answer);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void Onboarding_WaitsForTheStartScreenToClose_ThenShowsItsFirstStep()
    {
        var (window, vm) = Open();
        // This is called while the start screen is up, so onboarding must stay inactive until it
        // closes.
        window.StartOnboardingIfFirstRun();
        Assert.False(vm.Onboarding.IsActive);

        vm.IsStartScreenVisible = false;
        // This runs the start that waited for the start screen to close.
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.Onboarding.IsActive);
        Assert.Contains(Loc.T("Onboarding.Step1"), VisibleTexts(window));
        window.Close();
    }
}
