using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class GeneratorTests
{
    [Fact]
    public void FullFactorial_2x2x2_has_eight_distinct_corners()
    {
        var d = new FullFactorialGenerator().Generate(Continuous(3)).Design;
        Assert.Equal(8, d.RunCount);
        // Each coded value has magnitude 1, so every run is a corner of the cube. Eight distinct
        // keys in eight runs means no corner repeats, and 2³ = 8 covers them all.
        Assert.All(Rows(d), r => Assert.All(r, v => Assert.Equal(1.0, Math.Abs(v))));
        Assert.Equal(8, Rows(d).Select(Key).Distinct().Count());
    }

    [Fact]
    public void FractionalFactorial_half_of_four_factors_has_D_equal_ABC_and_resolution_IV()
    {
        var r = new FractionalFactorialGenerator().Generate(Continuous(4), ["D=A*B*C"]);
        Assert.Equal(8, r.Design.RunCount);
        // The generator D = ABC makes column D the product of the first three columns in every
        // run, giving 2⁴⁻¹ = 8 runs. The defining word ABCD has length 4, hence resolution IV.
        Assert.All(Rows(r.Design), x => Assert.Equal(x[0] * x[1] * x[2], x[3]));
        Assert.Equal(4, r.Aliases!.Resolution);
    }

    [Fact]
    public void MinRunResolutionIV_is_a_foldover_of_2k_runs()
    {
        var d = new MinRunResolutionGenerator(4).Generate(Continuous(5)).Design;
        // The minimum-run resolution IV design for five factors has 2·5 = 10 runs.
        Assert.Equal(10, d.RunCount);
        var keys = Rows(d).Select(Key).ToHashSet();
        // Foldover check: the sign-reversed copy of every run must also be in the design.
        Assert.All(Rows(d), x => Assert.Contains(Key(x.Select(v => -v).ToArray()), keys));
    }

    [Fact]
    public void PlackettBurman_12_runs_for_11_factors_with_orthogonal_columns()
    {
        // Eleven two-level factors fit the 12-run design.
        Assert.Equal(12, PlackettBurmanGenerator.SmallestSize(11));
        var d = new PlackettBurmanGenerator().Generate(Continuous(11)).Design;
        Assert.Equal(12, d.RunCount);
        // The columns hold ±1 values, so a column dotted with itself sums to 12 and two different
        // columns sum to 0 (orthogonal).
        for (int i = 0; i < 11; i++)
            for (int j = 0; j < 11; j++)
                Assert.Equal(i == j ? 12 : 0, Column(d, i).Zip(Column(d, j), (a, b) => a * b).Sum(), 9);
    }

    [Fact]
    public void Ccd_places_axial_points_at_the_rotatable_alpha()
    {
        // Two factors: α = (2²)^(1/4) = √2.
        Assert.Equal(Math.Sqrt(2), CcdGenerator.RotatableAlpha(2), 9);
        var d = new CcdGenerator().Generate(Continuous(2), new CcdOptions { Type = CcdType.Rotatable, CenterPoints = 1 }).Design;
        // 2² = 4 corners, plus 4 axial runs, plus 1 centre point, makes 9 runs.
        Assert.Equal(9, d.RunCount);
        var axial = Enumerable.Range(0, d.RunCount).Where(r => d.RunKinds[r] == RunKind.Axial).ToList();
        Assert.Equal(4, axial.Count);
        // An axial run has one coordinate at ±α and the other at 0, so |a| + |b| equals α.
        Assert.All(axial, r => Assert.Equal(Math.Sqrt(2), Math.Abs(d.Coded[r, 0]) + Math.Abs(d.Coded[r, 1]), 9));
    }

    [Fact]
    public void BoxBehnken_three_factors_has_twelve_edge_runs_and_centres()
    {
        var d = new BoxBehnkenGenerator().Generate(Continuous(3), new BoxBehnkenOptions { CenterPoints = 3 }).Design;
        // Three factor pairs each give four ±1 sign combinations: 12 edge midpoints. With 3
        // centres that makes 15 runs.
        Assert.Equal(15, d.RunCount);
        // An edge run holds one factor at 0 and the other two at ±1.
        Assert.Equal(12, Rows(d).Count(x => x.Count(v => v == 0) == 1 && x.Count(v => Math.Abs(v) == 1) == 2));
        Assert.Equal(3, Rows(d).Count(x => x.All(v => v == 0)));
    }

    [Fact]
    public void Dsd_six_factors_has_13_runs_with_one_zero_per_foldover_run()
    {
        // Six factors give 2·6 + 1 = 13 runs: 12 foldover runs and one centre.
        Assert.Equal(13, DsdGenerator.RunCount(6));
        var d = new DsdGenerator().Generate(Continuous(6)).Design;
        Assert.Equal(13, d.RunCount);
        var nonCentre = Rows(d).Where(x => x.Any(v => v != 0)).ToList();
        Assert.Equal(12, nonCentre.Count);
        Assert.All(nonCentre, x => Assert.Equal(1, x.Count(v => v == 0)));
        var keys = nonCentre.Select(Key).ToHashSet();
        // Adding 0.0 turns −0.0 into +0.0 under IEEE rules. The negated zero then has the same
        // sign as the stored zero when the keys are built.
        Assert.All(nonCentre, x => Assert.Contains(Key(x.Select(v => -v + 0.0).ToArray()), keys));
    }

    [Fact]
    public void Taguchi_L4_for_three_two_level_factors_is_orthogonal()
    {
        var d = new TaguchiGenerator().Generate(Continuous(3)).Design;
        Assert.Equal(4, d.RunCount);
        // With two levels, each pair of columns must show all four level combinations across the
        // four runs.
        for (int i = 0; i < 3; i++)
            for (int j = i + 1; j < 3; j++)
                Assert.Equal(4, Rows(d).Select(x => (x[i], x[j])).Distinct().Count());
    }

    [Fact]
    public void RobustParameterDesign_crosses_inner_and_outer_arrays_with_default_names()
    {
        var control = Continuous(3);
        var noise = new List<Factor> { new ContinuousFactor("N1", 0, 1), new ContinuousFactor("N2", 0, 1), new ContinuousFactor("N3", 0, 1) };
        // Three control factors and three noise factors each get a 4-run array. Crossing them
        // gives 4 × 4 = 16 runs and 3 + 3 = 6 columns.
        var r = new RobustParameterDesignGenerator().Generate(control, noise);
        Assert.Equal(4, r.Inner.RunCount);
        Assert.Equal(4, r.Outer.RunCount);
        Assert.Equal(16, r.Crossed.RunCount);
        Assert.Equal(6, r.Crossed.FactorCount);
    }

    [Fact]
    public void LatinHypercube_puts_one_run_in_each_stratum_of_each_factor()
    {
        var d = new LatinHypercubeGenerator().Generate(Continuous(3), new LatinHypercubeOptions { Runs = 10, Seed = 3 }).Design;
        Assert.Equal(10, d.RunCount);
        // (v + 1) / 2 maps a coded value onto [0, 1], and ×10 with floor gives a stratum index.
        // For example, −0.85 → 0.075 → stratum 0. Min(9, …) keeps v = +1 in the last stratum. The
        // sorted indices must be exactly 0..9.
        for (int c = 0; c < 3; c++)
            Assert.Equal(Enumerable.Range(0, 10), Column(d, c).Select(v => Math.Min(9, (int)Math.Floor((v + 1) / 2 * 10))).OrderBy(s => s));
    }

    [Fact]
    public void Nested_design_has_product_of_counts_runs()
    {
        // 3 sites × 2 batches × 2 replicates gives 12 runs.
        var d = new NestedDesignGenerator().Generate(NestedDesignSpec.Parse("Site: 3 > Batch: 2 > n: 2")).Design;
        Assert.Equal(12, d.RunCount);
        // Per-site batch counts 1, 2 and 3 give 6 batches, each with one replicate.
        var unbalanced = new NestedDesignGenerator().Generate(NestedDesignSpec.Parse("Site: 3 > Batch: 1,2,3 > n: 1")).Design;
        Assert.Equal(6, unbalanced.RunCount);
    }

    [Fact]
    public void SimplexLattice_and_centroid_blends_sum_to_one()
    {
        var none = new MixtureAugmentationOptions { OverallCentroid = false, AxialCheckBlends = false };
        // A degree-2 lattice restricts each proportion to 0, ½ or 1. Three components give 6
        // blends.
        var lattice = new SimplexLatticeGenerator().Generate(Components(3), new SimplexLatticeOptions { Degree = 2, Augmentation = none }).Design;
        Assert.Equal(6, lattice.RunCount);
        Assert.All(Rows(lattice), x => { Assert.Equal(1, x.Sum(), 9); Assert.All(x, v => Assert.Contains(v, new[] { 0, 0.5, 1 })); });
        // 3 vertices, 3 binary midpoints and the overall centroid make 2³ − 1 = 7 blends.
        var centroid = new SimplexCentroidGenerator().Generate(Components(3), null, new SimplexCentroidOptions { Augmentation = none }).Design;
        Assert.Equal(7, centroid.RunCount);
        Assert.Contains(Rows(centroid), x => x.All(v => Math.Abs(v - 1.0 / 3) < 1e-9));
    }

    [Fact]
    public void ExtremeVertices_of_lower_bounded_simplex_are_its_three_vertices()
    {
        // A lower bound of 0.1 on each of three components leaves 1 − 0.3 = 0.7 to place. Each
        // vertex therefore gives one component 0.8.
        var d = new ExtremeVerticesGenerator().Generate(Components(3, 0.1)).Design;
        var vertices = Enumerable.Range(0, d.RunCount).Where(r => d.RunKinds[r] == RunKind.Corner).Select(r => Key(Row(d, r))).OrderBy(k => k);
        Assert.Equal(new[] { Key([0.1, 0.1, 0.8]), Key([0.1, 0.8, 0.1]), Key([0.8, 0.1, 0.1]) }.OrderBy(k => k), vertices);
    }

    [Fact]
    public void Capabilities_and_run_count_gates()
    {
        // Mixture designs reject continuous factors, and a single component is too few.
        Assert.Equal(DesignFit.UnsupportedFactorType, DesignCapabilities.MixtureOnly.Check(Continuous(2)));
        Assert.Equal(DesignFit.TooFewFactors, DesignCapabilities.MixtureOnly.Check(Components(1)));
        Assert.Equal(DesignFit.Ok, DesignCapabilities.MixtureOnly.Check(Components(3)));
        // 2³ corners + 2·3 axial + 2 centres.
        Assert.Equal(16, RunCountValidator.EstimateCcd(3, false, 2));
    }
}
