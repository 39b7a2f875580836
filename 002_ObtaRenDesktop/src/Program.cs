using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Services;
using Velopack;

namespace ObtaRen.Desktop;

internal static class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Before Velopack and Avalonia init: anything that throws from here on must still be visible.
        GlobalExceptionHandler.InstallProcessHandlers();

        // Velopack must run before anything else and handle install/update hooks.
        // Register the file association on install and update; remove it before uninstall.
        var velopack = VelopackApp.Build();
        if (OperatingSystem.IsWindows())
        {
            velopack = velopack
                .OnAfterInstallFastCallback(_ => RegisterFileAssociations())
                .OnAfterUpdateFastCallback(_ => RegisterFileAssociations())
                .OnBeforeUninstallFastCallback(_ => UnregisterFileAssociations());
        }
        // When the installer starts the process for a hook, Run executes that callback and the
        // process ends here.
        velopack.Run();

        // Second instance: the file is handed over via the single-instance pipe (see App.axaml.cs);
        // the second process exits afterwards.
        if (!SingleInstanceGuard.TryBecomePrimary())
        {
            // Execution falls through to a normal start when there is no project argument or the
            // hand-over fails. That instance then runs as non-primary, with auto-save suspended.
            string? projectArg = FindProjectFileArg(args);
            if (projectArg is not null && SingleInstanceGuard.TryForwardToPrimary(projectArg))
                return;
        }

        // Must attach before Avalonia starts so the QA tap sees every render from the start.
        if (Services.PlotRenderSelfTest.FolderFrom(args) is not null)
            Services.PlotRenderSelfTest.InstallLogSink();

        try
        {
            // Blocks until the last window closes or the app shuts down.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Capture here so a fatal exit still produces an event.
            CrashReporting.CaptureFatal(ex);
            // Rethrown after capture, so the process still terminates with the original exception.
            throw;
        }
        finally
        {
            // Runs on both normal and fatal exit, so events captured just before get flushed.
            CrashReporting.Shutdown();
        }
    }

    /// <summary>The first command-line argument that looks like a project file — a double-clicked
    /// `.doeprj` or `.doejson`: the primary instance opens it on launch. Anything starting with `-`
    /// (Avalonia flags) or a nonexistent path is not a project file.</summary>
    internal static string? FindProjectFileArg(string[]? args)
        => args?.FirstOrDefault(a => !a.StartsWith('-')
            && (string.Equals(Path.GetExtension(a), ".doeprj", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetExtension(a), ".doejson", StringComparison.OrdinalIgnoreCase))
            && File.Exists(a));

    /// <summary>Registers the `.doeprj`/`.doejson` association (Windows, per-user). Runs in Velopack's hooks.</summary>
    private static void RegisterFileAssociations()
    {
        // This check keeps the registry call Windows-only at its own call site, not just where the
        // hook is registered.
        if (OperatingSystem.IsWindows())
            Installation.WindowsFileAssociations.Register();
    }

    /// <summary>
    /// This is the counterpart of RegisterFileAssociations, run from the before-uninstall hook.
    /// </summary>
    private static void UnregisterFileAssociations()
    {
        if (OperatingSystem.IsWindows())
            Installation.WindowsFileAssociations.Unregister();
    }

    // Avalonia configuration; also used by Avalonia's visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
