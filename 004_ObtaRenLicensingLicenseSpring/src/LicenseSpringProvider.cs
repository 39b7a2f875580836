/*
 * Implements a licensing provider that prefers an activation held by the SDK client and otherwise
 * defers to the local licence service for status, trials, viewer mode and file import. Online,
 * offline-file and air-gapped operations pass through RunOnline or RunAirGap. These start the
 * client lazily, run the action, and turn any thrown exception into an error category paired with
 * a freshly evaluated status. Deactivation paths clear the client's stored licence and report the
 * local service's status. Once initialisation succeeds or fails, Initialize is not called again
 * for this instance.
 */
namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// The LicenseSpring licensing back end: online activation, air-gapped activation, trials, and a
/// silent fall back to <see cref="LicenseService"/> when no product credentials are configured.
///
/// Seams:
///   - <see cref="ILicenseSpringClient"/> wraps the SDK's static entry points, so the provider is
///     testable without the SDK itself.
/// </summary>
public sealed class LicenseSpringProvider : ILicenseProvider
{
    private readonly ILicenseSpringClient _client;
    private readonly LicenseService _local;
    private readonly LicenseSpringOptions _options;
    /// <summary>
    /// Together with _initialisationFailed this latches the outcome of the first real
    /// initialisation attempt, so Initialize runs at most once per instance.
    /// </summary>
    private bool _initialised;
    private bool _initialisationFailed;

    public LicenseSpringProvider(
        ILicenseSpringClient client,
        LicenseService local,
        LicenseSpringOptions options)
    {
        _client = client;
        _local = local;
        _options = options;
    }

    public string? Fingerprint => _local.Fingerprint;

    /// <summary>False when no product credentials exist — every licensing action then falls back
    /// to <see cref="LicenseService"/>.</summary>
    public bool IsConfigured => _options.IsUsable;

    /// <summary>True when the product options enable air-gapped activation.</summary>
    public bool SupportsAirGap => _options.SupportsAirGap;

    /// <summary>
    /// A stored licence is described directly only if it survived LocalCheck in
    /// TryReadStoredLicense and is also valid and unexpired.
    /// </summary>
    public LicenseStatus Evaluate()
    {
        var license = TryReadStoredLicense();
        if (license is not null && license.IsValid && !license.IsExpired)
        {
            return Describe(license);
        }

        // No live activation: defer to the local keygen + trial model (and its file formats).
        var local = _local.Evaluate();
        // An unusable stored licence only replaces the notice when the local status has none, so a
        // local notice takes precedence. For example, an expired stored licence with local Notice
        // None yields StoredLicenseExpired, and a non-expired but invalid one yields
        // StoredLicenseInvalid.
        return license is not null && local.Notice == LicenseNotice.None
            ? local with
            {
                Notice = license.IsExpired ? LicenseNotice.StoredLicenseExpired : LicenseNotice.StoredLicenseInvalid
            }
            : local;
    }

    public LicenseStatus StartTrial() => _local.StartTrial();

    public LicenseStatus ChooseViewer() => _local.ChooseViewer();

    public LicenseImportResult ImportLicenseFile(string sourcePath) => _local.ImportLicenseFile(sourcePath);

    // --- Online activation ---

    public LicenseSpringActivationResult Activate(string licenseKey) =>
        RunOnline(() => Describe(_client.Activate(licenseKey)));

    public LicenseSpringActivationResult Deactivate() =>
        RunOnline(() =>
        {
            // Storage is cleared only after the remote deactivation returns; if Deactivate throws,
            // the stored licence stays and RunOnline reports the error.
            _client.Deactivate();
            _client.ClearLocalStorage();
            // With the SDK licence gone, the local service's status is reported instead of calling
            // Evaluate.
            return _local.Evaluate();
        });

    /// <summary>Requests the vendor-managed trial licence for this machine online. Unlike
    /// <see cref="StartTrial"/>, which uses the local trial model, this goes through the
    /// licensing service.</summary>
    public LicenseSpringActivationResult RequestVendorTrial(string email) =>
        RunOnline(() => Describe(_client.RequestTrial(email)));

    /// <summary>
    /// The request path is passed as the artefact, so it comes back in the result only when the
    /// request file was written without an exception.
    /// </summary>
    public LicenseSpringActivationResult CreateOfflineActivationRequest(string licenseKey, string requestPath) =>
        RunOnline(() =>
        {
            _client.CreateOfflineActivationRequest(licenseKey, requestPath);

            // The request file is the thing to hand over; the current state is reported alongside it.
            return Evaluate();
        }, requestPath);

    public LicenseSpringActivationResult ActivateOffline(string responsePath) =>
        RunOnline(() => Describe(_client.ActivateOffline(responsePath)));

    public LicenseSpringActivationResult CreateOfflineDeactivationRequest(string requestPath) =>
        RunOnline(() =>
        {
            _client.CreateOfflineDeactivationRequest(requestPath);
            // Local storage is cleared as soon as the deactivation request is written, so the
            // machine reverts to the local model before any response is processed.
            _client.ClearLocalStorage();
            return _local.Evaluate();
        }, requestPath);

    // --- Air-gapped activation ---

