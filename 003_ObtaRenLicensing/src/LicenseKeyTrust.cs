namespace ObtaRen.Licensing;

/// <summary>
/// Baked into the running release, not read from the license file, because it is the
/// runtime's judgement of the key that signed something, not something the file can claim
/// about itself. Spec §28.2, §5.1.2.
/// </summary>
public enum LicenseKeyTrust
{
    /// <summary>The current key. No deadline by design.</summary>
    Primary,

    /// <summary>A key being rolled out. Still accepted, but a release carrying one says so.</summary>
    Transitional,
}
