namespace ObtaRen.Licensing;

/// <summary>
/// The licence-signing public keys this release trusts, handed to <see cref="LicenseService"/>.
/// The repository holds no such key, so the list is empty and every licence file is refused
/// with <see cref="LicenseImportError.BadSignature"/>.
/// </summary>
public static class LicenseKeys
{
    public static IReadOnlyList<TrustedLicenseKey> Trusted { get; } = [];
}
