using System.Collections.Generic;

namespace Dortetro.Output.CommandLog;

public sealed record PlotCommand : ActionCommand
{
    /// <summary>
    /// Serialized PlotConfig for (re)creating the plot object.
    /// </summary>
    public string CreateConfigJson { get; init; } = string.Empty;

    /// <summary>
    /// Optional: assembly-qualified type name of the options the plot used
    /// (informational, e.g. for UI indicators).
    /// </summary>
    public string? OptionsTypeName { get; init; } = null;

    /// <summary>
    /// Optional: serialized options snapshot (if you want to capture what’s current at recording time).
    /// </summary>
    public string? OptionsJson { get; init; } = null;

    /// <summary>
    /// Switchable user settings key → json value
    /// </summary>
    public Dictionary<string, string>
    UserSettings
    { get; init; } = new();

    /// <summary>
    /// An entry saved without PlotId restores with it empty rather than null.
    /// </summary>
    public string PlotId { get; init; } = string.Empty;
}
