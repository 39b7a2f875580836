// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

public interface ILicenseManager
{
    void Initialize(Configuration configuration, ILicenseStorage? storage);

    ILicense? CurrentLicense();

    ILicense ActivateLicense(LicenseID licenseId);

    void GetOfflineActivationFile(LicenseID licenseId, string path);

    ILicense ActivateLicenseOffline(string path);

    string GetAirGapActivationCode(string initializationCode, string licenseKey);

    ILicense ActivateAirGapLicense(string confirmationCode, string policyPath, string licenseKey, uint policyId);

    LicenseID GetTrialLicense(string email);

    void ClearLocalStorage();
}
