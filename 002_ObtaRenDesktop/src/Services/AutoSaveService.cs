using System;
using System.IO;
using System.Linq;
using ObtaRen.Core.Persistence;

namespace ObtaRen.Desktop.Services;

/// <summary>One auto-save snapshot on disk.</summary>
public sealed record AutoSaveEntry(string Path, DateTime LastWriteUtc);

/// <summary>
/// Periodic snapshots of the open project in the per-user auto-save folder, one file per project id
/// and save, removed after the retention period. The project lock files live in the same folder.
/// </summary>
public sealed class AutoSaveService
{
    public AutoSaveService(string rootDirectory, AutoSaveOptions options)
    {
        RootDirectory = rootDirectory;
        Options = options;
    }

    public string RootDirectory { get; }

    public AutoSaveOptions Options { get; }

    /// <summary>True in a second instance or for a read-only project: nothing is written.</summary>
    public bool Suspended { get; set; }

    public DateTime LastSaveUtc { get; private set; } = DateTime.UtcNow;

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ObtaRen", "AutoSave");

    /// <summary>True when auto-save is on, not suspended and the interval has passed since the last snapshot.</summary>
    public bool IsDue(DateTime nowUtc) => Options.Enabled && !Suspended && nowUtc - LastSaveUtc >= Options.Interval;

    /// <summary>Writes a snapshot of the project json; returns its path, or null when suspended or off.</summary>
    public string? Save(string projectId, string json, DateTime nowUtc)
    {
        if (!Options.Enabled || Suspended) return null;
        Directory.CreateDirectory(RootDirectory);
        var path = Path.Combine(RootDirectory, $"{projectId}_{nowUtc:yyyyMMddHHmmssfff}.autosave.json");
        File.WriteAllText(path, json);
        LastSaveUtc = nowUtc;
        return path;
    }

    /// <summary>The newest snapshot of a project, or null.</summary>
    public AutoSaveEntry? FindLatestAutoSave(string projectId)
    {
        if (!Directory.Exists(RootDirectory)) return null;
        return Directory.EnumerateFiles(RootDirectory, projectId + "_*.autosave.json")
            .Select(p => new AutoSaveEntry(p, File.GetLastWriteTimeUtc(p)))
            .OrderByDescending(e => e.LastWriteUtc)
            .FirstOrDefault();
    }

    /// <summary>The snapshot's json, or null when it cannot be read as a project.</summary>
    public string? TryReadAutoSave(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            DoeProjectSerializer.Load(json);
            return json;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Deletes snapshots older than the retention period.</summary>
    public void CleanupOldAutoSaves()
    {
        if (!Directory.Exists(RootDirectory)) return;
        var cutoff = DateTime.UtcNow - Options.RetentionPeriod;
        foreach (var file in Directory.EnumerateFiles(RootDirectory, "*.autosave.json"))
        {
            if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
        }
    }
}
