// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

public interface ILicense
{
    void LocalCheck();
    void Deactivate(bool returnLicenseSeat);
    void DeactivateOffline(string path);
    string GetAirGapDeactivationCode(string initializationCode);
    void DeactivateAirGap(string confirmationCode);
    LicenseType Type();
    bool IsValid();
    bool IsExpired();
    bool IsTrial();
    bool IsAirGapped();
    bool IsOfflineActivated();
    DateTime ValidityPeriodUTC();
    int DaysRemainingUTC();
    string Key();
    Customer? Owner();
    IEnumerable<CustomField>? CustomFields();
}
