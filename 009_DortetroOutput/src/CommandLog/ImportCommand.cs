namespace Dortetro.Output.CommandLog;

/// <summary>
/// Logs one import. ImportKind and FilePath must be set at creation, while SettingsJson may be
/// null.
/// </summary>
public sealed record ImportCommand : ActionCommand
{
    /// <summary>The kind of import.</summary>
    public required string ImportKind { get; init; }

    /// <summary>The full file path at the time of import.</summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// JSON projection of the import settings at the time of import.
    /// </summary>
    public string? SettingsJson { get; init; }
}
