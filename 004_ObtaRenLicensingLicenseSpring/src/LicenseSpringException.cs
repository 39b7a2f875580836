using ObtaRen.Licensing;
using LicenseSpring;

namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// Eine Antwort oder ein Fehler des Lizenzservers, bereits in das Fehlerbild der App
/// übertragen — die Schicht über dieser Schnittstelle von LicenseSpring kennt nur
/// <see cref="LicenseSpringLicense"/>, nie einen Typ aus <c>LicenseSpring.*</c>.
/// </summary>
public sealed class LicenseSpringException(
    LicenseSpringError error,
    string message,
    Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// The app-side category chosen by Classify, or DeviceNotLicensed from Require; callers branch
    /// on this rather than on the SDK exception kept as the inner one.
    /// </summary>
    public LicenseSpringError Error { get; } = error;
}
