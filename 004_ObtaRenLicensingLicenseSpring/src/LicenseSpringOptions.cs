using System;

namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// Options for LicenseSpring Licensing Service.
/// </summary>
/// <param name="ApiKey">API key you get when creating a LicenseSpring project (looks like a webtoken)</param>
/// <param name="SharedKey">SharedKey you get when creatins a LicenseSpring project (a long random sequence)</param>
/// <param name="ProductCode">This is the product name you define in LicenseSpring (A, B, C etc)</param>
/// <param name="AppName">The name of your app, this is just for identification purposes</param>
/// <param name="AppVersion">The version of your app, this is just for identification purposes</param>
/// <param name="AirGapPublicKey">Optional public key to use for Air Gapped installations</param>
public sealed record LicenseSpringOptions(
    String ApiKey,
    String SharedKey,
    String ProductCode,
    String AppName,
    String AppVersion,
    String? AirGapPublicKey = null)
{
    /// <summary>
    /// Placeholder constant
    /// </summary>
    public const String Placeholder = "<LICENSESPRING_PLACEHOLDER>";

    /// <summary>
    /// Is everything in place to check licenses
    /// </summary>
    public Boolean IsUsable => IsReal(ApiKey) && IsReal(SharedKey) && IsReal(ProductCode)
        && !String.IsNullOrWhiteSpace(AppName) && !String.IsNullOrWhiteSpace(AppVersion);

    /// <summary>
    /// Is airt gap supported
    /// </summary>
    public Boolean SupportsAirGap => IsUsable && IsReal(AirGapPublicKey);

    /// <summary>
    /// Is the string provided a placeholder or does it contain actual data
    /// </summary>
    /// <param name="value">value to check</param>
    /// <returns>If it just placeholder or actual data</returns>
    public static Boolean IsReal(String? value) => !String.IsNullOrWhiteSpace(value)
        && !value.Contains("PLACEHOLDER", StringComparison.OrdinalIgnoreCase);
}
