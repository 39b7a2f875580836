using Dortetro.DataTable;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Operations;
using Xunit;
using static ObtaRen.Tests.DataTable.TestTables;

namespace ObtaRen.Tests.DataTable;

public class TableOperationTests
{
    /// <summary>
    /// Registers the operations before the factory lookup, and puts the operation's error text in
    /// the failure message.
    /// </summary>
    private static IDataStore Run(string key, ITableOperationParameters p, params IDataStore[] inputs)
    {
        TableOperationsBootstrap.EnsureRegistered();
        var result = TableOperationFactory.Create(key).Execute(inputs, p);
        Assert.True(result.Success, result.Error);
        return result.Value;
    }

    [Fact]
    public void Sort_orders_rows_by_key_then_original_order()
    {
        // Groups() rows are (b,3), (a,1), (b,2). Group ascending puts "a" first, then Y descending
        // orders the two "b" rows as 3 before 2.
        var r = Run(SortOperation.Key, new SortOperationParameters
        {
            Keys = new[] { new SortKey { Column = "Group" }, new SortKey { Column = "Y", Ascending = false } },
        }, Groups());
        Assert.Equal(new object?[] { "a", "b", "b" }, Column(r, "Group"));
        Assert.Equal(new object?[] { 1.0, 3.0, 2.0 }, Column(r, "Y"));
    }

    [Fact]
    public void Full_outer_join_keeps_unmatched_rows_of_both_sides()
    {
        // Key 1 is only on the left and key 3 only on the right, so each side has one unmatched
        // row.
        var left = Of(("K", new object[] { 1.0, 2.0 }), ("A", new object[] { "x", "y" }));
        var right = Of(("K", new object[] { 2.0, 3.0 }), ("B", new object[] { "p", "q" }));
        var r = Run(JoinOperation.Key, new JoinOperationParameters
        {
            JoinType = JoinType.FullOuter,
            KeyPairs = new[] { new JoinKeyPair { LeftColumn = "K", RightColumn = "K" } },
        }, left, right);
        // The shared key column comes out once, filled from whichever side has the row. Text cells
        // with no partner are null.
        Assert.Equal(new[] { "K", "A", "B" }, ColumnNames(r));
        Assert.Equal(new object?[] { 1.0, 2.0, 3.0 }, Column(r, "K"));
        Assert.Equal(new object?[] { "x", "y", null }, Column(r, "A"));
        Assert.Equal(new object?[] { null, "p", "q" }, Column(r, "B"));
    }

    [Fact]
    public void Concat_by_position_puts_tables_side_by_side()
    {
        // Row counts differ (2 and 1), so the shorter table's numeric column is padded with NaN
        // rather than null.
        var r = Run(ConcatOperation.Key, new ConcatOperationParameters { MatchMode = ConcatMatchMode.ByPosition },
            Of(("A", new object[] { 1.0, 2.0 })), Of(("A", new object[] { 5.0 })));
        // A name that repeats across inputs gets the input's position as a suffix, here "_T2".
        Assert.Equal(new[] { "A", "A_T2" }, ColumnNames(r));
        Assert.Equal(new object?[] { 5.0, double.NaN }, Column(r, "A_T2"));
    }

    [Fact]
    public void Stack_melts_columns_into_label_and_value()
    {
        // Source columns go one after another, each kept in row order: Y is 3,1,2 and then Y2 is
        // 30,10,20.
        var r = Run(StackOperation.Key, new StackOperationParameters { SourceColumns = new[] { "Y", "Y2" } }, Groups());
        Assert.Equal(new object?[] { "Y", "Y", "Y", "Y2", "Y2", "Y2" }, Column(r, "Label"));
        Assert.Equal(new object?[] { 3.0, 1.0, 2.0, 30.0, 10.0, 20.0 }, Column(r, "Value"));
    }

    [Fact]
    public void Unstack_spreads_key_values_into_columns()
    {
        var longTable = Of(
            ("Id", new object[] { "s1", "s1", "s2", "s2" }),
            ("Time", new object[] { "t1", "t2", "t1", "t2" }),
            ("Y", new object[] { 1.0, 2.0, 3.0, 4.0 }));
        var r = Run(UnstackOperation.Key, new UnstackOperationParameters
        {
            IdColumns = { "Id" }, KeyColumns = { "Time" }, ValueColumns = { "Y" },
        }, longTable);
        Assert.Equal(new object?[] { "s1", "s2" }, Column(r, "Id"));
        // The spread columns are read by position because the test does not fix names derived from
        // the key values.
        Assert.Equal(new object?[] { 1.0, 3.0 }, Column(r, ColumnNames(r)[1]));
        Assert.Equal(new object?[] { 2.0, 4.0 }, Column(r, ColumnNames(r)[2]));
    }

