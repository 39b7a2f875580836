using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ObtaRen.Tests.Desktop.HeadlessApp))]

namespace ObtaRen.Tests.Desktop;

/// <summary>The program's own App (App.axaml: themes, tokens, styles) on the headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ObtaRen.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
