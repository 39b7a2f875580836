namespace ObtaRen.Licensing;

/// <summary>
/// Decouples the main assembly from the floating transport (spec §28.4).
/// </summary>
public interface IFloatingLicenseProvider
{
    /// <summary>
    /// The fingerprint lets the seat source check that both sides trust the same signing key.
    /// </summary>
    Task<LicenseStatus> TryAcquireSeatAsync(string fingerprint, CancellationToken cancellationToken);

    Task ReleaseSeatAsync(CancellationToken cancellationToken);
}
