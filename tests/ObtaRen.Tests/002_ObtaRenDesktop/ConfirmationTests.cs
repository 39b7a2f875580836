using System.Linq;
using Dortetro.Output.Blocks;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The confirmation job: runs measured after the evaluation are checked against the fit's prediction interval.</summary>
[Collection("Loc")]
public class ConfirmationTests
{
    [Fact]
    public void Check_RunsAtTheHighCorner_OneInsideAndOneOutsideThePredictionInterval_AndTheReportListsThem()
    {
        // y = 17 + 5·A + 3·B predicts 25 at A = 10, B = 2 (coded +1, +1). MSE = 4 on 1 df, leverage 3/4,
        // so the 95% interval is 25 ± t(0.975; 1)·2·√1.75 = 25 ± 12.706·2.6458 ≈ [-8.62; 58.62].
        var vm = AnalysisTests.EvaluatedTwoSquared();

        vm.ConfirmationTableText = "A\tB\tY\n10\t2\t25\n10\t2\t60\n";
        Assert.Equal(2, vm.ConfirmationRuns.Count);
        Assert.True(vm.HasConfirmationRuns);

        vm.CheckConfirmationCommand.Execute(null);

        var (inside, outside) = (vm.ConfirmationRuns[0], vm.ConfirmationRuns[1]);
        Assert.True(inside.WithinPi);
        Assert.False(outside.WithinPi);
        Assert.Equal(25.0.ToString(System.Globalization.CultureInfo.CurrentCulture), inside.PredictedText);
        Assert.Equal(35.0.ToString(System.Globalization.CultureInfo.CurrentCulture), outside.ResidualText);
        Assert.StartsWith("[-8.6", inside.PiText.Replace(',', '.'));
        Assert.Contains("1 of 2", vm.ConfirmationSummaryText);

        var section = vm.BuildFullReport().Document.Blocks.OfType<GroupBlock>().Single(g => g.Title == Loc.T("Report.Confirmation"));
        var table = section.Children.OfType<TableBlock>().Single();
        Assert.Equal(new[] { "yes", "no" }, table.Columns.Last().Values.Select(v => v.ToString()));

        // The runs are checked against the results, not fitted: the results stay current, and
        // the runs are saved with the project.
        Assert.False(vm.HasStaleResults);
        vm.LoadProjectJson(vm.SaveProjectJson(), null);
        Assert.Equal(new[] { "25", "60" }, vm.ConfirmationRuns.Select(r => r.ObservedText));
        Assert.Equal("A = 10, B = 2", vm.ConfirmationRuns[0].SettingsText);
    }

    [Fact]
    public void Table_WithAnUnknownColumn_IsRefusedWithAMessage_AndLeavesTheRuns()
    {
        var vm = AnalysisTests.EvaluatedTwoSquared();
        vm.ConfirmationTableText = "A\tB\tY\n10\t2\t25\n";

        vm.ConfirmationTableText = "A\tC\tY\n10\t2\t25\n";

        Assert.True(vm.StatusIsError);
        Assert.Contains("C", vm.StatusMessage);
        Assert.Single(vm.ConfirmationRuns);
    }
}
