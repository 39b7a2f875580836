/*
 * Builds and shows a modal settings window whose labels come from localized strings and whose
 * toggles write straight into shared preference and settings objects. ShowAsync loads the window,
 * looks up each named control, fills its text, sets its starting state and attaches a handler,
 * then waits for the window to close. The display toggles change the shared output preferences as
 * soon as they flip. The crash toggle also saves the settings and starts or stops crash reporting.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.Settings;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class SettingsDialog : Window
{
    public SettingsDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Opens the settings dialog modally over <paramref name="owner"/>.
    /// </summary>
    public static async Task ShowAsync(Window owner)
    {
        AppSettings settings = AppSettingsStore.Current;
        SettingsDialog dialog = new()
        {
            Title = Loc.T("Settings.Title"),
        };

        // Output display options.
        OutputPreferences prefs = OutputPreferences.Instance;
        // The ! asserts that each named control exists in the loaded markup, so a renamed control
        // makes the next property assignment throw.
        TextBlock displayHeader = dialog.FindControl<TextBlock>("DisplayHeader")!;
        displayHeader.Text = Loc.T("Prefs.Display.Header");
        TextBlock displayHint = dialog.FindControl<TextBlock>("DisplayHint")!;
        displayHint.Text = Loc.T("Prefs.Display.Hint");
        ToggleSwitch helpToggle = dialog.FindControl<ToggleSwitch>("HelpToggle")!;
        helpToggle.Content = Loc.T("Prefs.ShowHelp");
        helpToggle.IsChecked = prefs.ShowHelp;
        // Handlers are attached after IsChecked is set, so the starting value does not fire them;
        // an indeterminate (null) state counts as off.
        helpToggle.IsCheckedChanged += (_, _) =>
            prefs.ShowHelp = helpToggle.IsChecked ?? false;
        ToggleSwitch interpToggle = dialog.FindControl<ToggleSwitch>("InterpretationToggle")!;
        interpToggle.Content = Loc.T("Prefs.ShowInterpretation");
        interpToggle.IsChecked = prefs.ShowInterpretation;
        interpToggle.IsCheckedChanged += (_, _) =>
            prefs.ShowInterpretation = interpToggle.IsChecked ?? false;

        TextBlock header = dialog.FindControl<TextBlock>("TelemetryHeader")!;
        header.Text = Loc.T("Telemetry.Consent.Title");
        TextBlock hintText = dialog.FindControl<TextBlock>("TelemetryHint")!;
        hintText.Text = Loc.T("Telemetry.Toggle.Hint");

        Button privacy = dialog.FindControl<Button>("PrivacyButton")!;
        privacy.Content = Loc.T("Telemetry.PrivacyLink") + " ↗";
        // Opens a fixed privacy page address through UrlOpener.
        privacy.Click += (_, _) => UrlOpener.Open("https://landing.example/datenschutz");

        ToggleSwitch toggle = dialog.FindControl<ToggleSwitch>("CrashToggle")!;
        toggle.Content = Loc.T("Telemetry.Toggle");
        toggle.IsChecked = settings.Telemetry.Crashes.Enabled;
        toggle.IsCheckedChanged += (_, _) =>
        {
            bool enabled = toggle.IsChecked ?? false;
            settings.Telemetry.Crashes.Enabled = enabled;
            // Any change by the user marks consent as asked, including switching it off.
            settings.Telemetry.Crashes.ConsentPrompted = true;
            // Saving happens before crash reporting starts or stops, so the stored settings
            // already match the toggle.
            AppSettingsStore.SaveCurrent();
            if (enabled)
            {
                CrashReporting.Initialize(settings, null);
            }
            else
            {
                CrashReporting.Shutdown();
            }
        };

        Button close = dialog.FindControl<Button>("CloseButton")!;
        close.Content = Loc.T("Options.Close");
        close.Click += (_, _) => dialog.Close();

        // The returned task completes only when the window closes, by the Close button or
        // otherwise.
        await dialog.ShowDialog(owner);
    }
}