    [Fact]
    public void Baseline_subtracts_the_first_value()
    {
        // The first row's Y is 3, so the values become 3-3=0, 1-3=-2 and 2-3=-1. Y2 is not listed
        // and stays as it was.
        var r = Run(BaselineOperation.Key, new BaselineOperationParameters
        {
            Columns = new[] { "Y" }, Method = BaselineMethod.SubtractFirst,
        }, Groups());
        Assert.Equal(new object?[] { 0.0, -2.0, -1.0 }, Column(r, "Y"));
        Assert.Equal(new object?[] { 30.0, 10.0, 20.0 }, Column(r, "Y2"));
    }

    [Fact]
    public void Normalize_maps_min_to_zero_and_max_to_hundred()
    {
        // Y min 1 maps to 0 and max 3 maps to 100; 2 maps to (2-1)/(3-1)*100 = 50.
        var r = Run(NormalizeOperation.Key, new NormalizeOperationParameters { Columns = new[] { "Y" } }, Groups());
        Assert.Equal(new object?[] { 100.0, 0.0, 50.0 }, Column(r, "Y"));
    }

    [Fact]
    public void Random_sample_without_replacement_draws_distinct_rows()
    {
        // A sample size equal to the row count draws every row exactly once without replacement.
        // Values are sorted, so the seeded order is not checked.
        var r = Run(RandomSampleOperation.Key, new RandomSampleOperationParameters { SampleSize = 3, Seed = 7 }, Groups());
        Assert.Equal(new[] { 1.0, 2.0, 3.0 }, Column(r, "Y").Cast<double>().Order());
    }

    [Fact]
    public void Combine_columns_stacks_the_values_with_their_source()
    {
        var r = Run(CombineColumnsOperation.Key, new CombineColumnsOperationParameters { SourceColumns = new[] { "Y", "Y2" } }, Groups());
        Assert.Equal(6, r.RowCount);
        // Output row order is not fixed by the test, so pairs are compared sorted.
        var pairs = Enumerable.Range(0, 6).Select(i => ((string)r.GetValue(i, "Source"), (double)r.GetValue(i, "Value")));
        Assert.Equal(new[] { ("Y", 1.0), ("Y", 2.0), ("Y", 3.0), ("Y2", 10.0), ("Y2", 20.0), ("Y2", 30.0) }, pairs.Order());
    }

    [Fact]
    public void Multi_series_stack_lines_up_the_series()
    {
        var r = Run(MultiSeriesStackOperation.Key, new MultiSeriesStackParameters
        {
            Series = new[] { new StackSeriesSpec { OutputColumnName = "V", SourceColumns = new[] { "Y", "Y2" } } },
            CarryAlongColumns = new[] { "Group" },
        }, Groups());
        Assert.Equal(6, r.RowCount);
        // "Index" holds the source column name, and the carried Group value repeats on each
        // stacked row.
        var rows = Enumerable.Range(0, 6).Select(i => ((string)r.GetValue(i, "Group"), (string)r.GetValue(i, "Index"), (double)r.GetValue(i, "V")));
        Assert.Equal(new[] { ("a", "Y", 1.0), ("a", "Y2", 10.0), ("b", "Y", 2.0), ("b", "Y", 3.0), ("b", "Y2", 20.0), ("b", "Y2", 30.0) }, rows.Order());
    }

    [Fact]
    public void Split_makes_one_value_column_per_split_value()
    {
        var longTable = Of(
            ("Id", new object[] { "s1", "s1", "s2", "s2" }),
            ("Phase", new object[] { "pre", "post", "pre", "post" }),
            ("Y", new object[] { 1.0, 2.0, 3.0, 4.0 }));
        var r = Run(SplitOperation.Key, new SplitOperationParameters
        {
            SplitColumns = new[] { "Phase" }, ValueColumns = new[] { "Y" }, CarryAlongColumns = new[] { "Id" },
        }, longTable);
        // One row per carry-along Id. Split columns are found by the split value inside their
        // names, since the exact format is not asserted.
        Assert.Equal(2, r.RowCount);
        Assert.Equal(new object?[] { "s1", "s2" }, Column(r, "Id"));
        var pre = ColumnNames(r).Single(n => n.Contains("pre"));
        var post = ColumnNames(r).Single(n => n.Contains("post"));
        Assert.Equal(new object?[] { 1.0, 3.0 }, Column(r, pre));
        Assert.Equal(new object?[] { 2.0, 4.0 }, Column(r, post));
    }
}
