using Dortetro.DataTable;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Preprocessing;
using Dortetro.DataTable.Recoding;
using Xunit;
using static ObtaRen.Tests.DataTable.TestTables;

namespace ObtaRen.Tests.DataTable;

public class ArrowDataTableStoreTests
{
    [Fact]
    public void Cells_are_read_written_excluded_and_undone()
    {
        // Groups() holds Group b, a, b and Y 3, 1, 2 in mg, with Y at column index 1.
        IDataStore s = Groups();
        Assert.Equal(3, s.RowCount);
        Assert.Equal(new object?[] { "b", "a", "b" }, Column(s, "Group"));
        Assert.Equal("mg", s.GetColumnMetadata("Y").Unit);

        s.SetValue(0, "Y", 5.0);
        Assert.Equal(5.0, s.GetValue(0, 1));
        ((ArrowDataTableStore)s).Undo();
        Assert.Equal(3.0, s.GetValue(0, 1));

        ((ArrowDataTableStore)s).SetRowExcluded(1, true);
        // Excluding a row keeps its cells, but the vectors read it as NaN or null.
        Assert.Equal(new[] { 3.0, double.NaN, 2.0 }, s.GetNumericVector("Y"));
        Assert.Equal(new[] { "b", null, "b" }, s.GetCategoricalVector("Group"));
    }

    [Fact]
    public void Computed_column_follows_its_source()
    {
        var s = Groups();
        s.AddComputedColumn("Z", "[Y] * 2 + [Y2]");
        // Y2 holds 30, 10, 20: 2·3 + 30 = 36, 2·1 + 10 = 12, 2·2 + 20 = 24.
        Assert.Equal(new[] { 36.0, 12.0, 24.0 }, s.GetNumericVector("Z"));

        s.SetValue(0, "Y", 10.0);
        // The formula reruns after the edit: 2·10 + 30 = 50.
        Assert.Equal(50.0, s.GetValue(0, "Z"));
    }

    [Fact]
    public void Column_type_change_converts_the_cells()
    {
        var s = Of(("Code", new object[] { "1.5", "x", "2" }));
        s.SetColumnType(0, "Numerical");
        Assert.IsType<NumericColumn>(s.GetColumn("Code"));
        // Text that is not a number becomes NaN instead of failing the conversion.
        Assert.Equal(new[] { 1.5, double.NaN, 2.0 }, s.GetNumericVector("Code"));
    }

    [Fact]
    public void Json_round_trip_keeps_cells_metadata_pipelines_and_recodings()
    {
        var s = Groups();
        s.SetPreprocessingPipeline("Y", new PreprocessingStep[] { new TransformLog("Y", LogBase.Log2, 0.5) });
        var def = new RecodingDefinition { SourceColumnName = "Group" };
        def.Pipeline.Rules.Add(new CaseTransformRule { Mode = CaseMode.Upper });
        s.SetColumnRecoding("GroupUp", def);

        var back = ArrowDataTableJson.Deserialize(ArrowDataTableJson.Serialize(s));

        Assert.Equal(new object?[] { 3.0, 1.0, 2.0 }, Column(back, "Y"));
        Assert.Equal(new object?[] { "b", "a", "b" }, Column(back, "Group"));
        Assert.Equal("mg", back.GetColumnMetadata("Y").Unit);
        Assert.Equal(new TransformLog("Y", LogBase.Log2, 0.5), Assert.Single(back.GetPreprocessingPipeline("Y")));
        var rule = Assert.IsType<CaseTransformRule>(Assert.Single(back.GetColumnRecoding("GroupUp").Pipeline.Rules));
        Assert.Equal(CaseMode.Upper, rule.Mode);
    }
}
