using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dortetro.Preferences;

/// <summary>
/// Persisted MRU list of project paths. Mirrors <see cref="PreferencesService"/>'s
/// JSON-on-disk pattern (atomic write via .tmp + Replace/Move). Corruption-tolerant:
/// any read error falls back to an empty list — never throws into UI code.
/// </summary>
public sealed class RecentFilesService
{
    /// <summary>
    /// The list never holds more than ten entries after Add; a loaded file is not trimmed until the
    /// next Add.
    /// </summary>
    private const int MaxEntries = 10;

    public List<string> Files { get; private set; } = new();

    private readonly string _filePath;
    private readonly string _appDir;

    public RecentFilesService() : this(DefaultFilePath()) { }

    public RecentFilesService(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("filePath darf nicht leer sein.", nameof(filePath));
        _filePath = filePath;
        // A bare file name gives an empty directory, which Save skips creating.
        _appDir = Path.GetDirectoryName(filePath) ?? string.Empty;
        Load();
    }

    private static string DefaultFilePath()
    {
        var appDir = Path.Combine(
            Environment.GetEnvironmentVariable("APPDATA")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dortetro");
        return Path.Combine(appDir, "recentfiles.json");
    }

    /// <summary>Retry a file op a few times; a transient lock (Dropbox/antivirus) is benign.</summary>
    private static void WithIoRetry(Action action)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (IOException) when (attempt < 5) { System.Threading.Thread.Sleep(20 * attempt); }
        }
    }

    /// <summary>
    /// Insert <paramref name="path"/> at the head, removing case-insensitive duplicates.
    /// Caps list at <see cref="MaxEntries"/> and persists.
    /// </summary>
    public void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Removing the old entry before the insert moves an existing path to the front instead of
        // duplicating it.
        Files.RemoveAll(f => f.Equals(path, StringComparison.OrdinalIgnoreCase));
        Files.Insert(0, path);
        // Trims from the tail, so the oldest entries drop off first.
        if (Files.Count > MaxEntries) Files = Files.Take(MaxEntries).ToList();
        // Save has no catch here, so an I/O failure after the retries throws to the caller of Add
        // or Remove, and the in-memory list is already changed by then.
        Save();
    }

    /// <summary>Remove <paramref name="path"/> from the list (case-insensitive). No-op if absent.</summary>
    public void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        Files.RemoveAll(f => f.Equals(path, StringComparison.OrdinalIgnoreCase));
        // Writes even when nothing was removed.
        Save();
    }

    private static readonly JsonSerializerOptions IndentedOptions = new() { WriteIndented = true };

    private void Load()
    {
        try
        {
            // A1.2-H2 — fall back to the .bak copy if the primary file is gone
            // (write-tmp+crash window or external delete).
            if (!File.Exists(_filePath))
            {
                var bak = _filePath + ".bak";
                if (File.Exists(bak))
                {
                    // A failed restore is swallowed, and the file then counts as absent, giving an
                    // empty list.
                    try { File.Copy(bak, _filePath, overwrite: true); } catch { }
                }
            }
            if (File.Exists(_filePath))
            {
                var json = string.Empty;
                WithIoRetry(() => json = File.ReadAllText(_filePath));
                // Read without case-insensitive options; a plain string array needs none.
                Files = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
        }
        catch
        {
            Files = new List<string>();
        }
    }

    private void Save()
    {
        if (!string.IsNullOrEmpty(_appDir))
            Directory.CreateDirectory(_appDir);
        var json = JsonSerializer.Serialize(Files, IndentedOptions);
        var tmp  = _filePath + ".tmp";
        // Each save reuses one .tmp name, so concurrent saves from two instances on the same path
        // can collide.
        WithIoRetry(() => File.WriteAllText(tmp, json));
        // Atomic replace. When destination missing, fall back
        // to plain Move — `Replace` requires the destination to exist.
        if (File.Exists(_filePath))
            WithIoRetry(() => File.Replace(tmp, _filePath, _filePath + ".bak", ignoreMetadataErrors: true));
        else
            WithIoRetry(() => File.Move(tmp, _filePath, overwrite: true));
    }
}
