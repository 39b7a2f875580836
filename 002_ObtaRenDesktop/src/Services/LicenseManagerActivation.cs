/*
 * Adapts the static LicenseManager to the ILicenseActivation interface. Each member forwards to
 * one LicenseManager call and keeps no state of its own. Each forwarded activation call returns
 * NotConfigured when no LicenseSpring provider exists, and otherwise applies the result's status,
 * which raises the status-change notifications.
 */
using ObtaRen.Licensing.LicenseSpring;

namespace ObtaRen.Desktop.Services;

internal sealed class LicenseManagerActivation : ILicenseActivation
{
    public static LicenseManagerActivation Instance { get; } = new();

    /// <summary>
    /// False before LicenseManager.Initialize has created a LicenseSpring provider, when
    /// configuration made it unusable, and after ResetForTests.
    /// </summary>
    public bool IsEnabled => LicenseManager.IsLicenseSpringEnabled;
    public bool SupportsAirGap => LicenseManager.SupportsAirGap;

    /// <summary>
    /// Like every operation below, the result's Status replaces the app-wide status even on
    /// failure.
    /// </summary>
    public LicenseSpringActivationResult ActivateKey(string licenseKey) =>
        LicenseManager.ActivateLicenseKey(licenseKey);

    public LicenseSpringActivationResult Deactivate() => LicenseManager.DeactivateLicense();

    public LicenseSpringActivationResult CreateOfflineActivationRequest(string licenseKey, string requestPath) =>
        LicenseManager.CreateOfflineActivationRequest(licenseKey, requestPath);

    public LicenseSpringActivationResult ActivateOffline(string responsePath) =>
        LicenseManager.ActivateOffline(responsePath);

    public LicenseSpringActivationResult CreateOfflineDeactivationRequest(string requestPath) =>
        LicenseManager.CreateOfflineDeactivationRequest(requestPath);

    public LicenseSpringActivationResult CreateAirGapActivationCode(string initializationCode, string licenseKey) =>
        LicenseManager.CreateAirGapActivationCode(initializationCode, licenseKey);

    public LicenseSpringActivationResult ActivateAirGap(
        string confirmationCode, string policyPath, string licenseKey, uint policyId) =>
        LicenseManager.ActivateAirGap(confirmationCode, policyPath, licenseKey, policyId);

    public LicenseSpringActivationResult CreateAirGapDeactivationCode(string initializationCode) =>
        LicenseManager.CreateAirGapDeactivationCode(initializationCode);

    public LicenseSpringActivationResult ConfirmAirGapDeactivation(string confirmationCode) =>
        LicenseManager.ConfirmAirGapDeactivation(confirmationCode);
}
