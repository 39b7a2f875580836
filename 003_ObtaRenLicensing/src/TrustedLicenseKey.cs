/*
 * Record pairing a PEM public key with an id, trust level and compromise flag.
 */
using System.Security.Cryptography;

namespace ObtaRen.Licensing;

public sealed record TrustedLicenseKey(
    string Id,
    string PublicKeyPem,
    LicenseKeyTrust Trust,
    bool Compromised = false)
{
    /// <summary>
    /// Recomputed from PublicKeyPem on each access; never cached.
    /// </summary>
    public string Fingerprint => LicenseKeyFingerprint.Compute(PublicKeyPem);
}
