using Dortetro.Preferences;

namespace ObtaRen.Tests.Analysis;

/// <summary>
/// One PreferencesService for the analysis tests, reading and writing its file under a temp folder
/// instead of the user's settings folder.
/// </summary>
internal static class TestPreferences
{
    private static readonly Lazy<PreferencesService> _service = new(() =>
    {
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Path.GetTempPath(), "obtaren-tests-012-" + Environment.ProcessId));
        return new PreferencesService();
    });

    public static PreferencesService Service => _service.Value;
}
