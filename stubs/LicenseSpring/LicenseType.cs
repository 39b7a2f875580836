// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

public enum LicenseType
{
    Perpetual,
    TimeLimited,
    Subscription,
    Consumption,
}
