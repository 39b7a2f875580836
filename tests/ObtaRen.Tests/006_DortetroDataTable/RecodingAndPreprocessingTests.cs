using Dortetro.DataTable.Preprocessing;
using Dortetro.DataTable.Recoding;
using Xunit;
using static ObtaRen.Tests.DataTable.TestTables;

namespace ObtaRen.Tests.DataTable;

public class RecodingAndPreprocessingTests
{
    [Fact]
    public void Categorical_recoding_turns_numeric_when_a_numeric_rule_follows()
    {
        var s = Of(("Level", new object[] { "lo", "hi", "lo" }));
        var map = new ValueMapRule();
        map.Mapping["lo"] = "1";
        map.Mapping["hi"] = "100";
        var def = new RecodingDefinition { SourceColumnName = "Level" };
        def.Pipeline.Rules.Add(map);
        // Log base 10 after the map: log10 1 = 0 and log10 100 = 2, and this numeric rule makes
        // the output column numerical.
        def.Pipeline.Rules.Add(new NumericTransformRule { Op = NumericOp.Log, ParamA = 10 });
        s.SetColumnRecoding("LevelLog", def);

        Assert.True(s.MaterializeColumnRecoding("LevelLog"));
        Assert.Equal(new[] { 0.0, 2.0, 0.0 }, s.GetNumericVector("LevelLog"));
        Assert.Equal("Numerical", s.GetColumnType(s.GetColumnIndex("LevelLog")));
    }

    [Fact]
    public void Numeric_recoding_replaces_an_existing_output_column()
    {
        var s = Groups();
        var def = new RecodingDefinition { SourceColumnName = "Y" };
        def.Pipeline.Rules.Add(new NumericTransformRule { Op = NumericOp.Clip, ParamA = 1.5, ParamB = 2.5 });
        // Y2 already exists, so the recoding overwrites it and the column count stays at three.
        s.SetColumnRecoding("Y2", def);

        Assert.True(s.MaterializeColumnRecoding("Y2"));
        Assert.Equal(3, s.ColumnCount);
        // Clipped to 1.5 to 2.5: 3 becomes 2.5, 1 becomes 1.5, and 2 is unchanged.
        Assert.Equal(new[] { 2.5, 1.5, 2.0 }, s.GetNumericVector("Y2"));
    }

    [Fact]
    public void Numeric_recoding_keeps_the_values_of_excluded_rows()
    {
        var s = Groups();
        // Materialising while row 1 is excluded still writes its clipped value, which shows once
        // the row is included again.
        s.SetRowExcluded(1, true);
        var def = new RecodingDefinition { SourceColumnName = "Y" };
        def.Pipeline.Rules.Add(new NumericTransformRule { Op = NumericOp.Clip, ParamA = 1.5, ParamB = 2.5 });
        s.SetColumnRecoding("Y2", def);

        Assert.True(s.MaterializeColumnRecoding("Y2"));
        s.SetRowExcluded(1, false);
        Assert.Equal(new[] { 2.5, 1.5, 2.0 }, s.GetNumericVector("Y2"));
    }

    [Fact]
    public void Numeric_column_is_binned_into_labels()
    {
        var s = Groups();
        var bins = new NumericBinRule();
        // A value of 2 sits on the edge of both bins and lands in high.
        bins.Bins.Add(new BinDefinition { Low = 0, High = 2, Label = "low" });
        bins.Bins.Add(new BinDefinition { Low = 2, High = 4, Label = "high" });
        var def = new RecodingDefinition { SourceColumnName = "Y" };
        def.Pipeline.Rules.Add(bins);
        s.SetColumnRecoding("Band", def);

        Assert.True(s.MaterializeColumnRecoding("Band"));
        Assert.Equal(new[] { "high", "low", "high" }, s.GetCategoricalVector("Band"));
    }

    [Fact]
    public void Pipeline_becomes_a_chain_of_computed_columns()
    {
        var s = Groups();
        // TransformCenter's column is not used; it centres the previous step's output 7, 3, 5
        // around their mean 5.
        string last = PreprocessingCompiler.Apply(s, new PreprocessingStep[]
        {
            new TransformLinear("Y", 2, 1),
            new TransformCenter("ignored"),
        });

        Assert.Equal("Y_lin2_1_centered", last);
        Assert.Equal(new[] { 7.0, 3.0, 5.0 }, s.GetNumericVector("Y_lin2_1"));
        Assert.Equal(new[] { 2.0, -2.0, 0.0 }, s.GetNumericVector(last));
    }

    [Fact]
    public void Linear_steps_with_other_parameters_do_not_reuse_a_column()
    {
        var s = Groups();
        PreprocessingCompiler.Apply(s, new PreprocessingStep[] { new TransformLinear("Y", 2, 1) });
        // Different parameters give a different column, so this holds 10·Y rather than the earlier
        // 2·Y + 1.
        string col = PreprocessingCompiler.Apply(s, new PreprocessingStep[] { new TransformLinear("Y", 10, 0) });

        Assert.Equal(new[] { 30.0, 10.0, 20.0 }, s.GetNumericVector(col));
    }

    [Theory]
    [InlineData(NormalizeOutput.Percent, new[] { 100.0, 0.0, 50.0 })]
    [InlineData(NormalizeOutput.Fraction, new[] { 1.0, 0.0, 0.5 })]
    public void Normalize_range_scales_min_to_max(NormalizeOutput output, double[] expected)
    {
        var s = Groups();
        // Min 1 and max 3, so 2 maps to (2 − 1)/(3 − 1) = 0.5, and Percent multiplies that by 100.
        string col = PreprocessingCompiler.Apply(s, new PreprocessingStep[] { new NormalizeRange("Y", Output: output) });
        Assert.Equal(expected, s.GetNumericVector(col));
    }
}
