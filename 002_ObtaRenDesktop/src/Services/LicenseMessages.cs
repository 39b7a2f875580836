/*
 * Turns licensing state, import results and activation errors into localized UI text through
 * Loc.T. StartupNotice reuses StatusLine for the grace-period case, and Details appends the text
 * from the private Notice mapping. Unrecognized enum values give an empty string or null, except
 * activation errors, which fall back to a generic unknown-error text. Formatted values use the
 * current UI culture.
 */
using System.Globalization;
using ObtaRen.Desktop.Localization;
using ObtaRen.Licensing;
using ObtaRen.Licensing.LicenseSpring;

namespace ObtaRen.Desktop.Services;

/// <summary>Maps licensing enums to the localized text shown in the UI.</summary>
internal static class LicenseMessages
{
    /// <summary>A one-line, localized description of the license state.</summary>
    public static string StatusLine(LicenseStatus status) => status.Mode switch
    {
        LicenseMode.Trial => Format("License.Status.Trial", status.DaysRemaining ?? 0),
        LicenseMode.Viewer => Loc.T("License.Status.Viewer"),
        LicenseMode.TrialExpired => Loc.T("License.Status.TrialExpired"),
        LicenseMode.GracePeriod => Format("License.Status.Grace", status.DaysRemaining ?? 0),
        LicenseMode.Blocked => Loc.T("License.Status.Blocked"),
        LicenseMode.NamedUser => Format("License.Status.NamedUser", status.LicensedTo ?? string.Empty),
        _ => string.Empty,
    };

    /// <summary>
    /// Yields an empty string when the license is not a named-user license and carries no notice;
    /// lines are joined with the platform newline.
    /// </summary>
    public static string Details(LicenseStatus status)
    {
        var lines = new List<string>();
        if (status.Mode == LicenseMode.NamedUser)
        {
            lines.Add(Format("License.Status.Edition", status.Edition));
            // The expiry date is always written year-month-day with invariant digits, whatever the
            // UI culture; a missing expiry means perpetual.
            lines.Add(status.ExpiresUtc is { } expires
                ? Format("License.Status.Expires", expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                : Loc.T("License.Status.Perpetual"));
        }

        // Notice returns null for None and for unrecognized values, so no empty line is added.
        string? notice = Notice(status.Notice);
        if (notice != null)
        {
            lines.Add(notice);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>A one-time notice at startup, or null when none is needed.</summary>
    public static string? StartupNotice(LicenseStatus status)
    {
        // A Viewer that can still start a trial gets no notice. A trial warns only at seven days
        // or fewer remaining: 7 or 0 warns, 8 does not, and a null count does not. The grace text
        // joins the status line and warning with a literal "\n\n", not the platform newline.
        string? bodyText = status.Mode switch
        {
            LicenseMode.Viewer => status.CanStartTrial ? null : Loc.T("License.Warn.Viewer"),
            LicenseMode.TrialExpired or LicenseMode.Blocked => Loc.T("License.Warn.Expired"),
            LicenseMode.GracePeriod => StatusLine(status) + "\n\n" + Loc.T("License.Warn.Grace"),
            // A trial about to lapse warrants an advance notice; an active or mid-countdown
            // Trial does not warrant an alert.
            LicenseMode.Trial when status.DaysRemaining is { } days and <= 7
                => Format("License.Warn.TrialEnding", days),
            _ => null,
        };
        return bodyText;
    }

    public static string ImportResult(LicenseImportResult result) => result.Error switch
    {
        LicenseImportError.None => Loc.T("License.Import.Success"),
        LicenseImportError.FileUnreadable => Loc.T("License.Import.Unreadable"),
        LicenseImportError.BadFormat => Loc.T("License.Import.BadFormat"),
        LicenseImportError.BadSignature => Loc.T("License.Import.BadSignature"),
        LicenseImportError.WrongMachine => Loc.T("License.Import.WrongMachine"),
        LicenseImportError.Expired => Loc.T("License.Import.Expired"),
        _ => string.Empty,
    };

    /// <summary>
    /// A failed result must carry an Error; if Error is null there, reading .Value throws
    /// InvalidOperationException. successKey is only looked up on success.
    /// </summary>
    public static string ActivationResult(
        LicenseSpringActivationResult result, string successKey) =>
        result.Succeeded ? Loc.T(successKey) : ActivationError(result.Error!.Value);

    /// <summary>
    /// Includes NotConfigured, which LicenseManager returns when LicenseSpring is disabled.
    /// </summary>
    public static string ActivationError(LicenseSpringError error) => error switch
    {
        LicenseSpringError.NotConfigured => Loc.T("License.Activation.Error.NotConfigured"),
        LicenseSpringError.InvalidKey => Loc.T("License.Activation.Error.InvalidKey"),
        LicenseSpringError.NoNetwork => Loc.T("License.Activation.Error.NoNetwork"),
        LicenseSpringError.DeviceNotLicensed => Loc.T("License.Activation.Error.DeviceNotLicensed"),
        LicenseSpringError.ActivationLimitReached => Loc.T("License.Activation.Error.LimitReached"),
        LicenseSpringError.Expired => Loc.T("License.Activation.Error.Expired"),
        LicenseSpringError.FileUnreadable => Loc.T("License.Activation.Error.FileUnreadable"),
        LicenseSpringError.SignatureMismatch => Loc.T("License.Activation.Error.SignatureMismatch"),
        LicenseSpringError.ClockTampered => Loc.T("License.Activation.Error.ClockTampered"),
        _ => Loc.T("License.Activation.Error.Unknown"),
    };

    private static string? Notice(LicenseNotice notice) => notice switch
    {
        LicenseNotice.None => null,
        LicenseNotice.StoredLicenseInvalid => Loc.T("License.Notice.StoredInvalid"),
        LicenseNotice.StoredLicenseExpired => Loc.T("License.Notice.StoredExpired"),
        LicenseNotice.StoredLicenseWrongMachine => Loc.T("License.Notice.StoredWrongMachine"),
        LicenseNotice.TrialDataTampered => Loc.T("License.Notice.Tampered"),
        LicenseNotice.LicenseKeyTransitional => Loc.T("License.Notice.KeyTransitional"),
        _ => null,
    };

    /// <summary>
    /// Uses the current culture, so a day count follows the user's number formatting.
    /// </summary>
    private static string Format(string key, object arg)
        => string.Format(CultureInfo.CurrentCulture, Loc.T(key), arg);
}
