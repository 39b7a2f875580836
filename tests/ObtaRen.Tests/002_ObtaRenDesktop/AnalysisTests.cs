using System;
using System.IO;
using System.Linq;
using Dortetro.Output.Blocks;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Responses;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Licensing;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The evaluate job: the measured responses of the design table are fitted through the builder.</summary>
[Collection("Loc")]
public class AnalysisTests
{
    /// <summary>A 2² factorial (A, B in coded ±1) with its measured responses (one, Y to be maximized, unless given).</summary>
    internal static DesignBuilderViewModel TwoSquared(double?[][] measured, ResponseSpec[]? responses = null, string model = "MainEffects")
    {
        // Each row of measured holds one value per response, in the order of responses.
        responses ??= [new ResponseSpec("Y", "Maximize")];
        Loc.Instance.Language = AppLanguage.En;
        LicenseManager.ResetForTests();
        var vm = new DesignBuilderViewModel(new AutoSaveService(Directory.CreateTempSubdirectory().FullName, new AutoSaveOptions()));
        vm.LoadProjectJson(DoeProjectSerializer.Save(new DoeProject(
            DoeProjectSerializer.CurrentVersion,
            [new FactorSpec("A", "Continuous", 0, 10), new FactorSpec("B", "Continuous", 1, 2)],
            responses,
            new DesignConfig("FullFactorial", "Rsm", model, "", "", 2, "Circumscribed", 0, 2, "", 0, 0, 0, "DOptimal", 0),
            DesignCoded: [[-1, -1], [1, -1], [-1, 1], [1, 1]],
            SimulatedResponseNames: responses.Select(r => r.Name).ToList(),
            SimulatedValues: measured,
            ProjectId: "p1")), null);
        return vm;
    }

    /// <summary>The 2² factorial with y = 10, 18, 14, 26 (Y to be maximized), evaluated untransformed.</summary>
    internal static DesignBuilderViewModel EvaluatedTwoSquared()
    {
        var vm = TwoSquared([[10], [18], [14], [26]]);
        vm.SelectedTransform = TransformChoice.None;
        vm.EvaluateCommand.Execute(null);
        return vm;
    }

    [Fact]
    public void Evaluate_TwoSquaredFactorial_GivesTheHandComputedCoefficients()
    {
        // y = 10, 18, 14, 26: b0 = 68/4 = 17, bA = (-10 + 18 - 14 + 26)/4 = 5, bB = (-10 - 18 + 14 + 26)/4 = 3;
        // the AB contrast (10 - 18 - 14 + 26)/4 = 1 is left as residual, ±1 per run, SS 4 on 1 df.
        var vm = EvaluatedTwoSquared();

        Assert.True(vm.HasEvalResult);
        var fit = Assert.Single(vm.AnalysisResponses).Fit!;
        Assert.Equal(new[] { 17.0, 5.0, 3.0 }, fit.Coefficients.Select(c => Math.Round(c.Estimate, 9)));
        Assert.Equal(4.0, fit.Anova.SsResidual, 9);
        // R² = 1 − 4 / 140, with SS total = (10−17)² + (18−17)² + (14−17)² + (26−17)² = 49 + 1 + 9
        // + 81 = 140.
        Assert.Equal(136.0 / 140.0, fit.RSquared, 9);
        Assert.StartsWith("Y", vm.EvalResultsText);
        Assert.NotNull(vm.Profiler);
        Assert.False(vm.HasStaleResults);

        // The prediction equations go to a workbook (an xlsx package); none without a model.
        Assert.Equal("PK"u8.ToArray(), vm.BuildPredictionWorkbook()![..2]);

        // A changed measurement makes the results stale; a new project drops them.
        vm.DesignRows[0].Cells[3] = 11.0;
        Assert.True(vm.HasStaleResults);
        vm.ResetToNewProject();
        Assert.Empty(vm.AnalysisResponses);
        Assert.False(vm.HasEvalResult);
        Assert.Null(vm.Profiler);
        Assert.Null(vm.BuildPredictionWorkbook());
    }

    [Fact]
    public void ProfilerSetting_TypedInNaturalUnits_MovesThePrediction()
    {
        // A runs 0..10: natural 5 is coded 0, natural 10 is coded +1, so the prediction goes from b0 = 17 to 17 + 5.
        var vm = EvaluatedTwoSquared();
        var a = vm.ProfilerSettings[0];
        // Natural is text in the current culture, so the expected value is formatted the same way.
        // A comma-decimal culture then passes too.
        Assert.Equal(("A", 5.0.ToString(System.Globalization.CultureInfo.CurrentCulture)), (a.Name, a.Natural));

        a.Natural = 10.0.ToString(System.Globalization.CultureInfo.CurrentCulture);
        a.CommitCommand.Execute(null);

        Assert.Equal(22.0, vm.Profiler!.CurrentPrediction, 9);
        Assert.Equal(1.0, vm.ProfilerSettings[0].Coded);

        // B dragged in the profiler plot to coded -1 (natural 1): the rows follow, 22 - 3 = 19.
        vm.Profiler.SetFactor(1, -1);
        vm.ProfilerFactorChangedCommand.Execute(new ObtaRen.Desktop.Controls.ProfilerFactorChange(1, -1));
        Assert.Equal(-1.0, vm.ProfilerSettings[1].Coded);
        Assert.Equal(1.0.ToString(System.Globalization.CultureInfo.CurrentCulture), vm.ProfilerSettings[1].Natural);
        Assert.Equal(19.0, vm.Profiler.CurrentPrediction, 9);
    }

