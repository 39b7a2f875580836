using Avalonia.Controls;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views.Dialogs;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Drives the desktop licensing UX: the startup choice and the blocking resolution when a
/// trial/grace period is exhausted.
/// </summary>
internal static class LicenseFlow
{
    /// <summary>
    /// Shows the blocking license dialog and applies the user's choice (start the trial, enter a
    /// license, or continue in Viewer Mode); returns whether they may proceed beyond Viewer Mode.
    /// </summary>
    public static async Task<bool> ResolveBlockedAsync(Window owner, string? reason = null)
    {
        LicenseChoice choice = await LicenseRequiredDialog.ShowBlockedAsync(owner, reason);
        // The same apply logic serves both the blocking and the startup prompt, so the choices
        // behave the same.
        return await ApplyAsync(owner, choice);
    }

    /// <summary>Optional startup prompt offering the same choices.</summary>
    public static async Task AskStartupChoiceAsync(Window owner)
    {
        LicenseChoice choice = await LicenseRequiredDialog.ShowStartupChoiceAsync(owner);
        await ApplyAsync(owner, choice);
    }

    private static async Task<bool> ApplyAsync(Window owner, LicenseChoice choice)
    {
        switch (choice)
        {
            case LicenseChoice.StartTrial:
                // StartTrial can still leave the app in Viewer mode, so the message below is shown
                // only when it did not.
                ObtaRen.Licensing.LicenseStatus status = LicenseManager.StartTrial();
                // The success message goes to the design builder's status bar only when that view
                // model is the owner's data context.
                if (owner.DataContext is DesignBuilderViewModel vm && !status.IsViewer)
                {
                    vm.StatusMessage = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localization.Loc.T("License.Trial.Started"),
                        status.DaysRemaining ?? 0);
                    vm.StatusIsError = false;
                }
                break;
            case LicenseChoice.EnterLicense:
                // The dialog handles the license itself; the result is read from
                // LicenseManager.Status after it closes.
                await LicenseDialog.ShowAsync(owner);
                break;
            case LicenseChoice.ContinueViewer:
                LicenseManager.ChooseViewer();
                break;
        }

        // The result follows the status after the choice, not the choice itself, so a failed trial
        // or cancelled license entry yields false.
        return !LicenseManager.Status.IsViewer;
    }
}
