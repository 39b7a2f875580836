using System.Text.Json.Serialization;

namespace Dortetro.Output.CommandLog;

/// <summary>
/// Data-modifying action (value transform, no auto-creation).
/// </summary>
public sealed record InPlaceDataCommand : ActionCommand
{
    /// <summary>
    /// This pins the name "Kind", which differs from the "kind" type tag only by letter case.
    /// </summary>
    [JsonPropertyName("Kind")] 
    public string Kind { get; init; } = string.Empty; // "AutoRange" | "AutoScale"
    public string Column { get; init; } = string.Empty;
    public string ConfigJson { get; init; } = string.Empty; // store the config object as JSON (source of truth enum)
}
