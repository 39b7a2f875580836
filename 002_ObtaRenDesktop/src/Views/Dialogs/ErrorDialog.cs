/*
 * Builds a window that shows an error report and runs it until it closes. Create loads the XAML
 * layout, fills its text blocks with localized strings and wires four buttons. ShowAsync shows the
 * built window and returns the user's choice. The Quit and Continue handlers write the shared
 * _choice field before closing the window, so Choice is only meaningful after the window has
 * closed. The copy and support handlers both use the details text built once in Create, and they
 * report their outcome in feedback text blocks instead of letting errors escape.
 */
using Avalonia.Controls;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class ErrorDialog : global::Avalonia.Controls.Window
{
    /// <summary>
    /// Keeps its default enum value if a recoverable dialog is closed without pressing Quit or
    /// Continue. Create presets it to Quit for fatal reports.
    /// </summary>
    private ErrorDialogChoice _choice;


    public ErrorDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent() =>
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);


    public ErrorDialogChoice Choice => _choice;

    /// <summary>
    /// Shows the dialog modally over <paramref name="owner"/>, or as a top-level window when there is
    /// no owner. Resolves to the user's choice once the window closes.
    /// </summary>
    public static async global::System.Threading.Tasks.Task<ErrorDialogChoice> ShowAsync(
        global::Avalonia.Controls.Window? owner,
        global::ObtaRen.Desktop.Errors.ErrorReport report)
    {
        var dialog = Create(report);
        if (owner != null)
        {
            await dialog.ShowDialog(owner);
            return dialog.Choice;
        }

        // A window with no owner has no modal task to await, so this source is completed by the
        // Closed event. TrySetResult ignores any later completions.
        var closed = new global::System.Threading.Tasks.TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
        return dialog.Choice;
    }


    public static ErrorDialog Create(global::ObtaRen.Desktop.Errors.ErrorReport report)
    {
        // Every later step reads report, so a null report fails here rather than partway through
        // building the window.
        global::System.ArgumentNullException.ThrowIfNull(report);

        var dialog = new ErrorDialog();
        dialog.Title = Loc.T(report.Recoverable ? "Error.Dialog.Title" : "Error.Dialog.TitleFatal");
        // The message always uses the Unexpected context, whatever channel the report came from.
        dialog.Text("MessageText", global::ObtaRen.Desktop.Errors.UserErrorPresenter.Describe(report.Exception, global::ObtaRen.Desktop.Errors.UserErrorContext.Unexpected));
        dialog.Text("HintText", Loc.T(report.Recoverable ? "Error.Dialog.Hint" : "Error.Dialog.HintFatal"));
        // Both a null and an empty LogPath show the unavailable text. Any other path is formatted
        // into the localized LogPath template using the current culture.
        dialog.Text("LogPathText", report.LogPath is { Length: > 0 } path ? string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Loc.T("Error.Dialog.LogPath"), path) : Loc.T("Error.Dialog.LogUnavailable"));

        // Computed once and shared by the details text block, the copy handler and the support
        // handler, so all three use identical text.
        var details = global::ObtaRen.Desktop.Errors.ErrorLog.Describe(report.Channel, report.Exception);
        // Control lookups use the null-forgiving operator, so a control missing from the XAML
        // throws NullReferenceException here.
        dialog.FindControl<Expander>("DetailsExpander")!.Header = Loc.T("Error.Dialog.Details");
        dialog.Text("DetailsText", details);

        var copyButton = dialog.FindControl<Button>("CopyButton")!;
        copyButton.Content = Loc.T("Error.Dialog.Copy");
        copyButton.Click += async (_, _) => await dialog.CopyDetailsAsync(details);

        var supportButton = dialog.FindControl<Button>("SupportButton")!;
        supportButton.Content = Loc.T("Support.Error.Button");
        supportButton.Click += (_, _) => dialog.SendSupportReport(details);

        var quitButton = dialog.FindControl<Button>("QuitButton")!;
        quitButton.Content = Loc.T("Error.Dialog.Quit");
        // _choice is set before Close so that its value is in place when ShowDialog or the Closed
        // event lets ShowAsync continue.
        quitButton.Click += (_, _) => { dialog._choice = ErrorDialogChoice.Quit; dialog.Close(); };

        var continueButton = dialog.FindControl<Button>("ContinueButton")!;
        continueButton.Content = Loc.T("Error.Dialog.Continue");
        continueButton.Click += (_, _) => { dialog._choice = ErrorDialogChoice.Continue; dialog.Close(); };

        // A recoverable error offers Continue (default, and Escape) or Quit. A fatal error hides
        // Continue, and Quit becomes the default and cancel button.
        if (report.Recoverable)
        {
            continueButton.IsDefault = true;
            continueButton.IsCancel = true;
        }
        else
        {
            continueButton.IsVisible = false;
            // With this preset, closing a fatal dialog any other way still reports Quit.
            dialog._choice = ErrorDialogChoice.Quit;
            quitButton.IsDefault = true;
            quitButton.IsCancel = true;
            quitButton.Classes.Add("accent");
        }
        return dialog;
    }


    /// <summary>Copies the error details to the system clipboard.</summary>
    internal async global::System.Threading.Tasks.Task CopyDetailsAsync(string details)
    {
        try
        {
            // If there is no top level or no clipboard, the method returns quietly and shows no
            // feedback.
            var clipboard = global::Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            await clipboard.SetTextAsync(details);
            Feedback(Loc.T("Error.Dialog.Copied"));
        }
        catch (global::System.Exception)
        {
            // Clipboard errors become a visible message instead of escaping the async click
            // handler.
            Feedback(Loc.T("Error.Dialog.CopyFailed"));
        }
    }

    internal void SendSupportReport(string details)
    {
        try
        {
            // A null result means no archive was produced, and it is treated the same as an
            // exception.
            global::System.String? archivePath = global::ObtaRen.Desktop.Errors.SupportReport.Create(new global::ObtaRen.Desktop.Errors.SupportReportRequest(details, null));

            if (archivePath is null)
            {
                ShowSupportFeedback(Loc.T("Support.Failed"));
                return;
            }

            var note = string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Loc.T("Support.Package"), archivePath);
            // If the mail client opens, the user is told to attach the archive. Otherwise
            // OpenFolder is called with the archive path as a fallback.
            if (global::ObtaRen.Desktop.Errors.SupportReport.OpenMail(archivePath))
            {
                ShowSupportFeedback(note + " " + string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Loc.T("Support.AttachHint"), "sales@vendor.example"));
            }
            else
            {
                global::ObtaRen.Desktop.Errors.SupportReport.OpenFolder(archivePath);
                ShowSupportFeedback(note + " " + Loc.T("Support.MailFailed"));
            }
        }
        catch (global::System.Exception)
        {
            ShowSupportFeedback(Loc.T("Support.Failed"));
        }
    }

    private void ShowSupportFeedback(string message)
    {
        // Both feedback helpers skip a missing text block silently.
        var fb = this.FindControl<TextBlock>("SupportFeedback");
        if (fb is not null)
        {
            fb.Text = message;
            fb.IsVisible = true;
        }
    }

    private void Feedback(string message)
    {
        var feedback = this.FindControl<TextBlock>("CopyFeedback");
        if (feedback is not null)
        {
            feedback.Text = message;
            feedback.IsVisible = true;
        }
    }

    /// <summary>
    /// Unlike the feedback helpers, this assumes the named TextBlock exists and throws if it does
    /// not.
    /// </summary>
    private void Text(string name, string value) =>
        this.FindControl<TextBlock>(name)!.Text = value;
}
