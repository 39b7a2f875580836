using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObtaRen.Core.Validation;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// OQ installation-validation progress dialog. As soon as it opens it runs the suite
/// (<see cref="ValidationService.RunOqAsync"/>), shows a progress bar with the current
/// check, and at the end the pass/fail outcome plus the path of the generated PDF
/// certificate. The dialog is modal and closing it stops the run. The user can
/// also open the folder with the certificate (<see cref="OpenContainingFolder"/>).
/// </summary>
public partial class OqSelfTestDialog : Window
{
    public OqSelfTestDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public static Task ShowAsync(Window owner)
    {
        var dlg = new OqSelfTestDialog { Title = Loc.T("Oq.Title") };
        // Each dialog gets its own source; the Closed handler is the only place it is cancelled
        // and disposed.
        var cts = new System.Threading.CancellationTokenSource();

        dlg.FindControl<TextBlock>("IntroText")!.Text = Loc.T("Oq.Intro");
        var close = dlg.FindControl<Button>("CloseButton")!;
        close.Content = Loc.T("Oq.Close");
        close.Click += (_, _) => dlg.Close();
        dlg.Closed += (_, _) =>
        {
            // Cancel has to come before Dispose, because a disposed source can no longer be
            // cancelled. Closing the window is what stops the run.
            cts.Cancel();
            cts.Dispose();
        };

        // Run right after the window opens.
        dlg.Opened += async (_, _) => await dlg.RunAsync(cts.Token);

        // The returned task completes when the window closes, not when the run finishes.
        return dlg.ShowDialog(owner);
    }

    private async Task RunAsync(System.Threading.CancellationToken cancellationToken)
    {
        var progressBar = this.FindControl<ProgressBar>("Progress")!;
        var current = this.FindControl<TextBlock>("CurrentCheckText")!;
        var result = this.FindControl<TextBlock>("ResultText")!;
        var pdfPath = this.FindControl<TextBlock>("PdfPathText")!;
        var openFolder = this.FindControl<Button>("OpenFolderButton")!;

        // This is constructed on the UI thread, so Progress posts each report back to that thread
        // and the handler can touch the controls.
        var progress = new Progress<OqProgress>(p =>
        {
            // The bar's range is 0 to 1, so it gets a fraction. For example, 3 of 12 done gives
            // 0.25. A zero Total shows an empty bar instead of dividing by zero.
            progressBar.Value = p.Total == 0 ? 0 : (double)p.Completed / p.Total;
            // Completed + 1 is the 1-based number of the check now running: with 3 done of 12, it
            // reads 4 of 12. An empty name clears the line.
            current.Text = p.CurrentCheckName.Length == 0
                ? string.Empty
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Loc.T("Oq.Running"), p.Completed + 1, p.Total, p.CurrentCheckName);
        });

        try
        {
            var (report, pdf) = await ValidationService.RunOqAsync(progress, cancellationToken);
            current.Text = string.Empty;
            progressBar.Value = 1;

            result.Text = report.Passed
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Loc.T("Oq.Result.Pass"), report.TotalCount)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Loc.T("Oq.Result.Fail"), report.FailedCount, report.TotalCount);
            result.IsVisible = true;

            pdfPath.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.T("Oq.Certificate"), pdf);
            pdfPath.IsVisible = true;

            openFolder.Content = Loc.T("Oq.OpenFolder");
            openFolder.IsVisible = true;
            openFolder.Click += (_, _) => OpenContainingFolder(pdf);
        }
        catch (OperationCanceledException)
        {
            // The dialog was closed — silently.
        }
        catch (Exception ex)
        {
            result.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.T("Oq.Error"), ex.Message);
            result.IsVisible = true;
        }
    }

    /// <summary>Opens the folder containing the generated file in the OS file manager.</summary>
    private static void OpenContainingFolder(string path)
    {
        // This is null for a root or null path, and nothing is opened then.
        var folder = System.IO.Path.GetDirectoryName(path);
        if (folder is null || !System.IO.Directory.Exists(folder)) return;
        try
        {
            // UseShellExecute with a folder opens it in the system file manager.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            // If it cannot be opened (no handler), the dialog keeps the path in text.
        }
    }
}
