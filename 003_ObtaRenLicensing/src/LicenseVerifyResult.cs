namespace ObtaRen.Licensing;

/// <summary>
/// Outcome of <see cref="NamedUserLicense.Verify"/>: why a license is not active and, when one is, which key signed it.
/// </summary>
/// <remarks>
/// A result may name a key that is retiring but still accepted during a key rotation
/// (<see cref="LicenseKeyTrust.Transitional"/>). The verifier ACCEPTS such a signature, but that is not the same as the
/// signature being good forever: the host sees <see cref="IsTransitional"/> and expects a newly issued key instead.
/// </remarks>
/// <param name="Error">Why the license is not active.</param>
/// <param name="License">The license, when the file could be read.</param>
/// <param name="KeyId">The trusted key that accepted the signature, when one did.</param>
/// <param name="KeyTrust">The trust of the key that accepted the signature.</param>
public sealed record LicenseVerifyResult(
    LicenseFileError Error,
    NamedUserLicense? License,
    string? KeyId = null,
    LicenseKeyTrust KeyTrust = LicenseKeyTrust.Primary)
{
    /// <summary>
    /// Whether the signature was accepted by a key that is being retired and will stop verifying in a future release.
    /// <para>
    /// This is informational only. The signature is fine right now and the license still verifies; the host reads this
    /// flag in order to tell the user the license must be re-issued before the transition window closes.
    /// </para>
    /// <para>
    /// It is <see langword="false"/> for every error, so a license that does not verify at all is never also reported as
    /// transitional.
    /// </para>
    /// </summary>
    public bool IsTransitional => Error == LicenseFileError.None
                               && KeyTrust == LicenseKeyTrust.Transitional;
}
