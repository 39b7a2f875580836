namespace ObtaRen.Licensing;

/// <summary>
/// Outcome of <see cref="LicenseImporter.Import"/>: whether a chosen file became the active licence, and why a candidate
/// was refused when it did not.
/// </summary>
/// <param name="Error">Why the candidate was refused; <see cref="LicenseImportError.None"/> when it was imported.</param>
/// <param name="License">The imported licence — for the user's feedback message; absent when <paramref name="Error"/> is set.</param>
/// <param name="Transitional">
/// The imported licence was signed by a key that is retiring but still accepted during a key rotation
/// (<see cref="LicenseVerifyResult.IsTransitional"/>). <see langword="false"/> whenever <paramref name="Error"/> is set.
/// </param>
public sealed record LicenseImportResult(
    LicenseImportError Error,
    NamedUserLicense? License,
    bool Transitional = false);
