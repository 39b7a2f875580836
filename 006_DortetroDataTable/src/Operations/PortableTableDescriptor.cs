namespace Dortetro.DataTable.Operations;

/// <summary>
/// Source-agnostic descriptor for a candidate table: its name, column names and row count.
/// </summary>
public sealed class PortableTableDescriptor
{
    public required string Name { get; init; }
    public required IReadOnlyList<string> ColumnNames { get; init; }
    public required int RowCount { get; init; }

    public override string ToString() => Name;
}
