namespace ObtaRen.Licensing;

/// <summary>
/// One edition at a time. Named License Viewer is a first-launch choice, not an activation
/// path (spec §28.3), so there is no activation method here: a license file updates the
/// licensing bundled with the install the user already has.
/// </summary>
public interface ILicenseProvider
{
    /// <summary>
    /// Uses the LicenseKeyFingerprint form, so it may be logged.
    /// </summary>
    string Fingerprint { get; }

    LicenseStatus Evaluate();

    /// <summary>First run only. Refuses when the stored edition is a named license.</summary>
    LicenseStatus StartTrial();

    /// <summary>Short path for a purchaser not yet holding a named license.</summary>
    LicenseStatus ChooseViewer();

    /// <summary>
    /// Failures come back as a result value with a LicenseImportError rather than as an exception.
    /// </summary>
    LicenseImportResult ImportLicenseFile(string sourcePath);
}
