using Dortetro.Output.Options;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Output.Templates;

/// <summary>
/// User-defined preset of an output-join's presentation options.
/// Stored as JSON.
/// </summary>
public sealed class OutputTemplate<TOptions> where TOptions : class, IPresentationOptions
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Starts as a null-forgiven default, so a template is usable only once Options has been
    /// assigned.
    /// </summary>
    public TOptions Options { get; set; } = default!;
    /// <summary>
    /// Defaults to creation time in UTC. Deserialization replaces it whenever the JSON carries a
    /// value.
    /// </summary>
    public DateTimeOffset SavedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// When true, the template is owned by the host app and cannot be edited or
    /// deleted through the registry.
    /// Skipped from JSON serialization.
    /// </summary>
    [JsonIgnore]
    public bool IsBuiltIn { get; set; }
}
