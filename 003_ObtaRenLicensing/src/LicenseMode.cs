/*
 * Enumerates the distinct licensing states, from trial through blocked to named user.
 */
namespace ObtaRen.Licensing;

public enum LicenseMode
{
    Trial,
    Viewer,
    TrialExpired,
    GracePeriod,
    Blocked,
    NamedUser,
}
