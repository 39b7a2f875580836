using ObtaRen.Licensing.LicenseSpring;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// The activation contract the licence dialogs take: online, offline (request/response file) and
/// air-gap activation and deactivation. Implemented by <see cref="LicenseManagerActivation"/>.
/// </summary>
public interface ILicenseActivation
{
    bool IsEnabled { get; }

    bool SupportsAirGap { get; }

    LicenseSpringActivationResult ActivateKey(string licenseKey);

    LicenseSpringActivationResult Deactivate();

    LicenseSpringActivationResult CreateOfflineActivationRequest(string licenseKey, string requestPath);

    LicenseSpringActivationResult ActivateOffline(string responsePath);

    LicenseSpringActivationResult CreateOfflineDeactivationRequest(string requestPath);

    LicenseSpringActivationResult CreateAirGapActivationCode(string initializationCode, string licenseKey);

    LicenseSpringActivationResult ActivateAirGap(string confirmationCode, string policyPath, string licenseKey, uint policyId);

    LicenseSpringActivationResult CreateAirGapDeactivationCode(string initializationCode);

    LicenseSpringActivationResult ConfirmAirGapDeactivation(string confirmationCode);
}
