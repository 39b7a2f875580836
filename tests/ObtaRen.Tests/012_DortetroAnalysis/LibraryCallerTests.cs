using Dortetro.Analysis.DescriptiveStatistics;
using Dortetro.Analysis.TTest;
using Dortetro.ColorSchemes.Resolution;
using Dortetro.ColorSchemes.Services;
using Dortetro.DataTable.Operations;
using Dortetro.Desktop.OutputRendering.PlotSpecBuilders;
using Dortetro.Localization;
using Dortetro.Output.Builders;
using Dortetro.Output.Export;
using Dortetro.Preferences;
using Dortetro.Preferences.Migration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ObtaRen.Tests.Analysis;

/// <summary>The Dortetro libraries called on their own, as the README's example does.</summary>
public class LibraryCallerTests
{
    [Fact]
    public void DescriptiveStatistics_ShapiroWilk_OnASkewedSample()
    {
        var p = new DescriptiveStatisticsParameter
        {
            DataColumnNames = new(new[] { "v" }),
            DataColumns = new() { new() { 1, 1, 1, 1, 2, 2, 3, 5, 9, 20 } },
            PerformShapiroWilk = true,
        };

        var e = new DescriptiveStatisticsManager().PerformDescriptiveStatistics(p).ResultEntries[0];

        // Royston's AS R94, computed apart from the library: W = 0.660069, p = 0.000290.
        Assert.True(e.ShapiroWilkPerformed);
        Assert.Equal(0.660069, e.ShapiroWilkW, 5);
        Assert.Equal(0.000290, e.ShapiroWilkPValue, 5);
    }

    [Fact]
    public void OneSampleTTest_WithNormalityTests_TestsTheCentredValues()
    {
        var p = new TTestParameter(null!, TestPreferences.Service)
        {
            OneSample = true,
            ReferenceValue = 5,
            Data1 = new double[] { 4.8, 5.1, 5.6, 5.3, 4.9, 5.4 },
            PerformNormalDistributionTests = true,
        };

        var r = new TTestManager().PerformTTest(p);

        Assert.NotNull(r.NormalDistributionTestResult);
        Assert.True(r.NormalDistributionTestResult!.ShapiroWilksPerformed);
        Assert.Equal(0.0, r.Residuals.Sum(), 10);
    }

    [Fact]
    public void ReadmeExample_RunsATTestAndWritesItsDocumentAsPdf()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ttest.pdf");

        // Start-up calls a caller of the libraries makes once, before using them:
        AppDataMigrator.EnsureMigrated();                  // Preferences: before the first PreferencesService
        var preferences = new PreferencesService();
        var texts = new LocalizationService(               // Localization: the analyses' and outputs' texts
            new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance),
            typeof(LocalizationService).Assembly);
        texts.SetLanguage("en");
        Loc.Initialize(texts);
        PlotSpecJson.Initialize(new ColorResolver(new ColorSchemeService(), preferences.Current)); // GraphicPlots: plot colours
        TableOperationsBootstrap.EnsureRegistered();       // DataTable: before TableOperationFactory

        // One analysis: a one-sample t-test against 5, with normality tests.
        var result = new TTestManager().PerformTTest(new TTestParameter(null!, preferences)
        {
            OneSample = true,
            ReferenceValue = 5,
            Data1 = new double[] { 4.8, 5.1, 5.6, 5.3, 4.9, 5.4 },
        });

        // Its output document, written as a PDF.
        var document = new OutputDocumentBuilder("One-sample t-test")
            .Param("t", result.TStat)
            .PValue("p", result.PValue)
            .Significance(result.PValue)
            .AssumptionPValue("Shapiro-Wilk p", result.NormalDistributionTestResult!.ShapiroWilksPValue)
            .Build();
        DocumentPdfExporter.WriteTo(path, document);

        Assert.StartsWith("%PDF", File.ReadAllText(path)[..4]);
    }
}
