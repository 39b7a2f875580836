/*
 * Records a data operation by key, its parameters as type name plus JSON, and its source tables.
 */
using System.Collections.Generic;

namespace Dortetro.Output.CommandLog;

public sealed record DataCommand : ActionCommand
{
    public string OperationKey { get; init; } = string.Empty;
    public string ParamsTypeName { get; init; } = string.Empty;
    public string ParamsJson { get; init; } = string.Empty;
    public List<string> SourceTables { get; init; } = new();
}
