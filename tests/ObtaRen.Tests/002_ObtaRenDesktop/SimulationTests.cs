using System;
using System.Globalization;
using System.Linq;
using ObtaRen.Core.Simulation;
using ObtaRen.Desktop.ViewModels;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>
/// The simulation jobs: responses simulated from typed equations, the Monte-Carlo and the grid
/// simulation of the fitted 2² model (y = 17 + 5·A + 3·B, coded), and their CSV tables.
/// </summary>
[Collection("Loc")]
public class SimulationTests
{
    /// <summary>The CSV's data rows, split into numbers.</summary>
    private static double[][] CsvRows(string csv)
        => csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Select(line => line.Trim().Split(';').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();

    [Fact]
    public void SimulateResponses_FromATypedEquation_FillsTheTableWithItsValuesPlusNoise()
    {
        // A runs 0..10, B 1..2 (natural): y = 3 + 2·A + 10·B gives 13, 33, 23, 43 at the four corners.
        var vm = AnalysisTests.TwoSquared([[null], [null], [null], [null]]);
        var y = Assert.Single(vm.Responses);
        y.SimulationEquation = "Y = 3 + 2*A + 10*B";
        Assert.False(y.EquationHasError);
        // A linear equation is reported as degree 1.
        Assert.Contains("(degree 1)", y.EquationMeaning);
        // The noise is small: every value stays within 0.1 of the equation yet differs from it.
        vm.NoiseSd = 0.01;

        vm.SimulateResponsesCommand.Execute(null);

        Assert.False(vm.StatusIsError);
        var values = vm.DesignRows.Select(r => Convert.ToDouble(r.Cells[3], CultureInfo.InvariantCulture)).ToArray();
        Assert.All(values.Zip(new[] { 13.0, 33, 23, 43 }), p => Assert.Equal(p.Second, p.First, 0.1));
        // Noise was added, so the first value is not exactly 13.
        Assert.NotEqual(13.0, values[0]);
    }

    [Fact]
    public void SimulateResponses_EquationWithATypo_ShowsTheErrorAndSimulatesNothing()
    {
        var vm = AnalysisTests.TwoSquared([[null], [null], [null], [null]]);
        var y = vm.Responses[0];
        y.SimulationEquation = "Y = 2*A + 3*Bb";

        Assert.True(y.EquationHasError);
        Assert.True(y.HasEquationMeaning);
        // On error the meaning text names the unknown symbol Bb.
        Assert.Contains("Bb", y.EquationMeaning);

        vm.SimulateResponsesCommand.Execute(null);
        Assert.True(vm.StatusIsError);
        // Nothing is written on error, so every response cell stays empty.
        Assert.All(vm.DesignRows, r => Assert.Null(r.Cells[3]));
    }

    [Fact]
    public void MonteCarlo_AtTheSettings_CentresOnTheModel_AndTheCsvHoldsTheDraws()
    {
        // At A = 0.5, B = -1 (coded) the model gives 17 + 2.5 - 3 = 16.5; A varies (normal, SD 0.1).
        var vm = AnalysisTests.EvaluatedTwoSquared();
        // No simulation has run yet, so there is no CSV.
        Assert.Null(vm.BuildSimulationTableCsv());
        Assert.Equal(new[] { "A", "B" }, vm.SimulatorRows.Select(r => r.Name));
        // The residual SD starts at the fit's RMSE, 2.
        Assert.Equal(2.0, Assert.Single(vm.SimulatorResponseRows).ResidualSd, 9);
        vm.SimulatorRows[0].Nominal = 0.5;
        vm.SimulatorRows[0].Spread = 0.1;
        vm.SimulatorRows[1].Nominal = -1;
        vm.SimulatorResponseRows[0].ResidualSd = 0.5;
        vm.SimulatorDraws = 2000;

        vm.RunSimulationCommand.Execute(null);

        Assert.True(vm.HasSimulatorResult);
        // The simulator settings stored with the project leave the results current; a changed measurement does not.
        Assert.False(vm.HasStaleResults);
        Assert.NotNull(vm.SimulatorDocument);
        Assert.Equal("Y", Assert.Single(vm.SimulatorPanels!).Response);
        var effect = Assert.Single(vm.SimulatorEffectPanels!);
        Assert.Equal("A", effect.FactorName);
        // The middle point of A's effect curve equals the model at the nominal settings, 16.5.
        Assert.Equal(16.5, effect.Series[0].Y[effect.Series[0].Y.Length / 2], 9);

        string csv = vm.BuildSimulationTableCsv()!;
        Assert.StartsWith("Draw;A;B;Y", csv);
        var rows = CsvRows(csv);
        Assert.Equal(2000, rows.Length);
        // Changing a measurement after the run makes the results stale; the CSV already built
        // keeps its rows.
        vm.DesignRows[0].Cells[3] = 11.0;
        Assert.True(vm.HasStaleResults);
        // B has no spread, so every draw keeps it at -1.
        Assert.All(rows, r => Assert.Equal(-1, r[2]));
        Assert.Equal(16.5, rows.Average(r => r[3]), 0.1);
        // SD of y: √((5·0.1)² + 0.5²) ≈ 0.71.
        double mean = rows.Average(r => r[3]);
        // (5·0.1)² + 0.5² = 0.25 + 0.25 = 0.5, so the expected SD is √0.5 ≈ 0.707; the sample SD
        // divides by n − 1.
        Assert.Equal(Math.Sqrt(0.5), Math.Sqrt(rows.Sum(r => (r[3] - mean) * (r[3] - mean)) / (rows.Length - 1)), 0.05);
    }

    [Fact]
    public void MonteCarlo_OfALogFit_RunsOnTheLogScale_WithTheSpecLimitCarriedOver()
    {
        var vm = AnalysisTests.TwoSquared([[10], [18], [14], [26]]);
        vm.Responses[0].UpperText = "20";
        vm.SelectedTransform = TransformChoice.Log;
        vm.EvaluateCommand.Execute(null);

        vm.RunSimulationCommand.Execute(null);

        var panel = Assert.Single(vm.SimulatorPanels!);
        Assert.Equal("Y [Log]", panel.Response);
        // The upper limit 20 becomes ln 20 ≈ 3.0 on the log scale; no lower limit was set, so it
        // is NaN.
        Assert.Equal(Math.Log(20), panel.UpperSpec, 12);
        Assert.True(double.IsNaN(panel.LowerSpec));
    }

    [Fact]
    public void GridSimulation_OverThreeLevelsOfA_GivesTheModelAtEachLevel_AndTheCsvHoldsEveryDraw()
    {
        // A at -1, 0, +1 with B at 0 and no noise: 12, 17, 22 in every draw.
        var vm = AnalysisTests.EvaluatedTwoSquared();
        // Three grid levels put A at -1, 0 and +1.
        vm.SimulatorRows[0].GridLevelsText = "3";
        vm.SimulatorRows[1].Distribution = InputDistribution.Uniform;
        vm.SimulatorResponseRows[0].ResidualSd = 0;
        // 3 cells × 10 draws = 30 rows.
        vm.GridDrawsPerCell = 10;

        vm.RunGridSimulationCommand.Execute(null);

        Assert.True(vm.HasGridResult);
        Assert.False(vm.HasStaleResults);
        Assert.NotNull(vm.GridSimulatorDocument);
        var rows = CsvRows(vm.BuildGridSimulationTableCsv()!);
        Assert.Equal(30, rows.Length);
        foreach (var (cell, a, y) in new[] { (1, -1.0, 12.0), (2, 0, 17), (3, 1, 22) })
            Assert.All(rows.Where(r => r[0] == cell), r => { Assert.Equal(a, r[1]); Assert.Equal(y, r[4], 9); });
    }

    [Fact]
    public void MonteCarlo_AfterTheResponseIsSwitchedToLog_TakesTheLogFitsResidualSd()
    {
        // The untransformed fit's RMSE is 2; a simulation stores it with the project; the log refit brings its own.
        var vm = AnalysisTests.EvaluatedTwoSquared();
        vm.RunSimulationCommand.Execute(null);

        // Switching the transform refits the response, so the SD of 2 stored by the first run must
        // not be kept.
        vm.AnalysisResponses[0].TransformChoice = TransformChoice.Log;
        vm.RunSimulationCommand.Execute(null);

        var fit = Assert.Single(vm.AnalysisResponses).Fit!;
        Assert.Equal(fit.RootMeanSquareError, Assert.Single(vm.SimulatorResponseRows).ResidualSd);
        // This checks that the log fit's RMSE really differs from 2, so the equality above proves
        // the SD was taken over.
        Assert.NotEqual(2.0, fit.RootMeanSquareError, 6);
    }
}
