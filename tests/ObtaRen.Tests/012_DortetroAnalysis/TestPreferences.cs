using Dortetro.Preferences;

namespace ObtaRen.Tests.Analysis;

/// <summary>
/// One PreferencesService for the analysis tests, reading and writing its file under a temp folder
/// instead of the user's settings folder. The service reads APPDATA only while it is built, so the
/// variable is put back at once and other tests that set it are not disturbed.
/// </summary>
internal static class TestPreferences
{
    private static readonly Lazy<PreferencesService> _service = new(() =>
    {
        string? saved = Environment.GetEnvironmentVariable("APPDATA");
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Path.GetTempPath(), "obtaren-tests-012-" + Environment.ProcessId));
        try { return new PreferencesService(); }
        finally { Environment.SetEnvironmentVariable("APPDATA", saved); }
    });

    public static PreferencesService Service => _service.Value;
}