    public LicenseSpringActivationResult CreateAirGapActivationCode(string initializationCode, string licenseKey) =>
        RunAirGap(() =>
        {
            // The returned code becomes the artefact of the result; on an exception RunAirGap
            // reports no code.
            var code = _client.GetAirGapActivationCode(initializationCode, licenseKey);
            return (Evaluate(), code);
        });

    public LicenseSpringActivationResult ActivateAirGap(
        string confirmationCode, string policyPath, string licenseKey, uint policyId) =>
        RunAirGap(() => (Describe(_client.ActivateAirGap(confirmationCode, policyPath, licenseKey, policyId)), null));

    public LicenseSpringActivationResult CreateAirGapDeactivationCode(string initializationCode) =>
        RunAirGap(() =>
        {
            // This only produces a code; the activation is left in place until
            // ConfirmAirGapDeactivation runs.
            var code = _client.GetAirGapDeactivationCode(initializationCode);
            return (Evaluate(), code);
        });

    public LicenseSpringActivationResult ConfirmAirGapDeactivation(string confirmationCode) =>
        RunAirGap(() =>
        {
            _client.ConfirmAirGapDeactivation(confirmationCode);
            // This runs only after confirmation succeeds, mirroring the online Deactivate
            // ordering.
            _client.ClearLocalStorage();
            return (_local.Evaluate(), null);
        });

    /// <summary>
    /// Returns null when the client cannot be initialised, holds no licence, or when Current or
    /// LocalCheck throws any exception. As a result, Evaluate does not fail because of the stored
    /// licence.
    /// </summary>
    private LicenseSpringLicense? TryReadStoredLicense()
    {
        if (!EnsureInitialised())
        {
            return null;
        }

        try
        {
            var license = _client.Current();
            if (license is null)
            {
                return null;
            }

            _client.LocalCheck();
            return license;
        }
        catch (LicenseSpringException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private bool EnsureInitialised()
    {
        if (_initialised)
        {
            return true;
        }

        // Unusable options return false without setting the failure latch.
        if (_initialisationFailed || !_options.IsUsable)
        {
            return false;
        }

        try
        {
            _client.Initialize(_options);
            _initialised = true;
            return true;
        }
        catch (Exception)
        {
            _initialisationFailed = true;
            return false;
        }
    }

    /// <summary>
    /// On every failure path the artefact is dropped, and the status comes from Evaluate, which
    /// reads the stored licence again through TryReadStoredLicense.
    /// </summary>
    private LicenseSpringActivationResult RunOnline(Func<LicenseStatus> action, string? artefact = null)
    {
        if (!EnsureInitialised())
        {
            return new LicenseSpringActivationResult(LicenseSpringError.NotConfigured, Evaluate(), null);
        }

        try
        {
            return new LicenseSpringActivationResult(null, action(), artefact);
        }
        catch (LicenseSpringException ex)
        {
            // The SDK exception's own category is passed through, while any other exception below
            // becomes Unknown.
            return new LicenseSpringActivationResult(ex.Error, Evaluate(), null);
        }
        catch (Exception)
        {
            return new LicenseSpringActivationResult(LicenseSpringError.Unknown, Evaluate(), null);
        }
    }

    private LicenseSpringActivationResult RunAirGap(Func<(LicenseStatus State, string? Code)> action)
    {
        // Air-gap support is checked before initialisation, so a product without it never calls
        // Initialize through this path and reports NotConfigured.
        if (!_options.SupportsAirGap)
        {
            return new LicenseSpringActivationResult(LicenseSpringError.NotConfigured, Evaluate(), null);
        }

        if (!EnsureInitialised())
        {
            return new LicenseSpringActivationResult(LicenseSpringError.NotConfigured, Evaluate(), null);
        }

        try
        {
            var (state, code) = action();
            return new LicenseSpringActivationResult(null, state, code);
        }
        catch (LicenseSpringException ex)
        {
            return new LicenseSpringActivationResult(ex.Error, Evaluate(), null);
        }
        catch (Exception)
        {
            return new LicenseSpringActivationResult(LicenseSpringError.Unknown, Evaluate(), null);
        }
    }

    /// <summary>
    /// Every SDK licence maps to either Trial or NamedUser, and design creation is allowed
    /// regardless of edition or remaining days.
    /// </summary>
    private static LicenseStatus Describe(LicenseSpringLicense license) => new()
    {
        Mode = license.IsTrial ? LicenseMode.Trial : LicenseMode.NamedUser,
        CanCreateDesigns = true,
        DaysRemaining = license.DaysRemaining,
        ExpiresUtc = license.ExpiresUtc,
        Edition = MapEdition(license.Edition),
        LicensedTo = license.LicensedTo,
        LicensedEmail = license.LicensedEmail
    };

    /// <summary>
    /// Matching ignores case and surrounding spaces, e.g. " PRO " maps to Pro; null, empty or
    /// unknown names fall back to Basic.
    /// </summary>
    internal static LicenseEdition MapEdition(string? edition) => edition?.Trim().ToLowerInvariant() switch
    {
        "pro" => LicenseEdition.Pro,
        "enterprise" => LicenseEdition.Enterprise,
        _ => LicenseEdition.Basic
    };
}
