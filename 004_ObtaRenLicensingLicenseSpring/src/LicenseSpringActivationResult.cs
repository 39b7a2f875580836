/*
 * Holds an activation outcome: optional error, license status and optional artefact.
 */
using static ObtaRen.Licensing.LicenseStatus;

namespace ObtaRen.Licensing.LicenseSpring;

public sealed record LicenseSpringActivationResult(LicenseSpringError? Error, LicenseStatus Status, string? Artefact = null)
{
    /// <summary>
    /// Success ignores Status; only a null Error counts.
    /// </summary>
    public bool Succeeded => Error == null;
}
