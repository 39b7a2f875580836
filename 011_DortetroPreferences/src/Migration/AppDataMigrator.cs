using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Dortetro.Preferences.Migration;

/// <summary>Result of a (possibly no-op) migration attempt.</summary>
public sealed class AppDataMigrationResult
{
    public AppDataMigrationResult(string legacyRoot, string newRoot, AppDataMigrationOutcome outcome, Exception? error = null)
    {
        LegacyRoot = legacyRoot;
        NewRoot    = newRoot;
        Outcome    = outcome;
        Error      = error;
    }

    public string                 LegacyRoot { get; }
    public string                 NewRoot    { get; }
    public AppDataMigrationOutcome Outcome   { get; }
    public Exception?              Error     { get; }

    public override string ToString() => Error is null
        ? $"{Outcome}: {LegacyRoot} -> {NewRoot}"
        : $"{Outcome}: {LegacyRoot} -> {NewRoot} ({Error.Message})";
}

/// <summary>
/// P3.1: one-time, non-destructive copy from the legacy AnaGraph AppData folder to the
/// Dortetro one. Runs at startup; writes a marker file so it is idempotent.
/// The legacy folder is left in place so users can roll back.
/// Spec: doc/spec/13_Names_And_Branding.md §4.
/// </summary>
public static class AppDataMigrator
{
    /// <summary>
    /// A fixed name: renaming it makes every existing install look unmigrated, and MarkerAdded
    /// would fire again on the next start.
    /// </summary>
    public const string MarkerFileName = ".migrated-2026-07-06";

    /// <summary>
    /// Migrate every per-user data root the app may use: the local one first, then the roaming one.
    /// </summary>
    public static IReadOnlyList<AppDataMigrationResult> EnsureMigrated()
    {
        var localApp = Environment.GetEnvironmentVariable("LOCALAPPDATA")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roamApp  = Environment.GetEnvironmentVariable("APPDATA")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        var results = new List<AppDataMigrationResult>(2);
        // Local first, then roaming. Each root is handled on its own, so one failing does not stop
        // the other.
        foreach (var baseDir in new[] { localApp, roamApp })
        {
            if (string.IsNullOrWhiteSpace(baseDir)) continue;
            results.Add(EnsureMigrated(Path.Combine(baseDir, "AnaGraph"), Path.Combine(baseDir, "Dortetro")));
        }
        return results;
    }

    /// <summary>Testable core: migrate a single (legacy -> new) data-root pair.</summary>
    internal static AppDataMigrationResult EnsureMigrated(
        string legacyRoot, string newRoot, Action<string, string>? copyFile = null)
    {
        // Overwrite is safe here only because the target folder did not exist when copying began.
        copyFile ??= (src, dst) => File.Copy(src, dst, overwrite: true);
        var marker = Path.Combine(newRoot, MarkerFileName);

        try
        {
            // An existing new folder is never overwritten by legacy data, even if that folder is
            // empty.
            if (Directory.Exists(newRoot))
            {
                if (File.Exists(marker))
                    return new AppDataMigrationResult(legacyRoot, newRoot, AppDataMigrationOutcome.AlreadyMigrated);
                // x.2-H1 invariant: a pre-existing (empty/fresh-install) destination
                // must END with the marker so later startups stay cheap no-ops.
                WriteMarker(marker);
                return new AppDataMigrationResult(legacyRoot, newRoot, AppDataMigrationOutcome.MarkerAdded);
            }

            if (!Directory.Exists(legacyRoot))
                return new AppDataMigrationResult(legacyRoot, newRoot, AppDataMigrationOutcome.FreshInstall);

            try
            {
                // The copy is recursive. The marker is written only after every file succeeds, so
                // a crash mid-copy leaves no marker and a folder that the next start treats as
                // already present.
                CopyDirectory(legacyRoot, newRoot, copyFile);
                WriteMarker(marker);
                return new AppDataMigrationResult(legacyRoot, newRoot, AppDataMigrationOutcome.Migrated);
            }
            catch (Exception ex)
            {
                // Deletes the whole new folder, including files copied before the failure; the
                // legacy folder is never touched.
                Rollback(newRoot);
                return new AppDataMigrationResult(legacyRoot, newRoot, AppDataMigrationOutcome.Failed, ex);
            }
        }
        catch (Exception ex)
        {
            return new AppDataMigrationResult(legacyRoot, newRoot, AppDataMigrationOutcome.Failed, ex);
        }
    }

    private static void CopyDirectory(string source, string target, Action<string, string> copyFile)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            copyFile(file, Path.Combine(target, Path.GetFileName(file)));

        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)), copyFile);
    }

    /// <summary>
    /// The marker holds a round-trip UTC timestamp; only the file's existence is ever checked.
    /// </summary>
    private static void WriteMarker(string markerPath)
        => File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

    private static void Rollback(string newRoot)
    {
        try
        {
            if (Directory.Exists(newRoot))
                Directory.Delete(newRoot, recursive: true);
        }
        catch { /* Best-effort; we already have the original error to surface. */ }
    }
}
