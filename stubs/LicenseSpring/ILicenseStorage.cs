// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

/// <summary>Where the SDK keeps the local licence; null selects its default storage.</summary>
public interface ILicenseStorage
{
}