    [Fact]
    public void ManualTerms_SortByPValue_AndATermTakenOut_IsFittedWithoutIt()
    {
        var vm = EvaluatedTwoSquared();
        Assert.Equal(new[] { "A", "B" }, vm.ManualTerms.Where(r => r.Cells[0].IsIncluded).Select(r => r.Label));

        vm.SortManualTermsCommand.Execute("p:0");
        // A comes first because it has the larger effect (5 against 3) with the same standard
        // error, so its p-value is smaller.
        Assert.Equal("A", vm.ManualTerms[0].Label);
        // Unticking B refits at once; no further Evaluate is run.
        vm.ManualTerms.Single(r => r.Label == "B").Cells[0].IsIncluded = false;

        // Without B: b0 = 17, bA = 5, and B's contrast (±3 per run) joins the residual: SS 4 + 36.
        var fit = Assert.Single(vm.AnalysisResponses).Fit!;
        Assert.Equal(new[] { 17.0, 5.0 }, fit.Coefficients.Select(c => Math.Round(c.Estimate, 9)));
        Assert.Equal(40.0, fit.Anova.SsResidual, 9);
        Assert.False(vm.ManualTerms.Single(r => r.Label == "B").Cells[0].IsIncluded);
    }

    [Fact]
    public void Viewer_IsRefusedTheEvaluation_AndTheWindowIsAskedForTheLicence()
    {
        var vm = TwoSquared([[10], [18], [14], [26]]);
        LicenseBlockedEventArgs? blocked = null;
        vm.LicenseActionBlocked += (_, e) => blocked = e;
        try
        {
            LicenseManager.OverrideForTests(new LicenseStatus { Mode = LicenseMode.Viewer, CanCreateDesigns = false });
            vm.EvaluateCommand.Execute(null);
            // The event is how the window learns that it has to ask for a licence.
            Assert.NotNull(blocked);
            Assert.False(vm.HasEvalResult);
            Assert.Empty(vm.AnalysisResponses);
        }
        finally
        {
            // Restores the licence so that later tests do not run in viewer mode.
            LicenseManager.ResetForTests();
        }
    }

    [Fact]
    public void BinomialResponse_IsFittedByTheLogisticGlm()
    {
        // 2, 8, 2, 8 successes of 10: p = 0.2 at A = -1 and 0.8 at A = +1 whatever B, so the
        // logistic fit is b0 = 0, bA = logit(0.8) = ln 4, bB = 0.
        var vm = TwoSquared([[2], [8], [2], [8]]);
        // Distribution and trials are set before evaluating. The values 2 and 8 are read as
        // successes out of 10.
        vm.Responses[0].Distribution = ResponseDistribution.Binomial;
        vm.Responses[0].Trials = 10;

        vm.EvaluateCommand.Execute(null);

        var response = Assert.Single(vm.AnalysisResponses);
        // A binomial response gets only the GLM; the linear fit stays null.
        Assert.Null(response.Fit);
        Assert.Equal(new[] { 0.0, Math.Log(4), 0.0 }, response.Glm!.Coefficients.Select(c => c.Estimate), new ToleranceComparer(1e-6));
    }

    [Fact]
    public void Report_WritesTheDesignSectionWithItsRuns()
    {
        var vm = TwoSquared([[10], [18], [14], [26]]);
        var labels = DoeReportLabels.Default;

        var report = vm.BuildFullReport();

        var design = report.Document.Blocks.OfType<GroupBlock>().Single(g => g.Title == labels.DesignSection);
        var pairs = design.Children.OfType<KeyValueBlock>().SelectMany(b => b.Pairs).ToDictionary(p => p.Key, p => p.Value.ToString());
        Assert.Equal(Loc.T("Enum.DesignKind.FullFactorial"), pairs[labels.TypeLabel]);
        Assert.Equal("4", pairs[labels.RunsLabel]);
        Assert.Equal(new[] { labels.RunLabel, "A", "B", "A (coded)", "B (coded)" }, design.Children.OfType<TableBlock>().Single().Headers);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void Report_OfAnEvaluatedProject_ExportsAsPdfWithItsResidualPlots()
    {
        var vm = TwoSquared([[10], [18], [14], [26]]);
        vm.EvaluateCommand.Execute(null);

        var report = vm.BuildFullReport();
        var images = ReportPlotRenderer.Render(report.Plots);
        var pdf = new ObtaRen.Core.Report.PdfReportExporter().Export(report.Document, Dortetro.Output.Export.ExportOptions.WithCurrentCulture(),
            images, DesignBuilderViewModel.BuildReportFooter());

        Assert.NotEmpty(report.Plots);
        Assert.Equal(report.Plots.Count, images.Count);
        // "%PDF" is the header every PDF file starts with.
        Assert.Equal("%PDF"u8.ToArray(), pdf[..4]);
    }

    private sealed class ToleranceComparer(double tolerance) : System.Collections.Generic.IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;

        /// <summary>
        /// A constant hash puts all values in one bucket, because equality within a tolerance does
        /// not fit a real hash.
        /// </summary>
        public int GetHashCode(double obj) => 0;
    }
}
