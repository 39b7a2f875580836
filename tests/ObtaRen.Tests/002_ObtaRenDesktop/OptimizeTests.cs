using System;
using System.Linq;
using Dortetro.Output.Blocks;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Licensing;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The optimize job: after the evaluation, the settings that best meet the goals by desirability.</summary>
[Collection("Loc")]
public class OptimizeTests
{
    [Fact]
    public void Optimize_MaximizedResponse_FindsTheHighCorner_AndTheReportListsIt()
    {
        // y = 17 + 5·A + 3·B (coded) is largest at A = +1, B = +1: natural A = 10, B = 2, y = 25.
        // The bounds default to the observed range 10..26, so d = (25 - 10)/16 = 0.9375.
        var vm = AnalysisTests.EvaluatedTwoSquared();

        vm.OptimizeCommand.Execute(null);

        Assert.True(vm.HasOptimizeResult);
        Assert.Contains("A = 10", vm.OptimizeResultsText);
        Assert.Contains("B = 2", vm.OptimizeResultsText);
        Assert.Contains("predicted 25 ", vm.OptimizeResultsText);

        var section = vm.BuildFullReport().Document.Blocks.OfType<GroupBlock>()
            .Single(g => g.Title == DoeReportLabels.Default.OptimizationSection);
        var pairs = section.Children.OfType<KeyValueBlock>().SelectMany(b => b.Pairs).ToDictionary(p => p.Key, p => p.Value.ToString());
        Assert.Equal(0.9375.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture), pairs["Desirability"]);
        var settings = section.Children.OfType<TableBlock>().First();
        Assert.Equal(new[] { "A", "B" }, settings.Columns[0].Values.Select(v => v.ToString()));
        Assert.Equal(new[] { "10", "2" }, settings.Columns[1].Values.Select(v => v.ToString()));

        // The optimum belongs to the fits it was found on: evaluating again drops it.
        vm.EvaluateCommand.Execute(null);
        Assert.False(vm.HasOptimizeResult);
        Assert.Empty(vm.OptimizeResultsText);
    }

    [Fact]
    public void Viewer_IsRefusedTheOptimization()
    {
        var vm = AnalysisTests.EvaluatedTwoSquared();
        try
        {
            LicenseManager.OverrideForTests(new LicenseStatus { Mode = LicenseMode.Viewer, CanCreateDesigns = false });
            vm.OptimizeCommand.Execute(null);
            Assert.False(vm.HasOptimizeResult);
        }
        finally
        {
            LicenseManager.ResetForTests();
        }
    }
}
