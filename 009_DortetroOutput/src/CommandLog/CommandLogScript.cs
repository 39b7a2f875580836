using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Output.CommandLog;

/// <summary>
/// Command-log JSON script format — export/import of an ordered command
/// list: portable action sequences for reproducibility.
/// </summary>
public static class CommandLogScript
{
    /// <summary>
    /// Relaxed escaping keeps non-ASCII column names readable in the saved script; the same options
    /// are used for reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Serializes the list ordered by timestamp (newest-last).</summary>
    public static string Export(IReadOnlyList<ActionCommand> commands)
        => JsonSerializer.Serialize((commands ?? System.Array.Empty<ActionCommand>())
            .OrderBy(c => c.TimestampUtc).ToArray(), Options);

    /// <summary>
    /// Parses a script. Null on unreadable input (caller surfaces the
    /// error); an empty array parses to a non-null empty list.
    /// </summary>
    public static IReadOnlyList<ActionCommand>? Import(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A JSON null literal deserializes to null, which the caller sees as unreadable input
            // too.
            return JsonSerializer.Deserialize<List<ActionCommand>>(json, Options);
        }
        // A command that cannot be materialized makes the whole script
        // unreadable rather than half-applied.
        catch (JsonException)
        { return null; }
        catch (NotSupportedException)
        { return null; }
    }
}
