using System.Security.Cryptography;

namespace ObtaRen.Licensing;

/// <summary>
/// Identifies an embedded license public key by the SHA-256 of its SubjectPublicKeyInfo
/// DER. The public key is already public and is already inside every signed license file,
/// so its fingerprint is not a secret and is safe to write into files, logs, diagnostics,
/// and support requests. Private keys and raw key material must never be logged.
/// Spec §28.1, §15.6, §26.4.
/// </summary>
public static class LicenseKeyFingerprint
{
    /// <summary>
    /// Any RSA PEM with a public key yields the same fingerprint as the bare public key, because
    /// only the SubjectPublicKeyInfo is hashed.
    /// </summary>
    public static string Compute(string keyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(keyPem);
        return Compute(rsa);
    }

    /// <summary>
    /// Output is 64 uppercase hex characters (32 hash bytes), so compare fingerprints
    /// case-sensitively against this form.
    /// </summary>
    public static string Compute(RSA key)
        => Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
}
