namespace Dortetro.DataTable.Enums;

/// <summary>Logical type of a data-table column.</summary>
public enum ColumnDataTypes
{
    Numerical,
    Categorical,
    Text,
    None,
}
