using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dortetro.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ObtaRen.Core.Generators;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views;
using ObtaRen.Desktop.Views.Dialogs;
using ObtaRen.Licensing;

namespace ObtaRen.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Installed first, so anything thrown later in this method already reaches the UI-thread
        // handler.
        GlobalExceptionHandler.InstallUiThreadHandler();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Telemetry sits before everything else (no UI, costs no time): a crash anywhere in
            // settings load, the license service or window construction still gets reported.
            // The crash *consent prompt* itself waits until the main window is open — see below.
            // RunCountValidator's thresholds come from appsettings.
            var settings = AppSettingsStore.Current;
            // Apply chrome language before the first window: DesignBuilderViewModel's constructor reads
            // Loc.Instance.Current* — when Loc first constructs in the picker/main window order, it reads
            // the setting. First launch = OS language (Loc ctor).
            Localization.Loc.Instance.Language = Settings.UserSettings.Load().EffectiveLanguage;
            // Dortetro's texts (reports, plots, analysis messages) come from its own resources and
            // follow the program's language.
            var dortetroTexts = new LocalizationService(
                new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance),
                typeof(LocalizationService).Assembly);
            void SyncDortetroLanguage() =>
                dortetroTexts.SetLanguage(Localization.Loc.Instance.Language == Localization.AppLanguage.En ? "en" : "de");
            SyncDortetroLanguage();
            Localization.Loc.LanguageChanged += (_, _) => SyncDortetroLanguage();
            Dortetro.Preferences.Loc.Initialize(dortetroTexts);
            LocalizationHost.SetService(dortetroTexts);
            // This first pass uses the stored settings. The consent handler below initializes
            // again once the user's answer is saved.
            CrashReporting.Initialize(settings, null);
            // Static limits set before any view model or window exists, so no design is checked
            // against the defaults.
            RunCountValidator.ConfirmationThreshold = settings.DesignLimits.RunCountConfirmationThreshold;
            RunCountValidator.HardLimit = settings.DesignLimits.RunCountHardLimit;

            // The licence state is read once here. Its flags decide which one of the two startup
            // dialogs below is queued.
            LicenseStatus license = LicenseManager.Initialize();

            var vm = new DesignBuilderViewModel();
            var mainWindow = new MainWindow { DataContext = vm };
            // All Opened handlers run in the order they are subscribed. Each async one carries on
            // independently after its first await.
            mainWindow.Opened += (_, _) => mainWindow.StartOnboardingIfFirstRun();

            // Ensure the platform-scoped IQ report exists.
            // First run per platform → a notification with the path; subsequent starts → nothing.
            mainWindow.Opened += async (_, _) =>
            {
                try
                {
                    // Null means no report was created on this start, so the status line is left
                    // untouched.
                    string? iqPath = await ValidationService.EnsureIqReportAsync(mainWindow);
                    if (iqPath is not null)
                    {
                        vm.StatusMessage = string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            Localization.Loc.T("Iq.Created"), iqPath);
                        // Clears any error styling so the path shows as an ordinary status.
                        vm.StatusIsError = false;
                    }
                }
                catch (Exception) { /* IQ is a convenience — the app works without the report */ }
            };
            // Handlers subscribed after this line still fire. The window is only shown after this
            // method returns.
            desktop.MainWindow = mainWindow;

            // First launch: ask for crash-report consent. Shown once the UI is up (never blocks
            // startup); the answer is stored and only a consent turns reporting on.
            if (!settings.Telemetry.Crashes.ConsentPrompted)
            {
                mainWindow.Opened += async (_, _) =>
                {
                    bool enable = await CrashConsentDialog.ShowAsync(mainWindow);
                    // Marked as prompted whatever the answer, so the dialog never appears again.
                    settings.Telemetry.Crashes.ConsentPrompted = true;
                    settings.Telemetry.Crashes.Enabled = enable;
                    AppSettingsStore.SaveCurrent();
                    // A decline leaves the earlier initialization in place. A consent re-runs it
                    // so it picks up the saved Enabled flag.
                    if (enable) CrashReporting.Initialize(settings, null);
                };
            }

            if (license.PendingModeChoice)
            {
                // First run without a choice yet: single prompt at launch.
                // Shown once the main window is up so the dialog has an owner and the app behind it
                // is alive (see LicenseFlow.AskStartupChoiceAsync).
                mainWindow.Opened += async (_, _) =>
                    await LicenseFlow.AskStartupChoiceAsync(mainWindow);
            }
            else if (LicenseMessages.StartupNotice(license) is { } licenseNotice)
            {
                // A license notice at startup is surfaced once the main window is up — never blocks launch.
                mainWindow.Opened += async (_, _) =>
                    await ConfirmDialog.ShowAsync(
                        mainWindow,
                        Localization.Loc.T("License.Warn.Title"),
                        licenseNotice,
                        null,
                        Localization.Loc.T("Dialog.Ok"));
            }

            // The primary instance receives file paths from later launches over the single-instance pipe
            // and opens them in its own window, posted asynchronously to the UI thread. Any other instance
            // runs with auto-save suspended so only one journal writes to a file.
            if (SingleInstanceGuard.IsPrimary)
            {
                // The pipe callback runs off the UI thread, so window work is posted. Activate
                // brings the window forward before the file loads.
                SingleInstanceGuard.StartServer(path => Dispatcher.UIThread.Post(async () =>
                {
                    mainWindow.Activate();
                    await mainWindow.OpenProjectFileAsync(path);
                }));
            }
            else
            {
                vm.AutoSave.Suspended = true;
                vm.StatusMessage = Localization.Loc.T("Instance.NoAutoSave");
            }

            // A .doejson passed on the command line (file association) — once the UI is up, via the
            // common project-load path. Without one the opening screen is shown.
            string? startupFile = Program.FindProjectFileArg(desktop.Args);
            if (startupFile is not null)
            {
                // The path is captured now but only opened once the window is up.
                mainWindow.Opened += async (_, _) => await mainWindow.OpenProjectFileAsync(startupFile);
            }
            else
            {
                // The start screen is shown only when no project file came with the launch.
                vm.IsStartScreenVisible = true;
            }
        }

        // Internal QA tap: a self-test folder on the command line makes the render-self-test service
        // report the renders. No-ops in every other case.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { Args: { } appArgs }
            && Services.PlotRenderSelfTest.FolderFrom(appArgs) is { } selfTestDir)
            Services.PlotRenderSelfTest.Schedule(selfTestDir);

        // Called last, after the main window and all handlers are set up.
        base.OnFrameworkInitializationCompleted();
    }
}
