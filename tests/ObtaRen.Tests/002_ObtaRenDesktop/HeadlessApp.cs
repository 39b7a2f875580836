using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ObtaRen.Tests.Desktop.HeadlessApp))]

namespace ObtaRen.Tests.Desktop;

/// <summary>The program's own App (App.axaml: themes, tokens, styles) on the headless platform, drawn by Skia so rendered images hold pixels.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ObtaRen.Desktop.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// The tests keep their settings, licence state, logs and reports in a folder of their own, not in
/// the user's: set before any test runs, so the program's stores resolve there.
/// </summary>
internal static class IsolatedUserFolders
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Use()
    {
        string root = System.IO.Directory.CreateTempSubdirectory("obtaren-tests-").FullName;
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(root, "config"));
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(root, "data"));
    }
}
