/*
 * Keeps an audit trail in memory and mirrors it to a JSON-lines file, one compact entry per line
 * with null fields omitted. The recorder tracks a file or container binding and a count of entries
 * already written. Append and BindFile call Flush, which appends only the entries past that count
 * to a bound file. Loading, or MarkContainerWritten, treats all current entries as written.
 * Unbind, or binding a different file, resets the count so that every entry is unwritten again.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaRen.Core.Audit;

public static class AuditTrailSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string ToJsonLine(AuditEntry entry)
        => JsonSerializer.Serialize(entry, Options);

    public static AuditEntry? TryParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            AuditEntry? entry = JsonSerializer.Deserialize<AuditEntry>(line, Options);
            // Detail and AppVersion are not checked here. A line lacking either is still accepted,
            // but a line missing any other field counts as malformed.
            return entry is null || entry.TimestampUtc is null || entry.User is null
                || entry.Action is null || entry.BeforeHash is null || entry.AfterHash is null
                    ? null
                    : entry;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string Timestamp(DateTime utc)
        => utc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class AuditTrailRecorder
{
    public const string FileSuffix = ".audit";

    private readonly List<AuditEntry> _entries = new();
    /// <summary>
    /// Counts the leading entries already stored in the bound file or container. Flush starts
    /// writing at this index.
    /// </summary>
    private int _persistedCount;

    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public string User { get; set; } = Environment.UserName;

    /// <summary>Stamped on every newly recorded entry; existing entries keep their own version.
    /// Null stamps nothing (older entries keep the historical null).</summary>
    public string? AppVersion { get; set; }

    public string? FilePath { get; private set; }

    public int MalformedLineCount { get; private set; }

    public IReadOnlyList<AuditEntry> Entries => _entries;

    public string? ContainerPath { get; private set; }

    /// <summary>
    /// Without a binding, nothing is reported as unwritten, even when entries exist.
    /// </summary>
    public bool HasUnwrittenEntries =>
        (FilePath is not null || ContainerPath is not null) && _persistedCount < _entries.Count;

    public string? LastAfterHash => _entries.Count == 0 ? null : _entries[^1].AfterHash;

    public static string SidecarPathFor(string projectPath) => projectPath + FileSuffix;

    public AuditEntry Append(string action, string detail, string beforeHash, string afterHash)
        => Append(Make(action, detail, beforeHash, afterHash));

    /// <summary>Append a fully-formed entry and keep the existing bind / flush-on-append lifecycle.</summary>
    public AuditEntry Append(AuditEntry entry)
    {
        // When a file is bound, Flush writes the new entry at once. Under a container binding it
        // stays unwritten until MarkContainerWritten.
        _entries.Add(entry);
        Flush();
        return entry;
    }

    /// <summary>Build a standard entry stamped with this recorder's User / Clock / version.</summary>
    public AuditEntry Make(string action, string detail, string beforeHash, string afterHash)
        => new(
            AuditTrailSerializer.Timestamp(Clock()),
            User,
            action,
            detail,
            beforeHash,
            afterHash,
            AppVersion);

    /// <summary>The JSONL line for every recorded entry, in order.</summary>
    public IReadOnlyList<string> ToJsonLines()
    {
        List<string> lines = new(_entries.Count);
        foreach (AuditEntry entry in _entries)
            lines.Add(AuditTrailSerializer.ToJsonLine(entry));
        return lines;
    }

    public void LoadFromLines(IEnumerable<string> lines, string? containerPath = null)
    {
        _entries.Clear();
        MalformedLineCount = 0;
        FilePath = null;
        ContainerPath = containerPath;
        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            AuditEntry? entry = AuditTrailSerializer.TryParseLine(line);
            if (entry is null) MalformedLineCount++;
            else _entries.Add(entry);
        }
        // Entries read from lines count as already written. Because FilePath is null, Flush writes
        // nothing until BindFile is called.
        _persistedCount = _entries.Count;
    }

    /// <summary>Drop any file/container binding; the entries stay in memory and count as unwritten.</summary>
    public void Unbind()
    {
        FilePath = null;
        ContainerPath = null;
        // With the count at 0, a later BindFile writes the whole trail into its file.
        _persistedCount = 0;
    }

    /// <summary>Mark the in-memory entries as written to the given container.</summary>
    public void MarkContainerWritten(string containerPath)
    {
        FilePath = null;
        ContainerPath = containerPath;
        _persistedCount = _entries.Count;
    }

    public void LoadFrom(string auditPath)
    {
        _entries.Clear();
        MalformedLineCount = 0;
        foreach (string line in File.ReadLines(auditPath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            AuditEntry? entry = AuditTrailSerializer.TryParseLine(line);
            if (entry is null) MalformedLineCount++;
            else _entries.Add(entry);
        }
        FilePath = auditPath;
        ContainerPath = null;
        _persistedCount = _entries.Count;
    }

    public void BindFile(string auditPath)
    {
        ContainerPath = null;
        // Binding the same path again, ignoring case, keeps the count, so only new entries are
        // appended. A different path resets the count to 0. For example, after 5 entries are
        // loaded from a.audit, BindFile on b.audit appends all 5 to b.audit.
        if (!string.Equals(FilePath, auditPath, StringComparison.OrdinalIgnoreCase))
        {
            FilePath = auditPath;
            _persistedCount = 0;
        }

        Flush();
    }

    public void Reset()
    {
        _entries.Clear();
        _persistedCount = 0;
        MalformedLineCount = 0;
        FilePath = null;
        ContainerPath = null;
    }

    private void Flush()
    {
        // Does nothing when no file is bound or when no entries lie past the written count.
        if (FilePath is null || _persistedCount >= _entries.Count) return;

        StringBuilder sb = new();
        for (int i = _persistedCount; i < _entries.Count; i++)
            sb.Append(AuditTrailSerializer.ToJsonLine(_entries[i])).Append('\n');

        // The text is appended as UTF-8 without a byte-order mark, so a new file starts directly
        // with JSON. The count is updated only after this write returns.
        File.AppendAllText(FilePath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        _persistedCount = _entries.Count;
    }
}
