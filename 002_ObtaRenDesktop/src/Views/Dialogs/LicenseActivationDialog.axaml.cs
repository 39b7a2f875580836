/*
 * Avalonia dialog code-behind that gathers license input from text boxes and file pickers and
 * passes it to an ILicenseActivation facade. It covers three flows: online key activation, offline
 * activation through request and response files, and air-gap activation through exchanged codes
 * plus a policy file. The constructor loads the XAML, looks up the named controls, attaches the
 * button handlers and hides the air-gap panel when the facade lacks support. Each handler trims
 * and checks its inputs and reports a localized error at the first missing value; otherwise it
 * calls one facade method and hands the result to Report, which shows the message and, on success,
 * any artefact. The chosen policy file path is kept in a field between clicks.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using System;
using System.Threading.Tasks;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// Lizenz-Aktivierung: die drei unabhängigen Begleitprozesse (Online, Offline,
/// Air-Gap) in aufklappbaren Abschnitten. Jeder Abschnitt trägt die Formulare
/// für <b>Hinzufügen</b> *und* <b>Zurückgeben</b> der Lizenz. Dünne Ansicht über
/// <see cref="ILicenseActivation"/>.
/// </summary>
public partial class LicenseActivationDialog : Window
{
    /// <summary>
    /// Set once by the constructor; every action of the dialog goes through this facade.
    /// </summary>
    private readonly ILicenseActivation _activation;

    /// <summary>
    /// Assigned in BindControls after the XAML is loaded, and read by every handler, so binding
    /// must happen before any button can fire.
    /// </summary>
    private TextBox _onlineKey;
    private TextBox _offlineKey;
    private TextBox _airGapInitCode;
    private TextBox _airGapKey;
    private TextBox _airGapConfirmCode;
    private TextBox _airGapPolicyId;
    private TextBox _airGapReturnInit;
    private TextBox _airGapReturnConfirm;
    private TextBlock _airGapPolicyPath;
    private TextBlock _result;
    private SelectableTextBlock _artefact;

    /// <summary>
    /// Null until a policy file is picked, and ActivateAirGap refuses to run while it is null. A
    /// cancelled pick leaves the previous path in place.
    /// </summary>
    private string? _policyFilePath;

    /// <summary>Öffnet den Dialog gegenüber der instanzgebundenen Lizenz-Facade.</summary>
    public LicenseActivationDialog()
        : this(ObtaRen.Desktop.Services.LicenseManagerActivation.Instance)
    {
    }

    /// <summary>
    /// The internal constructor accepts any facade; the public one always passes the shared
    /// LicenseManagerActivation instance.
    /// </summary>
    internal LicenseActivationDialog(ILicenseActivation activation)
    {
        _activation = activation;
        // Must run before BindControls, because FindControl only finds controls once the XAML has
        // been loaded.
        InitializeComponent();

        // The pickers are delegates with internal setters, so they can be replaced and the
        // handlers run without the window's StorageProvider.
        SaveFilePicker = DefaultSaveFilePickerAsync;
        OpenFilePicker = DefaultOpenFilePickerAsync;

        BindControls();
        WireUpButtons();
        // SupportsAirGap is read only here, so a later change in the facade does not alter which
        // panel is shown.
        ApplyCapabilities();
    }

    /// <summary>Dateidialog zum Speichern; liefert den lokalen Pfad oder <c>null</c>.</summary>
    internal Func<string, Task<string?>> SaveFilePicker { get; set; }

    /// <summary>Dateidialog zum Öffnen; liefert den lokalen Pfad oder <c>null</c>.</summary>
    internal Func<string, Task<string?>> OpenFilePicker { get; set; }

    /// <summary>Öffnet den Aktivierungs-Dialog modal zum Besitzer-Fenster.</summary>
    public static async Task ShowAsync(Window owner)
    {
        // Uses the parameterless constructor, so this path is always bound to the shared facade
        // instance.
        var dialog = new LicenseActivationDialog();
        await dialog.ShowDialog(owner);
    }

    // ------------------------------------------------------------------
    // XAML-Verdrahtung
    // ------------------------------------------------------------------

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void BindControls()
    {
        _onlineKey = this.FindControl<TextBox>("OnlineKeyBox")!;
        _offlineKey = this.FindControl<TextBox>("OfflineKeyBox")!;
        _airGapInitCode = this.FindControl<TextBox>("AirGapInitCodeBox")!;
        _airGapKey = this.FindControl<TextBox>("AirGapKeyBox")!;
        _airGapConfirmCode = this.FindControl<TextBox>("AirGapConfirmCodeBox")!;
        _airGapPolicyId = this.FindControl<TextBox>("AirGapPolicyIdBox")!;
        _airGapReturnInit = this.FindControl<TextBox>("AirGapReturnInitBox")!;
        _airGapReturnConfirm = this.FindControl<TextBox>("AirGapReturnConfirmBox")!;
        _airGapPolicyPath = this.FindControl<TextBlock>("AirGapPolicyPathText")!;
        _result = this.FindControl<TextBlock>("ResultText")!;
        _artefact = this.FindControl<SelectableTextBlock>("ArtefactText")!;
    }

    private void WireUpButtons()
    {
        // Handlers that open a file dialog are async lambdas that await the picker; the others run
        // synchronously.
        Button("OnlineActivateButton").Click += (_, _) => ActivateOnline();
        Button("OnlineDeactivateButton").Click += (_, _) => DeactivateOnline();

        Button("OfflineRequestButton").Click += async (_, _) => await CreateOfflineRequestAsync();
        Button("OfflineResponseButton").Click += async (_, _) => await ActivateOfflineAsync();
        Button("OfflineReturnButton").Click += async (_, _) => await CreateOfflineReturnAsync();

        Button("AirGapCreateCodeButton").Click += (_, _) => CreateAirGapCode();
        Button("AirGapPolicyFileButton").Click += async (_, _) => await ChoosePolicyFileAsync();
        Button("AirGapActivateButton").Click += (_, _) => ActivateAirGap();
        Button("AirGapReturnCodeButton").Click += (_, _) => CreateAirGapReturnCode();
        Button("AirGapReturnConfirmButton").Click += (_, _) => ConfirmAirGapReturn();

        Button("CloseButton").Click += (_, _) => Close();
    }

    /// <summary>
    /// Looks up a Button by its XAML name.
    /// </summary>
    private Button Button(string name) => this.FindControl<Button>(name)!;

    private void ApplyCapabilities()
    {
        // Air-Gap nur anzeigen, wenn die Facade es unterstützt.
        var airGap = _activation.SupportsAirGap;
        // The panel and the unavailable notice are set to opposite values, so exactly one of them
        // is visible.
        this.FindControl<StackPanel>("AirGapPanel")!.IsVisible = airGap;
        this.FindControl<TextBlock>("AirGapUnavailableText")!.IsVisible = !airGap;
    }

    // ------------------------------------------------------------------
    // Online-Abschnitt
    // ------------------------------------------------------------------

    /// <summary>Aktiviert die Lizenz über den Lizenzcode.</summary>
    internal void ActivateOnline()
    {
        // Trimmed returns null for empty or whitespace-only text, so a box holding only spaces
        // counts as missing.
        var key = Trimmed(_onlineKey);
        if (key == null)
        {
            Report(Loc.T("License.Activation.KeyMissing"));
            return;
        }

        // LicenseMessages.ActivationResult builds the shown text from the result and this success
        // key.
        Report(_activation.ActivateKey(key), "License.Activation.Success");
    }

    /// <summary>Macht die Aktivierung dieser Installation ungültig.</summary>
    internal void DeactivateOnline() => Report(_activation.Deactivate(), "License.Activation.Deactivated");

    // ------------------------------------------------------------------
    // Offline-Abschnitt
    // ------------------------------------------------------------------

    /// <summary>Schreibt die Aktivierungsanfrage als Datei.</summary>
    internal async Task CreateOfflineRequestAsync()
    {
        var key = Trimmed(_offlineKey);
        if (key == null)
        {
            Report(Loc.T("License.Activation.KeyMissing"));
            return;
        }

        // The key is checked before the save dialog opens, so a missing key never prompts for a
        // path. A cancelled dialog returns quietly and leaves the result display as it was.
        var path = await SaveFilePicker(Loc.T("License.Activation.Offline.RequestFileTitle"));
        if (path == null)
        {
            return;
        }

        Report(_activation.CreateOfflineActivationRequest(key, path), "License.Activation.RequestWritten");
    }

    /// <summary>Liest die Antwortdatei ein und schließt die Aktivierung ab.</summary>
    internal async Task ActivateOfflineAsync()
    {
        var path = await OpenFilePicker(Loc.T("License.Activation.Offline.ResponseFileTitle"));
        if (path == null)
        {
            return;
        }

        Report(_activation.ActivateOffline(path), "License.Activation.Success");
    }

    /// <summary>Schreibt die Rückgabe-Anfrage als Datei.</summary>
    internal async Task CreateOfflineReturnAsync()
    {
        // Needs no key. As with the other pickers, a cancel leaves the display unchanged.
        var path = await SaveFilePicker(Loc.T("License.Activation.Offline.RequestFileTitle"));
        if (path == null)
        {
            return;
        }

        Report(_activation.CreateOfflineDeactivationRequest(path), "License.Activation.ReturnRequestWritten");
    }

    // ------------------------------------------------------------------
    // Air-Gap-Abschnitt
    // ------------------------------------------------------------------

    /// <summary>Erzeugt den Aktivierungscode aus Initialisierungscode und Lizenzcode.</summary>
    internal void CreateAirGapCode()
    {
        // Both values are read before the checks. Because the init code is checked first, the
        // code-missing message wins when both boxes are empty.
        var snapshot = Trimmed(_airGapInitCode);
        var key = Trimmed(_airGapKey);
        if (snapshot == null)
        {
            Report(Loc.T("License.Activation.CodeMissing"));
            return;
        }

        if (key == null)
        {
            Report(Loc.T("License.Activation.KeyMissing"));
            return;
        }

        Report(_activation.CreateAirGapActivationCode(snapshot, key), "License.Activation.CodeCreated");
    }

    /// <summary>Auswahl der vom anderen Rechner geholten Richtliniendatei.</summary>
    internal async Task ChoosePolicyFileAsync()
    {
        var path = await OpenFilePicker(Loc.T("License.Activation.AirGap.PolicyFileTitle"));
        if (path == null)
        {
            return;
        }

        _policyFilePath = path;
        _airGapPolicyPath.Text = path;
    }

    /// <summary>Schließt die Aktivierung mit Bestätigungscode, Richtlinie und Richtlinienkennung ab.</summary>
    internal void ActivateAirGap()
    {
        var confirm = Trimmed(_airGapConfirmCode);
        // Reads the same key box that CreateAirGapCode uses, so the key entered for the code must
        // still be present here.
        var key = Trimmed(_airGapKey);
        if (confirm == null)
        {
            Report(Loc.T("License.Activation.CodeMissing"));
            return;
        }

        if (key == null)
        {
            Report(Loc.T("License.Activation.KeyMissing"));
            return;
        }

        // The checks run in the order confirmation code, key, policy file, policy ID, and only the
        // first failure is reported.
        if (_policyFilePath == null)
        {
            Report(Loc.T("License.Activation.PolicyFileMissing"));
            return;
        }

        // uint.TryParse returns false for null, so an empty box gives the invalid-ID message. It
        // also rejects letters, negative numbers and values above 4294967295. For example, "42"
        // yields 42, while "-1" and "abc" fail.
        if (!uint.TryParse(Trimmed(_airGapPolicyId), out var policyId))
        {
            Report(Loc.T("License.Activation.PolicyIdInvalid"));
            return;
        }

        // The facade receives the path of the policy file, not its contents.
        Report(_activation.ActivateAirGap(confirm, _policyFilePath, key, policyId), "License.Activation.Success");
    }

    /// <summary>Erzeugt den Rückgabecode aus dem Initialisierungscode.</summary>
    internal void CreateAirGapReturnCode()
    {
        var snapshot = Trimmed(_airGapReturnInit);
        if (snapshot == null)
        {
            Report(Loc.T("License.Activation.CodeMissing"));
            return;
        }

        // Uses the same success key as activation code creation, and on success the generated code
        // is shown as the artefact.
        Report(_activation.CreateAirGapDeactivationCode(snapshot), "License.Activation.CodeCreated");
    }

    /// <summary>Schließt die Rückgabe mit dem Bestätigungscode ab.</summary>
    internal void ConfirmAirGapReturn()
    {
        var confirm = Trimmed(_airGapReturnConfirm);
        if (confirm == null)
        {
            Report(Loc.T("License.Activation.CodeMissing"));
            return;
        }

        Report(_activation.ConfirmAirGapDeactivation(confirm), "License.Activation.ReturnConfirmed");
    }

    // ------------------------------------------------------------------
    // Ergebnisanzeige
    // ------------------------------------------------------------------

    private void Report(string message)
    {
        // Hides the artefact block, so a code from an earlier action does not stay visible next to
        // a new error.
        _result.Text = message;
        _result.IsVisible = true;
        _artefact.IsVisible = false;
    }

    private void Report(ObtaRen.Licensing.LicenseSpring.LicenseSpringActivationResult result, string successKey)
    {
        _result.Text = LicenseMessages.ActivationResult(result, successKey);
        _result.IsVisible = true;

        // The artefact is shown only when the result succeeded and carries a non-null artefact.
        // Otherwise the text is cleared to empty and the block is hidden.
        var artefact = result.Succeeded ? result.Artefact : null;
        _artefact.Text = artefact ?? string.Empty;
        _artefact.IsVisible = artefact != null;
    }

    private static string? Trimmed(TextBox box)
    {
        // For example, "  ABC " becomes "ABC", "   " becomes an empty string and then null, and a
        // null Text stays null.
        var value = box.Text?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    // ------------------------------------------------------------------
    // Dateidialoge
    // ------------------------------------------------------------------

    private async Task<string?> DefaultSaveFilePickerAsync(string title)
    {
        // Every save dialog suggests the same file name, whether it is used for an activation
        // request or a return request.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = "licensespring-request",
        });
        // Null when the user cancels or when the chosen file has no local path, and callers treat
        // both cases as a cancel.
        return file?.TryGetLocalPath();
    }

    private async Task<string?> DefaultOpenFilePickerAsync(string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        // The open dialog yields an empty list on cancel. Only the first file is used, and it may
        // still have no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
