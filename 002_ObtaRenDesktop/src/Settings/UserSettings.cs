/*
 * Holds per-user preferences (help and interpretation toggles, a recent-files list, onboarding
 * flag, language and report paper size) that round-trip through one JSON settings file. Load
 * deserializes the whole file afresh on each call and returns defaults on any failure. Save merges
 * these fields into the file so other settings stored there remain.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaRen.Core.Report;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Settings;

/// <summary>
/// Simple per-user application settings persisted to a JSON file.
/// </summary>
public sealed class UserSettings
{
    public const int MaxRecentFiles = 10;

    public bool ShowHelp { get; set; } = true;

    public bool ShowInterpretation { get; set; } = true;

    public List<string> RecentFiles { get; set; } = new();

    public bool OnboardingCompleted { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppLanguage? Language { get; set; }

    /// <summary>
    /// Kept out of the file; a null Language means none was chosen, so the UI culture decides.
    /// </summary>
    [JsonIgnore]
    public AppLanguage EffectiveLanguage => Language ?? DefaultForCulture(CultureInfo.CurrentUICulture);

    public static AppLanguage DefaultForCulture(CultureInfo culture) =>
        string.Equals(culture.TwoLetterISOLanguageName, "de", StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.Tr
            : AppLanguage.En;

    public string? ReportPaperSize { get; set; }

    // Most-recently-used list, capped at MaxRecentFiles; a blank path is ignored.
    public void AddRecentFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Removing existing matches case-insensitively first makes re-adding a path move it to the
        // top, not duplicate it: [a, b] plus "B" gives [B, a].
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // Example: with 10 entries, inserting an eleventh makes RemoveRange(10, 1) drop the
        // oldest.
        if (RecentFiles.Count > MaxRecentFiles)
        {
            RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
        }
    }

    /// <summary>
    /// Only the exact strings "A4" and "Letter" are recognised; null or any other value falls back
    /// to the current culture.
    /// </summary>
    public ReportPaperSize ResolveReportPaperSize() => ReportPaperSize switch
    {
        "A4" => ObtaRen.Core.Report.ReportPaperSize.A4,
        "Letter" => ObtaRen.Core.Report.ReportPaperSize.Letter,
        _ => ReportPaperSizes.FromCulture(CultureInfo.CurrentCulture),
    };

    private static string FilePath => SettingsFile.DefaultPath;

    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null deserializes to null, hence the fallback.
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings();
            }
        }
        catch (Exception)
        {
            // Settings are best-effort; a corrupt/unreadable file just yields defaults.
        }

        return new UserSettings();
    }

    public void Save()
    {
        try
        {
            // Only this class's fields are replaced; the other settings in the file stay.
            SettingsFile.Merge(FilePath, this, WriteOptions);
        }
        catch (Exception)
        {
            // Best-effort persistence.
        }
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
