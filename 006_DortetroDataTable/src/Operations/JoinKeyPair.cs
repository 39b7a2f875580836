/*
 * Pairs a left-table column with the right-table column it is matched against.
 */
namespace Dortetro.DataTable.Operations;

public sealed class JoinKeyPair
{
    public required string LeftColumn { get; init; }
    public required string RightColumn { get; init; }
}
