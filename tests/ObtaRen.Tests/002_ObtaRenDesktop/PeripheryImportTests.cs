using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Import;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Responses;
using ObtaRen.Desktop.Import;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>A Design-Expert import turned into a project (J26).</summary>
public class PeripheryImportTests
{
    /// <summary>
    /// The converter replaces the design and model kinds from the import, so only the other fields
    /// matter here.
    /// </summary>
    private static readonly DesignConfig BaseConfig =
        new("FullFactorial", "Design", "MainEffects", "", "Quadratic", 2, "Rotatable", 3, 2, "", 10, 1, 8, "D", 1.0);

    private static DesignExpertImportResult Import(double[][] rows, string? changesB)
    {
        var factors = new List<Factor> { new ContinuousFactor("A", 10, 30), new ContinuousFactor("B", 0, 1) };
        var coded = new double[rows.Length, 2];
        for (int r = 0; r < rows.Length; r++) { coded[r, 0] = rows[r][0]; coded[r, 1] = rows[r][1]; }
        var matrix = new DesignMatrix(factors, coded, Enumerable.Repeat(RunKind.Corner, rows.Length).ToList());
        // The second run is marked Ignored, and each run's response is its index plus 0.5, so
        // values can be checked run by run.
        var runs = rows.Select((row, i) => new ImportedRun(i + 1, i + 1, 1, "", "", i == 1 ? "Ignored" : "Normal",
            [row[0], row[1]], [i + 0.5])).ToList();
        var design = new ImportedDesign
        {
            Name = "dx",
            Kind = ImportedDesignKind.CentralComposite,
            Factors = [new ImportedFactor("A", "", "Numeric", "", factors[0]), new ImportedFactor("B", "", "Numeric", changesB, factors[1])],
            Responses = [new ImportedResponse("Y", "", null, new Response("Y", Goal.Maximize))],
            Runs = runs,
            Matrix = matrix,
        };
        return new DesignExpertImportResult(design, [], []);
    }

    [Fact]
    public void Project_carries_the_coded_runs_responses_and_ignored_runs()
    {
        // 3×3 full factorial: three levels per factor, 9 runs ≥ 6 quadratic terms in two factors.
        double[][] rows = [.. from a in new[] { -1.0, 0, 1 } from b in new[] { -1.0, 0, 1 } select new[] { a, b }];

        DoeProject project = DesignExpertProjectConverter.ToProject(Import(rows, changesB: "Very Hard"), BaseConfig);

        Assert.Equal(rows, project.DesignCoded);
        Assert.Equal(["Y"], project.SimulatedResponseNames);
        Assert.Equal(Enumerable.Range(0, 9).Select(i => (double?)(i + 0.5)), project.SimulatedValues!.Select(v => v[0]));
        // The ignored second run is the only exclusion, at zero-based index 1.
        Assert.Equal(1, Assert.Single(project.RunExclusions!).RunIndex);
        Assert.Equal("CentralComposite", project.Config.DesignKind);
        Assert.Equal("Quadratic", project.Config.ModelKind);
        Assert.Equal(Changeability.Easy, Enum.Parse<Changeability>(project.Factors[0].Changeability!));
        Assert.Equal(Changeability.VeryHardToChange, Enum.Parse<Changeability>(project.Factors[1].Changeability!));
    }

    [Fact]
    public void Two_level_runs_cannot_carry_a_quadratic_model()
    {
        // 2² with 9 runs: enough runs for 6 terms, but only two levels per factor.
        double[][] rows = [[-1, -1], [1, -1], [-1, 1], [1, 1], [-1, -1], [1, -1], [-1, 1], [1, 1], [1, 1]];

        DoeProject project = DesignExpertProjectConverter.ToProject(Import(rows, changesB: null), BaseConfig);

        // With only two levels per factor the quadratic terms cannot be estimated, so the model
        // falls back to two-factor interactions.
        Assert.Equal("TwoFactorInteraction", project.Config.ModelKind);
    }
}
