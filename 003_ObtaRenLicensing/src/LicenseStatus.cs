using System;

namespace ObtaRen.Licensing;

/// <summary>
/// Computed license state that consumers query to determine product
/// capabilities. Returned by <see cref="LicenseManager.GetStatus"/>.
/// </summary>
public sealed record LicenseStatus
{
    /// <summary>Current licensing mode.</summary>
    public required LicenseMode Mode { get; init; }

    /// <summary>
    /// Whether new designs can be created. False for expired trials and
    /// viewer-only mode.
    /// </summary>
    public required bool CanCreateDesigns { get; init; }

    /// <summary>
    /// Days until trial expiry. Null for non-trial modes. Zero or negative
    /// on the day of expiry or after.
    /// </summary>
    public int? DaysRemaining { get; init; }

    /// <summary>
    /// The trial expiry moment, in UTC. Null for non-trial modes.
    /// </summary>
    public DateTime? ExpiresUtc { get; init; }

    /// <summary>Paid-edition tier. <see cref="LicenseEdition.Standard"/> in trial/viewer.</summary>
    public LicenseEdition Edition { get; init; }

    /// <summary>Recipient name from the validated license key.</summary>
    public string? LicensedTo { get; init; }

    /// <summary>Recipient email from the validated license key.</summary>
    public string? LicensedEmail { get; init; }

    /// <summary>Renewal-notice band - none, renewal, or final warning.</summary>
    public LicenseNotice Notice { get; init; }

    /// <summary>True in the final-warning band.</summary>
    public bool RenewalRequired { get; init; }

    /// <summary>Public metadata key id from the verified license key payload.</summary>
    public string? LicenseKeyId { get; init; }

    /// <summary>
    /// True during the first-run unlicensed Viewer window.
    /// </summary>
    public bool CanStartTrial { get; init; }

    /// <summary>
    /// True only when no valid license state has selected a mode yet.
    /// </summary>
    public bool PendingModeChoice { get; init; }

    /// <summary>
    /// Convenience: True when Mode is Viewer, TrialExpired or Blocked.
    /// </summary>
    public bool IsViewer => Mode is
        LicenseMode.Viewer
        or LicenseMode.TrialExpired
        or LicenseMode.Blocked;

    /// <summary>
    /// Convenience: True unless <see cref="IsViewer"/> is true. Consumers
    /// use this to grey out Compute - Calculate.
    /// </summary>
    public bool CanCompute => !IsViewer;

    /// <summary>
    /// Convenience: True unless <see cref="IsViewer"/> is true. Consumers
    /// use this to grey out Save on the File menu.
    /// </summary>
    public bool CanSave => !IsViewer;
}
