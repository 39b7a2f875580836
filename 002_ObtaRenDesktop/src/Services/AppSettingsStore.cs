using System.IO;
using System.Text.Json;
using ObtaRen.Desktop.Settings;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Loads <see cref="AppSettings"/> once from the per-user settings.json and saves it back in place,
/// leaving the file's other settings as they are.
/// </summary>
public static class AppSettingsStore
{
    private static AppSettings? _current;

    public static AppSettings Current => _current ??= Load();

    public static void SaveCurrent()
    {
        try
        {
            SettingsFile.Merge(SettingsFile.DefaultPath, Current, WriteOptions);
        }
        catch (Exception)
        {
            // Best-effort, like the other settings: the in-memory values stay in force.
        }
    }

    private static AppSettings Load()
    {
        try
        {
            string path = SettingsFile.DefaultPath;
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
            }
        }
        catch (Exception)
        {
            // A corrupt or unreadable file yields defaults.
        }

        return new AppSettings();
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
