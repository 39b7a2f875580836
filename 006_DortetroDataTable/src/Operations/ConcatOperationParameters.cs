/*
 * Chooses how ConcatOperation lines up the columns of its inputs.
 */
namespace Dortetro.DataTable.Operations;

public sealed class ConcatOperationParameters : ITableOperationParameters
{
    public ConcatMatchMode MatchMode { get; init; }
}
