using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dortetro.Output.Blocks;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Controls.OutputRendering;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using Xunit;
using TextBlock = Avalonia.Controls.TextBlock;

namespace ObtaRen.Tests.Desktop;

/// <summary>The evaluation tab around each fit: the transform per response, predictions in the response's units, interpretation cards, prediction rows and influence tiles.</summary>
[Collection("Loc")]
public class EvaluationDisplayTests
{
    /// <summary>The evaluated 2² factorial (y = 10, 18, 14, 26) in the window, its evaluation tab in front.</summary>
    private static (MainWindow Window, DesignBuilderViewModel Vm) Shown()
    {
        var vm = AnalysisTests.EvaluatedTwoSquared();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        window.FindControl<TabItem>("EvaluationTab")!.IsSelected = true;
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    private static string Number(double value) => value.ToString("0.####", CultureInfo.CurrentCulture);

    [AvaloniaFact]
    public void TransformChosenForAResponse_FitsItAgainOnThatScale()
    {
        // ln y: b0 = ln(10·18·14·26)/4 = ln(65520)/4.
        var (window, vm) = Shown();
        var choice = window.FindControl<ItemsControl>("AnalysisResponsePanels")!.GetVisualDescendants().OfType<ComboBox>()
            .Single(c => c.IsEffectivelyVisible && c.ItemsSource is TransformChoice[]);

        choice.SelectedItem = TransformChoice.Log;
        Dispatcher.UIThread.RunJobs();

        var response = Assert.Single(vm.AnalysisResponses);
        Assert.Equal("Log", response.Transform.Name);
        Assert.Equal(Math.Log(65520) / 4, response.Fit!.Coefficients[0].Estimate, 9);
        // The choice holds for the next evaluation too.
        vm.EvaluateCommand.Execute(null);
        Assert.Equal(TransformChoice.Log, vm.AnalysisResponses[0].TransformChoice);
        Assert.Equal("Log", vm.AnalysisResponses[0].Transform.Name);
        window.Close();
    }

    [Fact]
    public void ProfilerAndReportOptimum_OfALogFit_AreInTheResponsesUnits()
    {
        // At the centre the log fit predicts b0 = ln(65520)/4 ≈ 2.77; in the data's units 65520^¼ ≈ 16 (the data run 10 … 26).
        var vm = AnalysisTests.TwoSquared([[10], [18], [14], [26]]);
        vm.SelectedTransform = TransformChoice.Log;
        vm.EvaluateCommand.Execute(null);

        Assert.Equal(Math.Pow(65520, 0.25), vm.Profiler!.CurrentPrediction, 9);
        var trace = vm.Profiler.Trace(0);
        Assert.InRange(Math.Pow(65520, 0.25), trace.CurrentLower, trace.CurrentUpper);

        // The report's optimum table gives the optimizer's own prediction: at A = B = +1, exp(b0 + bA + bB) = 26^¾·(10·18·14)^(-¼)·18^½·14^½ ≈ 25.8.
        vm.OptimizeCommand.Execute(null);
        var table = vm.BuildFullReport().Document.Blocks.OfType<GroupBlock>()
            .Single(g => g.Title == DoeReportLabels.Default.OptimizationSection)
            .Children.OfType<TableBlock>().Single(t => t.Headers.Contains(Loc.T("Report.Opt.Prediction")));
        string predicted = table.Columns[1].Values[0].ToString()!;
        Assert.Contains($"predicted {predicted} ", vm.OptimizeResultsText);
        Assert.InRange(double.Parse(predicted, CultureInfo.CurrentCulture), 25, 26);
    }

    [Fact]
    public void ConfirmationRun_WhoseIntervalHasNoValueInTheResponsesUnits_DoesNotConfirm()
    {
        // y = 10, 11, 12, 40 is fitted on the Box-Cox power λ = -2, z = (1 - y⁻²)/2, whose inverse (1 - 2z)^-½ has
        // no value beyond z = ½: the wide interval at the high corner (1 residual df) reaches past it.
        var vm = AnalysisTests.TwoSquared([[10], [11], [12], [40]]);
        vm.SelectedTransform = TransformChoice.BoxCox;
        vm.EvaluateCommand.Execute(null);
        vm.ConfirmationTableText = "A\tB\tY\n10\t2\t40\n";

        vm.CheckConfirmationCommand.Execute(null);

        var run = Assert.Single(vm.ConfirmationRuns);
        Assert.Equal("—", run.PiText);
        Assert.False(run.WithinPi);
        Assert.Empty(run.VerdictGlyph);
        Assert.Contains("0 of 1", vm.ConfirmationSummaryText);
        Assert.Contains(Loc.T("Confirm.NotConfirmed"), vm.ConfirmationSummaryText);
    }

    [AvaloniaFact]
    public void FitDocument_ShowsItsInterpretationCards()
    {
        // F = (136/2)/4 = 17 on (2, 1) df gives p ≈ 0.17; R² = 0.971 against Pred-R² = 1 - 64/140 = 0.543 is an overfit gap.
        var (window, _) = Shown();
        var cards = window.GetVisualDescendants().OfType<InterpretationCard>()
            .SelectMany(c => c.GetVisualDescendants().OfType<TextBlock>()).Select(t => t.Text).ToList();
        Assert.Contains(Loc.T("Interp.PValue.NotSig"), cards);
        Assert.Contains(Loc.T("Interp.Overfit"), cards);
        window.Close();
    }

    [AvaloniaFact]
    public void PredictionRows_AndInfluenceTiles_ShowTheFits()
    {
        // At the centre ŷ = 17, CI 17 ± t(0.975; 1)·√(4·¼) = 17 ± 12.7062; Y maximized over 10 … 26: d = 7/16.
        var (window, _) = Shown();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains($"CI [{Number(4.2938)} … {Number(29.7062)}]", texts);
        Assert.Contains("d = " + (7 / 16.0).ToString("0.###", CultureInfo.CurrentCulture), texts);

        // Each run of the 2² has leverage 3/4, below the limit 2·3/4.
        var leverage = window.GetVisualDescendants().OfType<ScatterPlotControl>().Single(p => p.YName == Loc.T("Diag.Leverage"));
        Assert.True(leverage.IsEffectivelyVisible);
        Assert.Equal(new[] { 0.75, 0.75, 0.75, 0.75 }, leverage.Y!.Select(h => Math.Round(h, 9)));
        Assert.Equal(1.5, leverage.ReferenceY, 9);
        Assert.Equal(new[] { 1.0, 2, 3, 4 }, leverage.X);
        window.Close();
    }

    [Fact]
    public void SqrtFit_WhoseIntervalReachesBelowZero_ShowsItFromZero_AroundItsPrediction()
    {
        // √y = 1, 2, 3, √30 on 1 residual df: at the centre and the low corner (A = 0, B = 1) the √y intervals run
        // from below 0, so in y's units they start at 0, not at the square of their lower bound (above the prediction).
        var vm = AnalysisTests.TwoSquared([[1], [4], [9], [30]]);
        vm.SelectedTransform = TransformChoice.Sqrt;
        vm.EvaluateCommand.Execute(null);
        vm.ConfirmationTableText = "A\tB\tY\n0\t1\t0.09\n";

        vm.CheckConfirmationCommand.Execute(null);

        var p = vm.Profiler!.CurrentPredictionWithIntervals;
        Assert.Equal(0, p.PiLower);
        Assert.InRange(p.Fit, p.PiLower, p.PiUpper);
        Assert.StartsWith($"PI [{Number(0)} … ", Assert.Single(vm.ProfilerPredictions).Prediction);
        var run = Assert.Single(vm.ConfirmationRuns);
        Assert.StartsWith($"[{Number(0)}; ", run.PiText);
        Assert.True(run.WithinPi);
    }
}
