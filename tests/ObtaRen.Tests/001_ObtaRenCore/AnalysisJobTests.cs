using ObtaRen.Core.Analysis;
using ObtaRen.Core.Audit;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Export;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Import;
using ObtaRen.Core.Models;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Transforms;
using ObtaRen.Core.Validation;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class AnalysisJobTests
{
    [Fact]
    public void Lack_of_fit_splits_residual_into_pure_error_and_lack_of_fit()
    {
        // x = −1, 0, +1 twice; group means 2, 5, 2. The straight line is y = 3 (SSE 18);
        // pure error 2 + 2 + 2 = 6 on 3 df; lack of fit 12 on 3 − 2 = 1 df; F = 12 / 2 = 6.
        double[][] rows = [[-1], [-1], [0], [0], [1], [1]];
        // The last two arguments are the line's residual sum of squares and its parameter count,
        // intercept and slope.
        var lof = LackOfFitTest.Compute(rows, [1, 3, 4, 6, 1, 3], 18, 2);
        Assert.Equal(6, lof.PureErrorSS, 9);
        Assert.Equal(3, lof.PureErrorDf);
        Assert.Equal(12, lof.LackOfFitSS, 9);
        Assert.Equal(1, lof.LackOfFitDf);
        Assert.Equal(6, lof.FStatistic, 9);
    }

    [Fact]
    public void Backward_selection_drops_the_inactive_terms()
    {
        // The 2² corners appear twice, giving eight runs, so the four-parameter model keeps 8 − 4
        // = 4 residual degrees of freedom for its p-values.
        var one = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        var design = CoreTestData.Matrix(Continuous(2), [.. Rows(one), .. Rows(one)]);
        double[] noise = [0.1, -0.1, 0.05, -0.05, -0.1, 0.1, -0.05, 0.05];
        // Only A drives y, and the noise stays within ±0.1, so only A's term should survive while
        // B and AB are dropped.
        double[] y = [.. Rows(design).Select((x, i) => 5 + 3 * x[0] + noise[i])];
        var result = ModelSelector.SelectByPValue(design, y, ModelSpec.Standard(2, RsmModelKind.TwoFactorInteraction), ["A", "B"]);
        Assert.Single(result.SelectedModel.Terms);
        Assert.Equal(2, result.DroppedTerms.Count);
    }

    [Fact]
    public void Profiler_traces_the_fitted_line_with_the_other_factor_held()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        var fit = RsmAnalyzer.Fit(d, [.. Rows(d).Select(x => 5 + 2 * x[0] - 3 * x[1])], ModelSpec.Standard(2, RsmModelKind.MainEffects));
        var profiler = new PredictionProfiler(fit, 2, null, d.Factors);
        // B is held at 0.5 while A is traced across five points, ending at +1.
        profiler.SetFactor(1, 0.5);
        var trace = profiler.Trace(0, 5);
        // At A = +1, B = 0.5: 5 + 2 − 1.5.
        Assert.Equal(5.5, trace.Y[^1], 9);
        // CurrentY is taken at A's current setting, 0, which gives 5 + 0 − 1.5 = 3.5.
        Assert.Equal(3.5, trace.CurrentY, 9);
    }

    private sealed class Linear(double slope) : IResponsePredictor
    {
        public double PredictNatural(IReadOnlyList<double> x) => 5 + slope * x[0];
    }

    [Fact]
    public void Pareto_front_of_agreeing_goals_is_the_single_best_point()
    {
        // Y1 = 5 + 2x reaches its upper bound 7 and Y2 = 5 + x reaches its bound 6, both at x =
        // +1. At x = −1 both sit at their lower bounds, so no point trades one goal against the
        // other.
        var responses = new[]
        {
            new DesirabilityResponse(new Linear(2), new Response("Y1", Goal.Maximize) { LowerBound = 3, UpperBound = 7 }),
            new DesirabilityResponse(new Linear(1), new Response("Y2", Goal.Maximize) { LowerBound = 4, UpperBound = 6 }),
        };
        var front = new ParetoFrontier().Compute(responses, Continuous(1));
        var best = Assert.Single(front.Solutions);
        Assert.Equal(1, best.Coded[0], 6);
        Assert.Equal(1, best.OverallDesirability, 6);
    }

    [Fact]
    public void Dsd_two_stage_finds_the_active_main_effects()
    {
        var d = new DsdGenerator().Generate(Continuous(6)).Design;
        // Only A and C, indices 0 and 2, carry effects. The sine adds deterministic noise of at
        // most 0.05, so the residuals are not all zero.
        double[] y = [.. Rows(d).Select((x, i) => 10 + 4 * x[0] - 3 * x[2] + 0.05 * Math.Sin(3 * i))];
        var result = DsdTwoStageAnalyzer.Analyze(d.Coded, y);
        Assert.Equal(DsdTwoStageStatus.Ok, result.Status);
        Assert.Equal([0, 2], result.ActiveFactors.OrderBy(i => i));
        // A 2³⁻¹ half fraction with C = AB holds no run's mirror image.
        var half = new FractionalFactorialGenerator().Generate(Continuous(3), ["C=A*B"]).Design;
        // Four zero responses, one per run of the half fraction; the expected status concerns the
        // design, not the response.
        Assert.Equal(DsdTwoStageStatus.NotAFoldOverDesign, DsdTwoStageAnalyzer.Analyze(half.Coded, new double[4]).Status);
    }

    [Fact]
    public void Prediction_workbook_is_read_back_as_a_spreadsheet()
    {
        var factors = new List<Factor> { new ContinuousFactor("T", 20, 80) };
        // The main-effects model has two coefficients, intercept 1 and T 2. T's range 20 to 80
        // centres at 50.
        byte[] bytes = PredictionWorkbook.Build(factors, ModelSpec.Standard(1, RsmModelKind.MainEffects), [new PredictionResponse("Y", [1, 2], ResponseTransform.None)]);
        // A random name in the temp folder keeps concurrent runs apart, and the finally block
        // always removes the file.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
        File.WriteAllBytes(path, bytes);
        try
        {
            Assert.True(TabularFileReader.IsSpreadsheet(path));
            // Without a header, row indices count from the sheet's first row.
            var table = XlsxTableReader.ReadFile(path, hasHeader: false);
            var rows = Enumerable.Range(0, table.RowCount).Select(r => table.Cell(r, 0).Text).ToList();
            // T stands twice in the first column: first as a factor setting and last as a model
            // term. IndexOf and LastIndexOf tell them apart.
            int factorRow = rows.IndexOf("T");
            // The setting starts at the centre of the range; the coefficients follow the model terms.
            Assert.Equal(50, table.Cell(factorRow, 2).Number);
            Assert.Equal(2, table.Cell(rows.LastIndexOf("T"), 2).Number);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Audit_csv_has_a_header_and_one_row_per_entry()
    {
        var labels = new AuditExportLabels("Audit", "Time", "User", "Action", "Detail", "Before", "After", "Version");
        // The detail contains a semicolon, yet the entry must still yield exactly one line.
        string csv = AuditExport.ToCsv([new AuditEntry("2026-01-01T00:00:00Z", "anna", "edit", "x; y", "-", "h1")], labels);
        // Dropping empty entries keeps a trailing newline from counting as a line.
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("Time", lines[0]);
        Assert.Contains("anna", lines[1]);
    }

    [Fact]
    public void Oq_certificate_and_traceability_matrix_are_produced()
    {
        // Verify never throws, so the single check must pass.
        var checks = new[] { new OqCheck { Id = "OQ-X-01", Name = "ok", Category = "c", Reference = "r", Tolerance = "t", CodeRefs = ["A.cs"], Verify = () => { } } };
        var report = OqRunner.Run(checks, "1.0");
        Assert.True(report.Results.Single().Passed);
        // Every PDF file begins with the bytes %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(OqCertificateBuilder.ToPdf(report), 0, 4));
        // The check's name stands in the first column, its id in the second.
        var table = OqCertificateBuilder.BuildDocument(report).Blocks.OfType<Dortetro.Output.Blocks.TableBlock>()
            .First(t => t.Headers.Contains("ID"));
        Assert.Equal("ok", table.Columns[0].Values[0].ToString());
        Assert.Equal("OQ-X-01", table.Columns[1].Values[0].ToString());
        string matrix = TraceabilityMatrixGenerator.Generate("# References\n", checks, []);
        Assert.Contains("OQ-X-01", matrix);
    }
}
