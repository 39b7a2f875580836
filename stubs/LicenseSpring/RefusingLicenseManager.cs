// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

/// <summary>
/// Has no licence server to reach: stores nothing and refuses every request with the SDK's
/// network error.
/// </summary>
internal sealed class RefusingLicenseManager : ILicenseManager
{
    private Configuration? _configuration;

    public void Initialize(Configuration configuration, ILicenseStorage? storage)
        => _configuration = configuration ?? throw new ConfigurationException("No configuration given.");

    public ILicense? CurrentLicense() => null;

    public ILicense ActivateLicense(LicenseID licenseId) => throw Unreachable();

    public void GetOfflineActivationFile(LicenseID licenseId, string path) => throw Unreachable();

    public ILicense ActivateLicenseOffline(string path) => throw Unreachable();

    public string GetAirGapActivationCode(string initializationCode, string licenseKey) => throw Unreachable();

    public ILicense ActivateAirGapLicense(string confirmationCode, string policyPath, string licenseKey, uint policyId)
        => throw Unreachable();

    public LicenseID GetTrialLicense(string email) => throw Unreachable();

    public void ClearLocalStorage()
    {
    }

    private LicenseSpringException Unreachable() => _configuration is null
        ? new ConfigurationException("The licence manager is not initialized.")
        : new NetworkException("The licence server cannot be reached.");
}
