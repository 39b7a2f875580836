using ObtaRen.Licensing;
using ObtaRen.Licensing.LicenseSpring;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// App-wide licensing state: one <see cref="LicenseService"/> and its current
/// <see cref="LicenseStatus"/>. Kept as a static singleton because the app's settings/library
/// are already singletons and the status is read from views across the window.
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// The state the app assumes before Initialize() has run (or has failed): restrictive.
    /// Viewer mode with nothing creatable, so an early view never sees a permissive state.
    /// </summary>
    internal static LicenseStatus RestrictiveDefault => new()
    {
        Mode = LicenseMode.Viewer,
        CanCreateDesigns = false,
        DaysRemaining = 0,
    };

    /// <summary>
    /// The permissive state for design-time rendering and headless tests: no hard block,
    /// designs creatable.
    /// </summary>
    internal static LicenseStatus TestDefault => new()
    {
        Mode = LicenseMode.Trial,
        CanCreateDesigns = true,
        DaysRemaining = 30,
    };

    /// <summary>
    /// Starts restrictive, so views reading Status before Initialize has run see Viewer mode.
    /// </summary>
    private static LicenseStatus _status = RestrictiveDefault;

    public static LicenseStatus Status => _status;
    public static LicenseService? Service { get; private set; }
    public static ILicenseProvider? Provider { get; private set; }
    public static LicenseSpringProvider? LicenseSpring { get; private set; }

    /// <summary>
    /// LicenseSpring is only consulted (and its single-activation seat only consumed) when the
    /// build is configured for it — the unconfigured default keeps the offline-license behaviour.
    /// </summary>
    public static bool IsLicenseSpringEnabled => LicenseSpring != null;

    public static bool SupportsAirGap => LicenseSpring?.SupportsAirGap == true;

    public static event EventHandler? StatusChanged;
    /// <summary>
    /// Weak subscribers let views listen without being kept alive by this static class;
    /// StatusChanged holds strong references.
    /// </summary>
    private static readonly WeakSubscriberList WeakStatusSubscribers = new();

    public static void SubscribeWeak<T>(T target, Action<T> onStatusChanged) where T : class
        => WeakStatusSubscribers.Add(target, onStatusChanged);

    public static LicenseStatus Initialize()
    {
        try
        {
            // The app folder name is "ObtaRen" under both the roaming and local application-data
            // roots.
            Service = new LicenseService(
                roamingAppDirectory: Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ObtaRen"),
                localAppDirectory: Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ObtaRen"),
                trustedKeys: LicenseKeys.Trusted);
            Provider = Service;
            // When LicenseSpring is available it replaces the local service as Provider; the local
            // service is still passed in to it.
            LicenseSpring = TryCreateLicenseSpring(Service);
            if (LicenseSpring != null)
            {
                Provider = LicenseSpring;
            }

            // Any exception while constructing or evaluating leaves the app in the restrictive
            // default and does not surface to the caller.
            Apply(Provider.Evaluate());
        }
        catch (Exception)
        {
            // Can't evaluate -> fall back to the restrictive default.
            Apply(RestrictiveDefault);
        }

        return _status;
    }

    private static LicenseSpringProvider? TryCreateLicenseSpring(LicenseService local)
    {
        try
        {
            // A missing entry assembly or version becomes "0.0.0", so config resolution always
            // gets a string.
            string productVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
                ?? "0.0.0";
            LicenseSpringOptions options = LicenseSpringConfig.Resolve("ObtaRen", productVersion);
            // Returns null when the options are unusable, which keeps the offline-license path.
            return options.IsUsable ? new LicenseSpringProvider(new LicenseSpringClient(), local, options) : null;
        }
        catch (Exception)
        {
            return null; // never let provider setup (e.g. a malformed build setting) block the app
        }
    }

    /// <summary>Validate and store an imported file; refreshes status on success.</summary>
    public static LicenseImportResult? ImportLicenseFile(string path)
    {
        // Returns null before Initialize has set a provider, as opposed to a result with an error.
        if (Provider == null)
        {
            return null;
        }

        // Status is re-evaluated only on a successful import; a failed import leaves the current
        // state unchanged.
        LicenseImportResult result = Provider.ImportLicenseFile(path);
        if (result.Error == LicenseImportError.None)
        {
            Apply(Provider.Evaluate());
        }

        return result;
    }

    /// <summary>Starts the local trial through the current provider.</summary>
    public static LicenseStatus StartTrial()
    {
        // Before Initialize this does nothing and returns the current status unchanged.
        if (Provider != null)
        {
            Apply(Provider.StartTrial());
        }

        return _status;
    }

    public static LicenseStatus ChooseViewer()
    {
        if (Provider != null)
        {
            Apply(Provider.ChooseViewer());
        }

        return _status;
    }

    // ----- LicenseSpring product activation (no-ops to "not configured" when disabled) -----

    public static LicenseSpringActivationResult ActivateLicenseKey(string licenseKey) =>
        RunVendor(p => p.Activate(licenseKey));

    public static LicenseSpringActivationResult DeactivateLicense() => RunVendor(p => p.Deactivate());

    public static LicenseSpringActivationResult CreateOfflineActivationRequest(string licenseKey, string requestPath) =>
        RunVendor(p => p.CreateOfflineActivationRequest(licenseKey, requestPath));

    public static LicenseSpringActivationResult ActivateOffline(string responsePath) =>
        RunVendor(p => p.ActivateOffline(responsePath));

    public static LicenseSpringActivationResult CreateOfflineDeactivationRequest(string requestPath) =>
        RunVendor(p => p.CreateOfflineDeactivationRequest(requestPath));

    public static LicenseSpringActivationResult CreateAirGapActivationCode(string initializationCode, string licenseKey) =>
        RunVendor(p => p.CreateAirGapActivationCode(initializationCode, licenseKey));

    public static LicenseSpringActivationResult ActivateAirGap(
        string confirmationCode, string policyPath, string licenseKey, uint policyId) =>
        RunVendor(p => p.ActivateAirGap(confirmationCode, policyPath, licenseKey, policyId));

    public static LicenseSpringActivationResult CreateAirGapDeactivationCode(string initializationCode) =>
        RunVendor(p => p.CreateAirGapDeactivationCode(initializationCode));

    public static LicenseSpringActivationResult ConfirmAirGapDeactivation(string confirmationCode) =>
        RunVendor(p => p.ConfirmAirGapDeactivation(confirmationCode));

    private static LicenseSpringActivationResult RunVendor(
        Func<LicenseSpringProvider, LicenseSpringActivationResult> action)
    {
        if (LicenseSpring == null)
        {
            // When disabled, returns NotConfigured together with the unchanged current status;
            // Apply is not called.
            return new LicenseSpringActivationResult(LicenseSpringError.NotConfigured, _status);
        }

        LicenseSpringActivationResult result = action(LicenseSpring);
        // Status is applied after every vendor call, on failure too, because the result carries
        // the provider's current state.
        Apply(result.Status);
        return result;
    }

    internal static void OverrideForTests(LicenseStatus status) => Apply(status);

    internal static void ResetForTests()
    {
        Service = null;
        Provider = null;
        LicenseSpring = null;
        // Resets to the permissive test default, not the restrictive one, so headless tests are
        // not blocked.
        Apply(TestDefault);
    }

    /// <summary>
    /// Every status change goes through here so both strong and weak subscribers are always
    /// notified.
    /// </summary>
    private static void Apply(LicenseStatus status)
    {
        _status = status;
        // Raised with a null sender because the class is static.
        StatusChanged?.Invoke(null, EventArgs.Empty);
        WeakStatusSubscribers.Raise();
    }
}
