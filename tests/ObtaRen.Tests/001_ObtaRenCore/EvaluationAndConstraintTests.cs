using ObtaRen.Core.Constraints;
using ObtaRen.Core.Evaluation;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class EvaluationAndConstraintTests
{
    [Fact]
    public void Full_factorial_is_orthogonal_with_unit_vif_and_full_efficiency()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(3)).Design;
        var e = DesignEvaluator.Evaluate(d, ModelSpec.Standard(d.Factors, RsmModelKind.TwoFactorInteraction));
        Assert.Equal(8, e.Runs);
        Assert.Equal(7, e.Parameters);
        Assert.All(e.Vif.Values, v => Assert.Equal(1, v, 9));
        Assert.Equal(100, e.DEfficiency, 6);
    }

    [Fact]
    public void Screening_candidates_list_full_and_fractional_plans()
    {
        var c = DesignFamilyCatalog.ScreeningCandidates(5, 0);
        var runs = c.Select(x => x.Design.RunCount).ToList();
        // 2⁵ = 32, 2⁵⁻¹ = 16, 2⁵⁻² = 8, PB 8, DSD 2·6+1 = 13 (five factors use the order-6 conference matrix).
        Assert.Contains(32, runs);
        Assert.Contains(16, runs);
        Assert.Contains(8, runs);
        Assert.Contains(13, runs);
    }

    [Fact]
    public void Strategy_comparison_of_six_factors_favours_screening_first()
    {
        var r = StrategyComparison.Compare(6, 1);
        // Direct CCD on 6 factors: 2⁶⁻¹ + 2·6 + 3 centres = 47.
        Assert.Equal(47, r.Direct.TotalRuns);
        // 2⁶⁻² res IV (16) + CCD on 3 active factors (8 + 6 + 3) + 4 validation runs = 37.
        Assert.Equal(37, r.Sequential.TotalRuns);
        Assert.True(r.SequentialWins);
    }

    private static List<Factor> AB() => [new ContinuousFactor("A", 0, 10), new ContinuousFactor("B", 0, 10)];

    [Fact]
    public void Parsed_linear_constraint_reads_natural_units()
    {
        var parsed = ConstraintParser.Parse("A + B <= 10", AB());
        Assert.Equal(ConstraintForm.Linear, parsed.Form);
        var set = new ConstraintSet(parsed.Constraints);
        Assert.True(set.IsFeasible([-1, -1], AB()));   // 0 + 0
        Assert.True(set.IsFeasible([1, -1], AB()));    // 10 + 0
        Assert.False(set.IsFeasible([1, 1], AB()));    // 10 + 10
        Assert.False(ConstraintParser.TryParse("A + Q <= 1", AB(), out _, out _));
        // A leading minus negates the square: −A² + 50 ≥ 0 holds at A = 0 and fails at A = 10.
        var square = new ConstraintSet(ConstraintParser.Parse("-A^2 + 50 >= 0", AB()).Constraints);
        Assert.True(square.IsFeasible([-1, -1], AB()));
        Assert.False(square.IsFeasible([1, -1], AB()));
    }

    [Fact]
    public void Bracketed_not_constraint_forbids_only_its_corner()
    {
        var set = new ConstraintSet(ConstraintParser.Parse("nicht (A = niedrig und B = hoch)", AB()).Constraints);
        Assert.False(set.IsFeasible([-1, 1], AB()));
        Assert.True(set.IsFeasible([1, 1], AB()));
    }

    [Fact]
    public void Feasibility_of_half_square_blocks_one_corner_and_half_the_volume()
    {
        var set = new ConstraintSet(ConstraintParser.Parse("A + B <= 10", AB()).Constraints);
        var report = FeasibilityAnalyzer.Analyze(set, AB());
        Assert.Equal(4, report.CornersTotal);
        Assert.Equal(1, report.CornersBlocked);
        Assert.InRange(report.FeasibleVolumeFraction, 0.45, 0.55);
    }
}
