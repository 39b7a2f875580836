namespace ObtaRen.Licensing;

/// <summary>
/// Signature failure has no cause split: spec §5 wants all of these to look identical at
/// runtime, and a forger must not be able to distinguish them either.
/// </summary>
public enum LicenseFileError
{
    None,
    BadFormat,
    /// <summary>
    /// Every signature failure maps here, with no finer cause.
    /// </summary>
    BadSignature,
}
