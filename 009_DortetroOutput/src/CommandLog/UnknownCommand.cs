namespace Dortetro.Output.CommandLog;

/// <summary>
/// Sentinel for a command record of an unrecognised kind.
/// </summary>
public sealed record UnknownCommand : ActionCommand
{
    /// <summary>The original kind string as it appeared in JSON.</summary>
    public required string OriginalKind { get; init; }

    /// <summary>The raw JSON element text.</summary>
    public required string RawJson { get; init; }
}
