/*
 * Loads and saves the user's preferences as indented JSON in preferences.json under the roaming
 * APPDATA Dortetro folder, with a .bak copy beside it. The constructor calls
 * OutputOptionsBootstrap.EnsureRegistered before the first Reload. Reload restores a missing file
 * from .bak, writes defaults on first run, and falls back to defaults on any error. Save and
 * SaveSilent both write through a temp file and a replace, and neither throws; Reload always
 * raises PreferencesChanged, Save only on success, SaveSilent never.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dortetro.Main;
using Dortetro.Output.Options;

namespace Dortetro.Preferences;

public sealed class PreferencesService : IPreferencesService
{
    private readonly static JsonSerializerOptions _json = new JsonSerializerOptions
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(), new OutputOptionsDictionaryConverter() }
    };

    public UserPreferences Current { get; private set; } = new UserPreferences();
    public event EventHandler? PreferencesChanged;

    public PreferencesService()
    {
        OutputOptionsBootstrap.EnsureRegistered();
        Reload();
    }

    private static string AppDir => Path.Combine(
        Environment.GetEnvironmentVariable("APPDATA")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dortetro");

    private static string FilePath => Path.Combine(AppDir, "preferences.json");

    /// <summary>Retry a file op a few times; a transient lock (Dropbox/antivirus) is benign.</summary>
    private static void WithIoRetry(Action action)
    {
        // Up to five attempts: an IOException on attempts 1–4 sleeps 20, 40, 60 and 80 ms, 200 ms
        // in all; the fifth failure and any other exception type propagate.
        for (int attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (IOException) when (attempt < 5) { System.Threading.Thread.Sleep(20 * attempt); }
        }
    }

    public void Reload()
    {
        try
        {
            // A1.2-H2 — restore from the .bak copy if the primary file vanished
            // (interrupted write window or external deletion). Beats silently
            // falling back to defaults.
            if (!File.Exists(FilePath))
            {
                var bak = FilePath + ".bak";
                if (File.Exists(bak))
                {
                    try { File.Copy(bak, FilePath, overwrite: true); } catch { }
                }
            }
            // Still true when the .bak restore failed, so defaults are written instead.
            if (!File.Exists(FilePath))          // first run — create the file now
            {
                Current = new UserPreferences();
                WriteCurrentToDisk();
            }
            else
            {
                var json = string.Empty;
                WithIoRetry(() => json = File.ReadAllText(FilePath));
                // A file holding the JSON literal null deserializes to null and falls back to
                // defaults.
                Current = JsonSerializer.Deserialize<UserPreferences>(json, _json) ?? new UserPreferences();
            }
        }
        catch { Current = new UserPreferences(); }
        // Raised even after a fallback to defaults, so listeners always see the reloaded state.
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    public Result Save()
    {
        try
        {
            WriteCurrentToDisk();
            PreferencesChanged?.Invoke(this, EventArgs.Empty);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            // Write errors become a failed Result, and PreferencesChanged is not raised.
            return Result.Fail(ex.Message, ex);
        }
    }

    /// <summary>
    /// Replaces the interface default, which would raise PreferencesChanged through Save.
    /// </summary>
    public Result SaveSilent()
    {
        try
        {
            WriteCurrentToDisk();
            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message, ex);
        }
    }

    private void WriteCurrentToDisk()
    {
        Directory.CreateDirectory(AppDir);
        var json = JsonSerializer.Serialize(Current, _json);
        var tmp  = FilePath + ".tmp";
        WithIoRetry(() => File.WriteAllText(tmp, json));
        // Atomic replace + .bak: a crash mid-write cannot leave a truncated JSON file.
        if (File.Exists(FilePath))
            WithIoRetry(() => File.Replace(tmp, FilePath, FilePath + ".bak", ignoreMetadataErrors: true));
        else
            WithIoRetry(() => File.Move(tmp, FilePath, overwrite: true));
    }
}
