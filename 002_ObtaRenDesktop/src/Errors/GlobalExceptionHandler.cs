using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.Views.Dialogs;

namespace ObtaRen.Desktop.Errors;

/// <summary>
/// Globale Ausnahmebehandlung der Desktop-Oberfläche: fängt auf UI-Ebene alles,
/// was sonst bis zum Avalonia-Rahmen durchschlägt, protokolliert jede Ausnahme
/// in die Tagesdatei und zeigt einen modalen Fehlerdialog.
///
/// Kanäle: UI-Thread (Avalonia-Dispatcher), Tasks (<c>UnobservedTaskException</c>)
/// und AppDomain (<c>AppDomain.UnhandledException</c>). Letzteres ist per
/// Definition fatal — der Fehler wird zusätzlich als Absturz gemeldet und der
/// Dialog blockierend gezeigt.
/// </summary>
public static class GlobalExceptionHandler
{
    /// <summary>Fenster, in dem wiederholt auftretende Fehler dialogseits unterdrückt werden.</summary>
    internal static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(10);

    /// <summary>Obergrenze des synchronen Fatal-Dispatchs — blockiert nie unbegrenzt.</summary>
    private static readonly TimeSpan FatalDialogTimeout = TimeSpan.FromMinutes(2);

    private static readonly object Gate = new();
    private static bool _processHandlersInstalled;
    private static Dispatcher? _hookedDispatcher;
    private static bool _dialogOpen;
    private static string? _lastSignature;
    private static DateTime _lastSignatureUtc;
    /// <summary>
    /// The guard is per thread. An error thrown on the same thread while logging or presenting
    /// returns early instead of recursing, while other threads can still report.
    /// </summary>
    [ThreadStatic] private static bool _reporting;

    /// <summary>
    /// Testhaken: ist er gesetzt, übernimmt er die Präsentation anstelle des echten
    /// Fehlerdialogs — Protokollierung, Entprellung und Absturzmeldung laufen unverändert.
    /// </summary>
    internal static Action<ErrorReport>? PresenterOverride { get; set; }

    /// <summary>
    /// Registriert Hintergrund-Task- und AppDomain-Kanal (idempotent; einmalig in
    /// <see cref="Program.Main"/> vor dem ersten Fenster).
    /// </summary>
    public static void InstallProcessHandlers()
    {
        lock (Gate)
        {
            if (_processHandlersInstalled)
            {
                return;
            }

            // Registration happens under Gate together with the flag, so concurrent calls never
            // subscribe twice. A second subscription would log and show every error twice.
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            _processHandlersInstalled = true;
        }
    }

    /// <summary>
    /// Hängt den UI-Thread-Kanal an den aktuellen Avalonia-Dispatcher (idempotent;
    /// bei einem neuen Dispatcher wird vom alten abgehängt).
    /// </summary>
    public static void InstallUiThreadHandler()
    {
        lock (Gate)
        {
            Dispatcher dispatcher = Dispatcher.UIThread;
            if (ReferenceEquals(_hookedDispatcher, dispatcher))
            {
                return;
            }

            // Unhooking from the previous dispatcher keeps one error from being reported through
            // two dispatchers.
            if (_hookedDispatcher is not null)
            {
                _hookedDispatcher.UnhandledException -= OnDispatcherUnhandledException;
            }

            dispatcher.UnhandledException += OnDispatcherUnhandledException;
            _hookedDispatcher = dispatcher;
        }
    }

    /// <summary>Setzt Entprellung und Dialogsperre zurück (Testhaken).</summary>
    internal static void ResetThrottleForTests()
    {
        lock (Gate)
        {
            _lastSignature = null;
            _lastSignatureUtc = default;
            _dialogOpen = false;
        }
    }

    /// <summary>Gemeinsamer Weg aller Kanäle: protokollieren, melden, ggf. zeigen.</summary>
    internal static void Report(Exception exception, ErrorChannel channel, bool recoverable,
        bool notifyUser)
    {
        if (_reporting)
        {
            return; // Fehler im Fehlerpfad nicht erneut melden
        }

        _reporting = true;
        try
        {
            // The error is logged before the crash report and before any dialog, so the log entry
            // exists even if presentation fails or the process ends. A null result only means the
            // log path is missing from the report.
            string? logFile = ErrorLog.Write(channel, exception);

            if (!recoverable)
            {
                CrashReporting.CaptureFatal(exception);
            }

            // Duplicates are throttled only after logging, so every occurrence still reaches the
            // log. Background-task errors are only logged.
            if (!notifyUser || !ShouldNotify(exception))
            {
                return;
            }

            var report = new ErrorReport(channel, exception, recoverable, logFile);
            // The override is read once, so a concurrent change cannot swap the presenter between
            // the null check and the call.
            Action<ErrorReport>? presenter = PresenterOverride;
            if (presenter is not null)
            {
                presenter(report);
            }
            else if (recoverable)
            {
                PresentDeferred(report);
            }
            else
            {
                PresentBlocking(report);
            }
        }
        catch (Exception)
        {
            // Der Fehlerdialog darf den Prozess nie eskalieren.
        }
        finally
        {
            _reporting = false;
        }
    }

