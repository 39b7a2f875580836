namespace ObtaRen.Core.Validation;

/// <summary>Everything an IQ (Installation Qualification) report records about one
/// installation: software identity, file manifest and the checked environment.</summary>
public sealed class IqReportData
{
    /// <summary>Application version that was installed.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Build date of the executable, or "n/a".</summary>
    public required string BuildDate { get; init; }

    /// <summary>Directory the application runs from.</summary>
    public required string InstallDirectory { get; init; }

    /// <summary>SHA-256 hex digest of the executable, or "n/a".</summary>
    public required string ExecutableHash { get; init; }

    /// <summary>Subject of the Authenticode signer; <c>null</c> when unsigned.</summary>
    public string? SigningCertificate { get; init; }

    /// <summary>Fingerprints of the installed files.</summary>
    public required IReadOnlyList<IqFileEntry> Manifest { get; init; }

    /// <summary>The checked operational requirements.</summary>
    public required IReadOnlyList<IqRequirementCheck> Requirements { get; init; }

    /// <summary>Time the report was collected.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Machine the application is installed on.</summary>
    public required string Hostname { get; init; }

    /// <summary>User that ran the installation check.</summary>
    public required string UserName { get; init; }

    /// <summary>True only when there is at least one requirement and all passed.</summary>
    public bool Passed => Requirements.Count > 0 && Requirements.All(r => r.Passed);
}
