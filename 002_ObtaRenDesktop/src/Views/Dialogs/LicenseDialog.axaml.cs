/*
 * Runs a modal window that shows the current license status and this machine's fingerprint, and
 * lets the user import a license file or open online activation. ShowAsync builds the dialog, sets
 * localized texts, wires the buttons and the activation entry point, then waits on the modal
 * display over the owner. RefreshStatus re-reads LicenseManager.Status and runs again after an
 * import and after the activation dialog closes, so the shown state follows any change. Controls
 * are looked up by name with a null-forgiving operator, so the markup must define each of them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Licensing;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class LicenseDialog : Window
{
    public LicenseDialog()
    {
        InitializeComponent();
    }

    public static async Task ShowAsync(Window owner)
    {
        var dialog = new LicenseDialog();
        dialog.Title = Loc.T("License.Dialog.Title");
        // Filled before the window appears, so the first display already shows the status.
        dialog.RefreshStatus();

        var importButton = dialog.FindControl<Button>("ImportButton")!;
        importButton.Content = Loc.T("License.Import.Button");
        importButton.Click += async (_, _) => await dialog.ImportAsync();

        var closeButton = dialog.FindControl<Button>("CloseButton")!;
        closeButton.Content = Loc.T("Dialog.Ok");
        closeButton.Click += (_, _) => dialog.Close();

        dialog.ConfigureActivation(LicenseManagerActivation.Instance);

        await dialog.ShowDialog(owner);
    }

    // Shows the online activation entry point only when activation is
    // available, and links it back so the status refreshes after a change.
    internal void ConfigureActivation(ILicenseActivation activation)
    {
        var activateButton = this.FindControl<Button>("ActivateButton")!;
        var hintText = this.FindControl<TextBlock>("ActivationHintText")!;

        activateButton.Content = Loc.T("License.Activation.Open");
        hintText.Text = Loc.T("License.Activation.Unavailable");
        // The button and the hint are never visible together.
        activateButton.IsVisible = activation.IsEnabled;
        hintText.IsVisible = !activation.IsEnabled;

        // When activation is disabled, no click handler is attached.
        if (!activation.IsEnabled)
        {
            return;
        }

        activateButton.Click += async (_, _) =>
        {
            await LicenseActivationDialog.ShowAsync(this);
            // Activation may change LicenseManager.Status, so the status texts are rebuilt after
            // the dialog closes.
            RefreshStatus();
        };
    }

    private void RefreshStatus()
    {
        var status = LicenseManager.Status;

        var statusText = this.FindControl<TextBlock>("StatusText")!;
        statusText.Text = LicenseMessages.StatusLine(status);

        var detailsText = this.FindControl<TextBlock>("DetailsText")!;
        var details = LicenseMessages.Details(status);
        detailsText.Text = details;
        // An empty details string hides the block instead of leaving a blank line.
        detailsText.IsVisible = details.Length > 0;

        this.FindControl<TextBlock>("FingerprintText")!.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.T("License.Fingerprint"),
            LicenseManager.Service?.Fingerprint ?? ObtaRen.Licensing.MachineFingerprint.Compute());
    }

    private async Task ImportAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("License.Import.Button"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("ObtaRen-Lizenz (*.doelic)") { Patterns = new[] { "*.doelic" } },
            },
        });

        // A cancelled picker gives an empty list, and a file without a local path gives null; both
        // end the import silently.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is null)
        {
            return;
        }

        var result = LicenseManager.ImportLicenseFile(path);
        var resultText = this.FindControl<TextBlock>("ResultText")!;
        // A null result shows the unreadable-file message.
        resultText.Text = result is null
            ? Loc.T("License.Import.Unreadable")
            : LicenseMessages.ImportResult(result);
        resultText.IsVisible = true;
        RefreshStatus();
    }
}
