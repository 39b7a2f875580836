/*
 * Carries Unstack's id, key and value column lists, each empty by default, which Execute rejects.
 */
using System.Collections.Generic;

namespace Dortetro.DataTable.Operations;

public sealed class UnstackOperationParameters : ITableOperationParameters
{
    public List<string> IdColumns { get; init; } = new();
    public List<string> KeyColumns { get; init; } = new();
    public List<string> ValueColumns { get; init; } = new();
}
