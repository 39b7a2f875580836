using Dortetro.DataTable.Selection;
using Dortetro.DataTable.Tidy.Migration;
using Dortetro.DataTable.Tidy.WideProjection;
using Dortetro.DataTable.Enums;
using Xunit;
using static ObtaRen.Tests.DataTable.TestTables;

namespace ObtaRen.Tests.DataTable;

public class SelectionAndTidyTests
{
    [Fact]
    public void Row_selection_toggles_adds_and_clears_per_store()
    {
        IRowSelectionService service = new RowSelectionService();
        var store = Guid.NewGuid();
        var seen = new List<int[]>();
        // Each event records its selection sorted, so the expected list does not depend on
        // insertion order.
        service.SelectionChanged += (_, e) => seen.Add(e.NewSelection.SelectedRowIndices.Order().ToArray());

        service.ToggleRow(store, 1);
        service.ToggleRow(store, 2);
        service.ToggleRow(store, 1);
        // AddRange unions 0 and 2 into the set {2}; a row already selected stays selected.
        service.AddRange(store, new[] { 0, 2 });

        Assert.Equal(new[] { 0, 2 }, service.GetSelection(store).SelectedRowIndices.Order());
        // A store with no selection reads as empty.
        Assert.Empty(service.GetSelection(Guid.NewGuid()).SelectedRowIndices);
        service.ClearSelection(store);
        Assert.Equal(new[] { new[] { 1 }, new[] { 1, 2 }, new[] { 2 }, new[] { 0, 2 }, Array.Empty<int>() }, seen);
    }

    [Fact]
    public void Wide_table_migrates_to_tidy_and_projects_back()
    {
        var wide = Groups();
        var plan = WideSchemaHeuristic.Suggest(new[]
        {
            new WideSchemaHeuristic.Column("Group", ColumnDataTypes.Categorical),
            new WideSchemaHeuristic.Column("Y", ColumnDataTypes.Numerical),
        });
        var tidy = WideToTidyMigrator.Migrate(wide, plan);
        // One tidy record per Y value, three in all.
        Assert.Equal(3, tidy.Count);

        IWideProjection projection = new GenericPivotProjection();
        var view = projection.Build(tidy);
        // Group b has two Y values, so Y is split into its replicates.
        Assert.Equal(new[] { "Group", "Y_1", "Y_2" }, view.Columns.Select(c => c.Header));
        Assert.Equal(2, view.RowCount);
        // Group a has one value, so its Y_2 cell is null.
        Assert.Equal(new object?[] { "a", 1.0, null }, Enumerable.Range(0, 3).Select(c => view.GetCell(0, c).Value));
        Assert.Equal(new object?[] { "b", 3.0, 2.0 }, Enumerable.Range(0, 3).Select(c => view.GetCell(1, c).Value));

        // Column 2 of row 0 is that empty Y_2 cell; the edit writes 4 into the tidy data, and a
        // rebuilt view shows it.
        Assert.True(projection.ApplyCellEdit(tidy, 0, 2, "4"));
        Assert.Equal(4.0, projection.Build(tidy).GetCell(0, 2).Value);
    }
}
