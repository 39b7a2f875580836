/*
 * Logs a transform on one column, with its kind and JSON parameters.
 */
namespace Dortetro.Output.CommandLog;

public sealed record TransformCommand : ActionCommand
{
    public string Column { get; init; } = string.Empty;
    public string TransformKind { get; init; } = string.Empty;
    public string ParamsJson { get; init; } = null!;
}
