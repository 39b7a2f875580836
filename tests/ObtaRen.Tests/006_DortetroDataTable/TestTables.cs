using Dortetro.DataTable;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace ObtaRen.Tests.DataTable;

/// <summary>Small tables the data-table tests share.</summary>
internal static class TestTables
{
    /// <summary>Group (categorical) = b, a, b; Y = 3, 1, 2; Y2 = 30, 10, 20.</summary>
    public static ArrowDataTableStore Groups()
    {
        // Rows b, a, b are deliberately not in Group order, so sorting visibly moves them.
        var s = new ArrowDataTableStore();
        s.BeginBulkLoad();
        s.AddColumn("Group", typeof(string), new ColumnMetadata { DataType = ColumnDataTypes.Categorical });
        // Only Y carries a unit.
        s.AddColumn("Y", typeof(double), new ColumnMetadata { DataType = ColumnDataTypes.Numerical, Unit = "mg" });
        s.AddColumn("Y2", typeof(double), new ColumnMetadata { DataType = ColumnDataTypes.Numerical });
        s.AddRow(new object[] { "b", 3.0, 30.0 });
        s.AddRow(new object[] { "a", 1.0, 10.0 });
        s.AddRow(new object[] { "b", 2.0, 20.0 });
        s.EndBulkLoad();
        return s;
    }

    /// <summary>One table from columns given as (name, values); doubles make a numerical column.</summary>
    public static ArrowDataTableStore Of(params (string Name, object[] Values)[] columns)
    {
        var s = new ArrowDataTableStore();
        foreach (var (name, values) in columns)
        {
            // The first value alone decides the column type, so a values array must not be empty.
            // A column whose first cell is not a double becomes text.
            bool numeric = values[0] is double;
            s.AddColumn(name, numeric ? typeof(double) : typeof(string), new ColumnMetadata
            {
                DataType = numeric ? ColumnDataTypes.Numerical : ColumnDataTypes.Categorical,
            });
        }
        // The row count comes from the first column. Every other column needs at least that many
        // values.
        for (int r = 0; r < columns[0].Values.Length; r++)
            s.AddRow(columns.Select(c => c.Values[r]).ToArray());
        return s;
    }

    /// <summary>All cells of a column, by name.</summary>
    public static object?[] Column(IDataStore s, string name) =>
        Enumerable.Range(0, s.RowCount).Select(r => s.GetValue(r, name)).ToArray();

    /// <summary>
    /// Names are listed in column order, so tests can also check column position.
    /// </summary>
    public static string[] ColumnNames(IDataStore s) =>
        Enumerable.Range(0, s.ColumnCount).Select(s.GetColumnName).ToArray();
}
