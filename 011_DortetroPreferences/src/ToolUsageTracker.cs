using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dortetro.Preferences;

/// <summary>
/// Persistent counter of tool invocations, JSON-backed in
/// <c>%LOCALAPPDATA%\Dortetro\ToolUsage.json</c> (Option A in the BBB
/// taxonomy plan — stays clear of the cross-machine
/// <c>preferences.json</c> file). Best-effort by design: any I/O error is
/// swallowed so a usage record can never break tool execution.
/// </summary>
public sealed class ToolUsageTracker : IToolUsageTracker
{
    /// <summary>
    /// Written compactly with no indentation, unlike the other files, since this file is rewritten
    /// on every recorded use.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    private readonly IPreferencesService? _preferences;
    private readonly string _appDir;
    private readonly string _filePath;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced wholesale by Reset; access it only under _lock.
    /// </summary>
    private Dictionary<string, long> _counts;

    /// <summary>Production constructor — uses LocalApplicationData.</summary>
    public ToolUsageTracker(IPreferencesService preferences) : this(preferences, defaultAppDir: null) { }

    /// <summary>Testable constructor — lets the test redirect the storage
    /// location to a temp directory so it doesn't pollute the user
    /// profile.</summary>
    public ToolUsageTracker(IPreferencesService? preferences, string? defaultAppDir)
    {
        _preferences = preferences;
        // Stored under LocalApplicationData, not the roaming folder used by preferences.json.
        _appDir = defaultAppDir
            ?? Path.Combine(
                Environment.GetEnvironmentVariable("LOCALAPPDATA")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dortetro");
        _filePath = Path.Combine(_appDir, "ToolUsage.json");
        _counts = LoadFromDisk();
    }

    /// <summary>Resolved storage path. Exposed for diagnostics and tests.</summary>
    public string FilePath => _filePath;

    /// <inheritdoc />
    public void RecordUsage(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return;
        // With tracking off, nothing is counted or written. TrackToolUsage defaults to false, so
        // tracking starts off.
        if (_preferences is not null && !_preferences.Current.TrackToolUsage) return;
        lock (_lock)
        {
            // Counts are long, so overflow is unreachable in practice. Names are compared
            // ordinally, so "Pca" and "pca" count separately.
            if (_counts.TryGetValue(toolName, out var current))
                _counts[toolName] = current + 1L;
            else
                _counts[toolName] = 1L;
            // Writes the whole dictionary under the lock on every call, so disk order matches the
            // order of increments.
            TryWriteToDisk(_counts);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetTopN(int n)
    {
        if (n <= 0) return Array.Empty<string>();
        // With tracking off, results are hidden, but the stored counts are kept.
        if (_preferences is not null && !_preferences.Current.TrackToolUsage)
            return Array.Empty<string>();
        lock (_lock)
        {
            if (_counts.Count == 0) return Array.Empty<string>();
            // Example: {b:3, a:3, c:5} with n=2 gives [c, a], because the tie between a and b is
            // broken by ordinal key order.
            return _counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(n)
                .Select(kv => kv.Key)
                .ToArray();
        }
    }

    /// <inheritdoc />
    public void Reset()
    {
        lock (_lock)
        {
            // The in-memory counts are cleared even if deleting the files fails.
            _counts = new Dictionary<string, long>(StringComparer.Ordinal);
            TryDeleteFromDisk();
        }
    }

    // ─── I/O ─────────────────────────────────────────────────────────────

    private Dictionary<string, long> LoadFromDisk()
    {
        try
        {
            // A1.2-H2 — restore from .bak when the primary file is missing.
            if (!File.Exists(_filePath))
            {
                var bak = _filePath + ".bak";
                if (File.Exists(bak))
                {
                    try { File.Copy(bak, _filePath, overwrite: true); } catch { }
                }
            }
            // Unlike the other services, this read has no retry, so a locked file loads as an
            // empty count.
            if (!File.Exists(_filePath))
                return new Dictionary<string, long>(StringComparer.Ordinal);
            var json = File.ReadAllText(_filePath);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, long>>(json, _json);
            return loaded is null
                ? new Dictionary<string, long>(StringComparer.Ordinal)
                : new Dictionary<string, long>(loaded, StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, long>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Each step can throw; any failure leaves the previous file and its .bak intact.
    /// </summary>
    private void TryWriteToDisk(Dictionary<string, long> snapshot)
    {
        try
        {
            Directory.CreateDirectory(_appDir);
            var json = JsonSerializer.Serialize(snapshot, _json);
            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(_filePath))
                File.Replace(tmp, _filePath, _filePath + ".bak", ignoreMetadataErrors: true);
            else
                File.Move(tmp, _filePath, overwrite: true);
        }
        catch
        {
            // Best-effort by design.
        }
    }

    // Remove the usage JSON plus its .bak/.tmp siblings, so a freshly recorded
    // event after a reset genuinely starts a new count instead of being
    // resurrected by the backup-restore logic on the next load.
    private void TryDeleteFromDisk()
    {
        // All three files go, otherwise the .bak would be restored as the primary file on the next
        // load.
        foreach (var path in new[] { _filePath, _filePath + ".bak", _filePath + ".tmp" })
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch
            {
                // Best-effort by design.
            }
        }
    }
}
