/*
 * Builds and shows a modal license dialog, fills its texts and buttons from localized strings, and
 * returns which button closed it. Both public entry points funnel into ShowAsync with different
 * texts and flags. Each button's click handler records a choice in _choice and then closes the
 * window, so the awaited ShowDialog resumes with that value ready to return.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// Blocking modal offering a free trial, license entry or the viewer.
/// Returns the user's pick.
/// </summary>
public partial class LicenseRequiredDialog : Window
{
    /// <summary>
    /// Stays Cancel unless a button sets it, so closing the window without pressing a button yields
    /// Cancel.
    /// </summary>
    private LicenseChoice _choice = LicenseChoice.Cancel;

    public LicenseRequiredDialog() => InitializeComponent();

    /// <summary>
    /// Shown when an action needs a license. <paramref name="reason"/>, when
    /// given, replaces the default message.
    /// </summary>
    public static Task<LicenseChoice> ShowBlockedAsync(Window? owner, string? reason = null)
    {
        // The trial button appears only while LicenseManager reports a trial can still be started,
        // whereas the startup variant always offers it.
        return ShowAsync(owner, Loc.T("License.Required.Title"),
            reason ?? Loc.T("License.Required.Message"),
            Loc.T("License.Required.Hint"), Loc.T("License.Required.StartTrial"),
            Loc.T("License.Required.ContinueViewer"), showLicenseButton: true,
            canStartTrial: LicenseManager.Status.CanStartTrial);
    }

    /// <summary>
    /// First launch with no license: full viewer, a free trial, or entering
    /// an existing license.
    /// </summary>
    public static Task<LicenseChoice> ShowStartupChoiceAsync(Window? owner) => ShowAsync(
        owner, Loc.T("License.Choice.Title"), Loc.T("License.Choice.Message"), null,
        Loc.T("License.Choice.StartTrial"), Loc.T("License.Choice.Viewer"),
        showLicenseButton: true, canStartTrial: true);

    private static async Task<LicenseChoice> ShowAsync(Window? owner, string title, string message,
        string? hint, string trialText, string viewerText, bool showLicenseButton,
        bool canStartTrial)
    {
        var dialog = new LicenseRequiredDialog { Title = title };
        // The ! assumes every named control exists in the markup; a renamed control makes these
        // lines throw a NullReferenceException.
        dialog.FindControl<TextBlock>("MessageText")!.Text = message;
        var hintText = dialog.FindControl<TextBlock>("HintText")!;
        hintText.Text = hint ?? string.Empty;
        // A null or empty hint hides the line instead of leaving a blank row; the startup variant
        // passes null, so it shows no hint.
        hintText.IsVisible = !string.IsNullOrEmpty(hint);

        var trialButton = dialog.FindControl<Button>("TrialButton")!;
        trialButton.Content = trialText;
        trialButton.IsVisible = canStartTrial;
        trialButton.Click += (_, _) => dialog.Pick(LicenseChoice.StartTrial);

        var licenseButton = dialog.FindControl<Button>("LicenseButton")!;
        licenseButton.Content = Loc.T("License.Required.EnterLicense");
        licenseButton.IsVisible = showLicenseButton;
        licenseButton.Click += (_, _) => dialog.Pick(LicenseChoice.EnterLicense);
        // The viewer button has no visibility flag and is always shown.
        var viewerButton = dialog.FindControl<Button>("ViewerButton")!;
        viewerButton.Content = viewerText;
        viewerButton.Click += (_, _) => dialog.Pick(LicenseChoice.ContinueViewer);

        await dialog.ShowDialog(owner!);
        return dialog._choice;
    }

    private void Pick(LicenseChoice choice)
    {
        // Set before Close so the value is in place when the awaiting ShowAsync resumes and reads
        // _choice.
        _choice = choice;
        Close();
    }
}
