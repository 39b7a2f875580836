using Dortetro.DataTable.DataTableTransformation;
using Xunit;
using static ObtaRen.Tests.DataTable.TestTables;

namespace ObtaRen.Tests.DataTable;

public class DataTableTransformationTests
{
    [Fact]
    public void In_place_sort_puts_missing_last_and_moves_row_marks_along()
    {
        var rows = new[] { new object?[] { 3.0 }, new object?[] { null }, new object?[] { 1.0 } };
        var entries = new[] { new SortColumnEntry { ColumnName = "Y", IsNumeric = true } };
        var (sorted, permutation) = SortComparer.StableSortWithPermutation(rows!, entries, new() { ["Y"] = 0 });
        Assert.Equal(new object?[] { 1.0, 3.0, null }, sorted.Select(r => r[0]));
        // Entry i is the source index of sorted row i, so the null from row 1 comes last.
        Assert.Equal(new[] { 2, 0, 1 }, permutation);

        var s = Groups();
        s.SetRowExcluded(1, true);   // the row holding Y = 1
        // Row 1 is excluded; under the new order 1, 2, 0 it moves to position 0, and the mark
        // moves with it.
        s.PermuteRowSidecar(new[] { 1, 2, 0 });
        Assert.True(s.IsRowExcluded(0));
        Assert.False(s.IsRowExcluded(1));
    }
}
