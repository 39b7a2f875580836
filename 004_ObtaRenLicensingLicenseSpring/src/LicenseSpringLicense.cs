using System;

namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// Record like pulled out of <c>LicenseSpring</c>.
/// </summary>
/// <param name="IsValid">Is the license valid</param>
/// <param name="IsExpired">Is the license expired</param>
/// <param name="IsTrial">Is a trial period enabled</param>
/// <param name="IsAirGapped">Is the license on an air-gapped system</param>
/// <param name="IsOfflineActivated">Is the license activated offline</param>
/// <param name="ExpiresUtc">When does the license expire</param>
/// <param name="DaysRemaining">How many days remain before it expires</param>
/// <param name="LicensedTo">Licensee name</param>
/// <param name="LicensedEmail">Licensessr email</param>
/// <param name="Key">License key</param>
/// <param name="Edition">License edition</param>
public sealed record LicenseSpringLicense
{
    /// <summary>
    /// The only required member, so every initializer must set it; the flags below default to false
    /// when left out.
    /// </summary>
    public required Boolean IsValid { get; init; }
    public Boolean IsExpired { get; init; }
    public Boolean IsTrial { get; init; }
    public Boolean IsAirGapped { get; init; }
    public Boolean IsOfflineActivated { get; init; }
    /// <summary>
    /// Null when not set. The record never checks this against IsExpired or DaysRemaining, so each
    /// value is read on its own.
    /// </summary>
    public DateTime? ExpiresUtc { get; init; }
    public Int32? DaysRemaining { get; init; }
    public String? LicensedTo { get; init; }
    public String? LicensedEmail { get; init; }
    public String? Key { get; init; }
    public String? Edition { get; init; }
}
