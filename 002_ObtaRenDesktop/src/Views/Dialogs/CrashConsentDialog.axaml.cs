using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// Datenschutz-Dialog zur Zustimmung für Absturz- und Fehlerberichte.
/// <see cref="ShowAsync"/> liefert die Wahl des Nutzers (true = zugestimmt).
/// </summary>
public partial class CrashConsentDialog : Window
{
    /// <summary>
    /// Only the accept button sets this, so declining or closing the window by any other means
    /// returns false, meaning no consent.
    /// </summary>
    private bool _accepted;

    public CrashConsentDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public static async Task<bool> ShowAsync(Window owner)
    {
        var dialog = new CrashConsentDialog
        {
            Title = Loc.T("Telemetry.Consent.Title")
        };

        dialog.FindControl<TextBlock>("MessageText")!.Text =
            Loc.T("Telemetry.Consent.Message");

        var privacyButton = dialog.FindControl<Button>("PrivacyButton")!;
        privacyButton.Content = Loc.T("Telemetry.PrivacyLink") + " ↗";
        // Opens the privacy page without closing the dialog, so the user still has to choose
        // afterwards.
        privacyButton.Click += (_, _) => UrlOpener.Open("https://product.example/datenschutz");

        var acceptButton = dialog.FindControl<Button>("AcceptButton")!;
        acceptButton.Content = Loc.T("Telemetry.Consent.Accept");
        acceptButton.Click += (_, _) =>
        {
            dialog._accepted = true;
            dialog.Close();
        };

        var declineButton = dialog.FindControl<Button>("DeclineButton")!;
        declineButton.Content = Loc.T("Telemetry.Consent.Decline");
        declineButton.Click += (_, _) => dialog.Close();

        // Completes only after the window closes; the flag is read after that.
        await dialog.ShowDialog(owner);
        return dialog._accepted;
    }
}
