using System.IO;
using System.Text.Json;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// Persists the auto-save preferences (enabled + interval-minutes) in the
/// per-user settings JSON file.
/// </summary>
internal static class AutoSaveSettings
{
    private static string SettingsPath => Settings.SettingsFile.DefaultPath;
    /// <summary>
    /// When set, both Load and Save use this path instead of the per-user settings file.
    /// </summary>
    internal static string? PathOverride { get; set; }

    /// <summary>
    /// Loads the persisted auto-save preferences; defaults to enabled @ 2-min when
    /// the file does not exist, cannot be read or lacks the fields. The interval is
    /// clamped to a plausible 1..120 minutes range so a hand-edited/corrupt value
    /// cannot create an absurd (or zero) timer period.
    /// </summary>
    public static (bool Enabled, int IntervalMinutes) Load()
    {
        try
        {
            var path = PathOverride ?? SettingsPath;
            if (File.Exists(path))
            {
                var model = JsonSerializer.Deserialize<Model>(File.ReadAllText(path));
                if (model is not null)
                {
                    // Example: a stored 0 becomes 1 and 500 becomes 120. A missing field takes
                    // its default (enabled, 2 minutes).
                    var interval = Math.Clamp(model.AutoSaveIntervalMinutes, 1, 120);
                    return (model.AutoSaveEnabled, interval);
                }
            }
        }
        catch (Exception)
        {
            // Best-effort; fall through to defaults.
        }

        // Reached when the file is absent, unreadable, malformed or holds JSON null; the result is
        // enabled with a 2-minute interval.
        return (true, 2);
    }

    /// <summary>
    /// Persists the auto-save preferences, best-effort: missing/unwritable paths are
    /// swallowed (auto-save is a convenience, not a correctness requirement).
    /// </summary>
    public static void Save(bool enabled, int intervalMinutes)
    {
        try
        {
            var path = PathOverride ?? SettingsPath;
            // The interval is written as given, without clamping; Load applies the 1..120 range
            // when it reads the value back. Only the two auto-save fields are replaced; the other
            // settings in the file stay.
            Settings.SettingsFile.Merge(path, new Model(enabled, intervalMinutes), WriteOptions);
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private sealed record Model(bool AutoSaveEnabled = true, int AutoSaveIntervalMinutes = 2);
}
