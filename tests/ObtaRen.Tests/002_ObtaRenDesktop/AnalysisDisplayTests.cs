using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Licensing;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The evaluation tab of the main window: the evaluation document, the residual plots' run exclusion, the screening selection.</summary>
[Collection("Loc")]
public class AnalysisDisplayTests
{
    /// <summary>A 2² factorial plus a centre point, y = 10, 18, 14, 26 and 30, evaluated in the window.</summary>
    private static (MainWindow Window, DesignBuilderViewModel Vm) Evaluated()
    {
        Loc.Instance.Language = AppLanguage.En;
        LicenseManager.ResetForTests();
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        vm.LoadProjectJson(DoeProjectSerializer.Save(new DoeProject(
            DoeProjectSerializer.CurrentVersion,
            [new FactorSpec("A", "Continuous", 0, 10), new FactorSpec("B", "Continuous", 1, 2)],
            [new ResponseSpec("Y", "Maximize")],
            new DesignConfig("FullFactorial", "Rsm", "MainEffects", "", "", 2, "Circumscribed", 1, 2, "", 0, 0, 0, "DOptimal", 0),
            DesignCoded: [[-1, -1], [1, -1], [-1, 1], [1, 1], [0, 0]],
            SimulatedResponseNames: ["Y"],
            SimulatedValues: [[10], [18], [14], [26], [30]],
            ProjectId: "p1")), null);
        vm.SelectedTransform = TransformChoice.None;
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.EvaluateCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    private static string?[] VisibleTexts(Window window) => window.GetVisualDescendants()
        .OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToArray();

    [AvaloniaFact]
    public void Evaluate_ShowsTheEvaluationDocument_WithItsCoefficients()
    {
        // Intercept = mean of the five runs = 98 / 5 = 19.6; the A effect (-10 + 18 - 14 + 26) / 4 = 5.
        var (window, _) = Evaluated();
        var texts = VisibleTexts(window);
        Assert.Contains(Loc.T("Eval.Doc.Coefficients"), texts);
        Assert.Contains("19.6000", texts);
        Assert.Contains("5.0000", texts);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ExcludeRun_FromTheResidualPlot_EvaluatesAgainWithoutIt()
    {
        // Without the centre point (run 5) the 2² alone is left: b0 = 68 / 4 = 17, bA = 5, bB = 3.
        var (window, vm) = Evaluated();
        vm.ExclusionReasonPrompt = request => Task.FromResult<string?>("outlier " + request.RunNumber);
        var residualPlot = window.GetVisualDescendants().OfType<ClickablePlotView>()
            .First(p => p.IsEffectivelyVisible && p.SpecJson!.Contains("#%{customdata[0]}"));
        residualPlot.PointClickedCommand!.Execute(5);
        var exclude = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsEffectivelyVisible && Equals(b.Content, Loc.T("Exclude.Run.Button")));
        exclude.Command!.Execute(exclude.CommandParameter);
        await Task.Yield();
        Dispatcher.UIThread.RunJobs();

        Assert.True(vm.IsRunExcluded(4));
        var response = Assert.Single(vm.AnalysisResponses);
        Assert.Equal(new[] { 1, 2, 3, 4 }, response.RunNumbers);
        Assert.Equal(new[] { 17.0, 5.0, 3.0 }, response.Fit!.Coefficients.Select(c => System.Math.Round(c.Estimate, 9)));
        Assert.Contains("17.0000", VisibleTexts(window));
        vm.IsDirty = false; // no unsaved-changes dialog on close
        window.Close();
    }

    [AvaloniaFact]
    public void AdoptScreeningSelection_TakesTheClickedEffectsAsTheModel()
    {
        // Effects A = 10 and B = 6 in ascending order B, A: clicking point 1 of the half-normal plot picks A.
        // The model y = b0 + bA·A on the five runs: b0 = 98 / 5 = 19.6, bA = 5 (the centre point adds nothing to A).
        var (window, vm) = Evaluated();
        var halfNormal = window.GetVisualDescendants().OfType<ClickablePlotView>()
            .First(p => p.IsEffectivelyVisible && p.SpecJson!.Contains("customdata[2]"));
        halfNormal.PointClickedCommand!.Execute(1);
        Dispatcher.UIThread.RunJobs();
        var adopt = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsEffectivelyVisible && Equals(b.Content, Loc.T("Screening.Selection.Adopt")));
        adopt.Command!.Execute(adopt.CommandParameter);
        Dispatcher.UIThread.RunJobs();

        var fit = Assert.Single(vm.AnalysisResponses).Fit!;
        Assert.Equal(new[] { "Intercept", "A" }, fit.Coefficients.Select(c => c.Term));
        Assert.Equal(new[] { 19.6, 5.0 }, fit.Coefficients.Select(c => System.Math.Round(c.Estimate, 9)));
        vm.IsDirty = false; // no unsaved-changes dialog on close
        window.Close();
    }
}
