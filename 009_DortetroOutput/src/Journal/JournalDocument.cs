using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Dortetro.Output.Journal;

/// <summary>
/// A named collection of journal entries with audit timestamps.
/// </summary>
public sealed class JournalDocument
{
    /// <summary>
    /// A fresh Guid is generated on construction, and a deserialized Id replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;

    /// <summary>Titles of the default journal documents.</summary>
    public static readonly string[] DefaultTitles = ["Publication", "Internal"];

    /// <remarks>
    /// The collection instance is never replaced; the deserializer populates it in place.
    /// </remarks>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public ObservableCollection<JournalEntry> Entries { get; } = [];
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// LastRefreshedUtc stays null until RefreshAllAsync completes a run.
    /// </summary>
    public DateTimeOffset? LastRefreshedUtc { get; set; }
}
