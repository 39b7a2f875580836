// Stand-in for the LicenseSpring SDK, which no package registry serves. It holds only the members
// ObtaRen.Licensing.LicenseSpring calls, and it always refuses: there is never a current licence,
// and every activation, trial, offline or air-gap request throws NetworkException.
namespace LicenseSpring;

/// <summary>Entry point of the SDK: one process-wide licence manager.</summary>
public static class LicenseManager
{
    private static readonly ILicenseManager Instance = new RefusingLicenseManager();

    public static ILicenseManager GetInstance() => Instance;
}
