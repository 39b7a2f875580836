namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// Product-facing error categories for licensing failures; this enum is what callers switch on.
/// </summary>
public enum LicenseSpringError
{
    /// <summary>
    /// Also used for any non-SDK exception caught by the provider.
    /// </summary>
    Unknown,
    /// <summary>
    /// Returned both when credentials are missing and when SDK initialisation failed, and for
    /// air-gap calls when air-gap is disabled.
    /// </summary>
    NotConfigured,
    InvalidKey,
    NoNetwork,
    DeviceNotLicensed,
    ActivationLimitReached,
    Expired,
    FileUnreadable,
    SignatureMismatch,
    ClockTampered
}