    private static void OnDispatcherUnhandledException(object? sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true; // Anwendung bleibt im Betrieb — der Dialog meldet weiter unten
        Report(e.Exception, ErrorChannel.UiThread, recoverable: true, notifyUser: true);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved(); // verhindert die prozessweite Rethrow-Kette
        Report(e.Exception, ErrorChannel.BackgroundTask, recoverable: true, notifyUser: false);
    }

    private static void OnAppDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception, so it is wrapped to keep a single logging and
        // dialog path.
        Exception exception = e.ExceptionObject as Exception
                              ?? new InvalidOperationException(
                                  "Nicht-CLS-konformes Ausnahmeobjekt: " + (e.ExceptionObject?.ToString() ?? "null"));
        Report(exception, ErrorChannel.Process, recoverable: false, notifyUser: true);
    }

    // === Entprellung =====================================================

    private static bool ShouldNotify(Exception exception)
    {
        string signature = Signature(exception);
        lock (Gate)
        {
            DateTime now = DateTime.UtcNow;
            // The timestamp is not updated for a suppressed error. The same error at 0 s, 4 s and
            // 15 s therefore shows a dialog at 0 s and 15 s, but not at 4 s.
            if (string.Equals(_lastSignature, signature, StringComparison.Ordinal)
                && now - _lastSignatureUtc < DuplicateWindow)
            {
                return false; // gleicher Fehler in schneller Folge — Protokoll ja, Dialog nein
            }

            _lastSignature = signature;
            _lastSignatureUtc = now;
            return true;
        }
    }

    private static string Signature(Exception exception)
    {
        // The signature is type, message and first stack line. With no stack trace the first frame
        // is empty, so errors with the same type and message count as equal.
        string stack = exception.StackTrace ?? string.Empty;
        int newline = stack.IndexOf('\n');
        string firstFrame = newline >= 0 ? stack[..newline] : stack;
        return exception.GetType().FullName + "|" + exception.Message + "|" + firstFrame.Trim();
    }

    // === Präsentation ====================================================

    private static void PresentDeferred(ErrorReport report)
    {
        lock (Gate)
        {
            // Only one deferred dialog is open at a time. Further recoverable errors while it is
            // open are logged only, and their signature still counts toward the throttle.
            if (_dialogOpen || Application.Current is null)
            {
                return;
            }

            _dialogOpen = true;
        }

        // Post returns at once so the throwing code is not blocked. _dialogOpen is cleared in
        // finally even if the dialog itself throws.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var choice = await ErrorDialog.ShowAsync(OwnerWindow(), report);
                if (choice == ErrorDialogChoice.Quit
                    && Application.Current?.ApplicationLifetime
                        is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    // Exit code 1 marks a shutdown caused by the user choosing Quit after an
                    // error.
                    lifetime.Shutdown(1);
                }
            }
            catch (Exception dialogError)
            {
                ErrorLog.Write(ErrorChannel.UiThread, dialogError);
            }
            finally
            {
                lock (Gate)
                {
                    _dialogOpen = false;
                }
            }
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Fataler Weg: blockiert den (evtl. aus einem Worker-Thread geworfenen)
    /// Aufrufer, bis der Fehlerdialog geschlossen ist. Best Effort: war der Dispatcher
    /// zum Ausnahmezeitpunkt schon nicht mehr zu bedienen, bleibt es beim Protokolleintrag —
    /// der Aufrufer bleibt höchstens <see cref="FatalDialogTimeout"/> blockiert.
    /// </summary>
    private static void PresentBlocking(ErrorReport report)
    {
        if (Application.Current is null)
        {
            return;
        }

        try
        {
            // On the UI thread, Invoke is skipped and the frame is pushed directly.
            if (Dispatcher.UIThread.CheckAccess())
            {
                ShowAndPump(report);
            }
            else
            {
                // Send priority runs ahead of already-queued work. The timeout stops a worker
                // thread from waiting on a stalled dispatcher for longer than 2 minutes.
                Dispatcher.UIThread.Invoke(() => ShowAndPump(report),
                    DispatcherPriority.Send, CancellationToken.None, FatalDialogTimeout);
            }
        }
        catch (Exception)
        {
            // Ohne Anzeigefläche (Dispatcher bereits stillgelegt) bleibt nur das Protokoll.
        }
    }

    private static void ShowAndPump(ErrorReport report)
    {
        ErrorDialog dialog = ErrorDialog.Create(report);
        // The nested frame keeps the UI message loop running, so the dialog stays responsive while
        // the caller blocks. Closing the dialog ends the frame.
        var frame = new DispatcherFrame();
        dialog.Closed += (_, _) => frame.Continue = false;
        dialog.Show();
        Dispatcher.UIThread.PushFrame(frame);
    }

    private static Avalonia.Controls.Window? OwnerWindow()
    {
        Avalonia.Controls.Window? window =
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        // A hidden main window is not used as the owner, and the dialog is shown without one.
        return window is { IsVisible: true } ? window : null;
    }
}
