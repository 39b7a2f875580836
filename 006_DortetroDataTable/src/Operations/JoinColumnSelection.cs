/*
 * Chooses which columns one side of a join contributes to the output.
 */
namespace Dortetro.DataTable.Operations;

public sealed class JoinColumnSelection
{
    public JoinColumnSelectionMode Mode { get; init; }
    public IReadOnlyList<string> ColumnNames { get; init; } = new List<string>();
}
