namespace ObtaRen.Licensing;

/// <summary>One mutually exclusive reason shown in the launch view. Spec §28.5.2.</summary>
public enum LicenseNotice
{
    /// <summary>
    /// Only one notice is shown at a time, so None means nothing to show.
    /// </summary>
    None,
    StoredLicenseInvalid,
    StoredLicenseExpired,
    StoredLicenseWrongMachine,
    TrialDataTampered,
    LicenseKeyTransitional,
}
