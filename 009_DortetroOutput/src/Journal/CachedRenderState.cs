/*
 * Pairs a JSON string with a UTC timestamp defaulting to creation.
 */
namespace Dortetro.Output.Journal;

public sealed class CachedRenderState
{
    public string BlockJson { get; set; } = string.Empty;
    public DateTimeOffset CachedUtc { get; set; } = DateTimeOffset.UtcNow;
}
