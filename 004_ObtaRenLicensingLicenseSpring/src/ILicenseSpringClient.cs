namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// The slice of the LicenseSpring SDK the provider uses, as a seam. Each method may throw
/// <see cref="LicenseSpringException"/> (or a subclass) on failure.
/// </summary>
public interface ILicenseSpringClient
{
    /// <summary>
    /// The provider calls this at most once per instance and treats any exception as permanent
    /// failure.
    /// </summary>
    void Initialize(LicenseSpringOptions options);

    /// <summary>The licence on this machine, or null when there is none.</summary>
    LicenseSpringLicense? Current();

    /// <summary>Runs the offline check against the stored licence; throws if it no longer
    /// holds against the machine.</summary>
    void LocalCheck();

    /// <summary>
    /// Throws rather than returning null on failure; the provider maps the exception to an error
    /// category.
    /// </summary>
    LicenseSpringLicense Activate(string licenseKey);

    void Deactivate();

    /// <summary>
    /// Writes the request file to requestPath; nothing about local storage is changed by this call.
    /// </summary>
    void CreateOfflineActivationRequest(string licenseKey, string requestPath);

    LicenseSpringLicense ActivateOffline(string responsePath);

    void CreateOfflineDeactivationRequest(string requestPath);

    /// <summary>Returns the activation code for <paramref name="initializationCode"/>.</summary>
    string GetAirGapActivationCode(string initializationCode, string licenseKey);

    LicenseSpringLicense ActivateAirGap(string confirmationCode, string policyPath, string licenseKey, uint policyId);

    string GetAirGapDeactivationCode(string initializationCode);

    /// <summary>
    /// Does not clear storage itself; the provider calls ClearLocalStorage after this returns.
    /// </summary>
    void ConfirmAirGapDeactivation(string confirmationCode);

    /// <summary>Requests the product’s time-limited trial licence for this machine, online.</summary>
    LicenseSpringLicense RequestTrial(string email);

    /// <summary>Wipes the machine’s stored licence entirely.</summary>
    void ClearLocalStorage();
}
