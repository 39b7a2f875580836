/*
 * Wraps the LicenseSpring SDK's shared license manager so that callers only ever see the app's own
 * license record and error type. Every public operation runs inside Guard, which turns SDK
 * exceptions into the app's LicenseSpringException with a category chosen by Classify. Licenses
 * returned by the SDK are converted through Map. The other calls all work on the same manager that
 * Initialize configures. Operations on an already active license go through Require, which fails
 * with DeviceNotLicensed when nothing is active.
 */
using ObtaRen.Licensing;
using LicenseSpring;
using LicenseSpringLib = LicenseSpring;

namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// Die einzige Stelle, an der LicenseSprings eigene Typen sichtbar werden. Alles
/// andere bekommt ausschließlich <see cref="LicenseSpringLicense"/> zu sehen.
/// </summary>
public sealed class LicenseSpringClient : ILicenseSpringClient
{
    /// <summary>
    /// Das LicenseSpring-Custom-Field, in dem die Edition steht.
    /// </summary>
    public const string EditionCustomField = "edition";

    /// <summary>
    /// Each access fetches the SDK singleton again, so all state lives in the SDK and none in this
    /// class.
    /// </summary>
    private static ILicenseManager Manager => LicenseSpringLib.LicenseManager.GetInstance();

    public void Initialize(LicenseSpringOptions options)
    {
        Guard(() =>
        {
            var configuration = new Configuration(
                apiKey: options.ApiKey,
                sharedKey: options.SharedKey,
                productCode: options.ProductCode,
                appName: options.AppName,
                appVersion: options.AppVersion
            );

            // The air-gap public key is copied only when air-gap support is on. Otherwise the
            // configuration keeps whatever the constructor set.
            if (options.SupportsAirGap)
            {
                configuration.AirGapPublicKey = options.AirGapPublicKey;
            }

            Manager.Initialize(configuration, storage: null);
        });
    }

    public LicenseSpringLicense? Current()
    {
        // Unlike Require, a missing license yields null here instead of an exception.
        return Guard(() =>
            Manager.CurrentLicense() is { } license ? Map(license) : null
        );
    }

    public void LocalCheck()
    {
        // When no license is active, the null-conditional call makes this a no-op.
        Guard(() => Manager.CurrentLicense()?.LocalCheck());
    }

    public LicenseSpringLicense Activate(string licenseKey)
    {
        return Guard(() => Map(Manager.ActivateLicense(LicenseID.FromKey(licenseKey))));
    }

    public void Deactivate()
    {
        // Require makes this throw DeviceNotLicensed before the SDK is reached if no license is
        // active.
        Guard(() => Require().Deactivate(returnLicenseSeat: true));
    }

    public void CreateOfflineActivationRequest(string licenseKey, string requestPath)
    {
        Guard(() => Manager.GetOfflineActivationFile(LicenseID.FromKey(licenseKey), requestPath));
    }

    public LicenseSpringLicense ActivateOffline(string responsePath)
    {
        return Guard(() => Map(Manager.ActivateLicenseOffline(responsePath)));
    }

    public void CreateOfflineDeactivationRequest(string requestPath)
    {
        Guard(() => Require().DeactivateOffline(requestPath));
    }

    // --------------------------- air-gap -------------------------------

    public string GetAirGapActivationCode(string initializationCode, string licenseKey)
    {
        return Guard(() => Manager.GetAirGapActivationCode(initializationCode, licenseKey));
    }

    public LicenseSpringLicense ActivateAirGap(string confirmationCode, string policyPath, string licenseKey, uint policyId)
    {
        return Guard(() =>
            Map(Manager.ActivateAirGapLicense(confirmationCode, policyPath, licenseKey, policyId))
        );
    }

    public string GetAirGapDeactivationCode(string initializationCode)
    {
        return Guard(() => Require().GetAirGapDeactivationCode(initializationCode));
    }

    public void ConfirmAirGapDeactivation(string confirmationCode)
    {
        Guard(() => Require().DeactivateAirGap(confirmationCode));
    }

    public LicenseSpringLicense RequestTrial(string email)
    {
        return Guard(() =>
        {
            // A trial takes two steps: first obtain a license ID for the email, then activate it
            // like any key. Both steps share one Guard, so a failure in either is classified the
            // same way.
            var licenseID = Manager.GetTrialLicense(email);
            return Map(Manager.ActivateLicense(licenseID));
        });
    }

    public void ClearLocalStorage()
    {
        Guard(() => Manager.ClearLocalStorage());
    }

    // ------------------------------------------------------------------
    // Übersetzung in das eine Bild der App
    // ------------------------------------------------------------------

    private static ILicense Require()
    {
        return Manager.CurrentLicense()
            ?? throw new LicenseSpringException(
                LicenseSpringError.DeviceNotLicensed,
                "Auf diesem Rechner ist keine LicenseSpring-Lizenz aktiviert."
            );
    }

    private static LicenseSpringLicense Map(ILicense license)
    {
        // Eine Perpetual-Lizenz kennt kein Verfallsdatum — Ablauftag und Resttage
        // bleiben dann leer, statt aus den Werten des SDK abgeleitet zu werden.
        var openEnded = license.Type() == global::LicenseSpring.LicenseType.Perpetual;

        // Edition is matched case-insensitively against the custom field names, and the first
        // match wins. It stays null when there are no custom fields or no matching one.
        return new LicenseSpringLicense
        {
            IsValid = license.IsValid(),
            IsExpired = license.IsExpired(),
            IsTrial = license.IsTrial(),
            IsAirGapped = license.IsAirGapped(),
            IsOfflineActivated = license.IsOfflineActivated(),

            ExpiresUtc = openEnded ? null : Normalise(license.ValidityPeriodUTC()),

            DaysRemaining = openEnded ? null : license.DaysRemainingUTC(),

            LicensedTo = OwnerName(license),
            LicensedEmail = license.Owner()?.Email,
            Key = license.Key(),
            Edition = license.CustomFields()?
                .FirstOrDefault(f => string.Equals(f.Name, EditionCustomField, StringComparison.OrdinalIgnoreCase))?
                .Value,
        };
    }

    /// <summary>
    /// Ein leerer Wert oder <c>DateTime.MaxValue</c> ist bedeutungslos;
    /// als Ablauftag zählt er nicht.
    /// </summary>
    private static DateTime? Normalise(DateTime value)
    {
        // Both the default value (year 1) and any date in year 9999, such as DateTime.MaxValue,
        // count as no expiry and give null.
        if (value == default || value.Year >= 9999)
        {
            return null;
        }
        // SpecifyKind only relabels the kind and leaves the ticks unchanged, so the SDK value is
        // assumed to already be UTC.
        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    private static string? OwnerName(ILicense license)
    {
        var owner = license.Owner();
        if (owner is null)
        {
            return null;
        }
        // With both parts empty, the result is a single space that Trim turns into "", so the
        // company is used instead. A first name alone comes out without a trailing space.
        var name = $"{owner.FirstName} {owner.LastName}".Trim();
        return name.Length > 0 ? name : owner.Company;
    }

    /// <summary>
    /// The void overload reuses the generic one by returning a dummy null, which is then discarded.
    /// </summary>
    private static void Guard(Action action) => Guard<object?>(() => { action(); return null; });

    private static T Guard<T>(Func<T> action)
    {
        try
        {
            // Only the SDK's LicenseSpringException is caught. Any other exception passes through
            // unchanged.
            return action();
        }
        catch (LicenseSpringLib.LicenseSpringException error)
        {
            // The SDK message is kept and the original exception is attached as the inner
            // exception, so details are not lost.
            throw new LicenseSpringException(Classify(error), error.Message, error);
        }
    }

    private static LicenseSpringError Classify(LicenseSpringLib.LicenseSpringException error)
    {
        // Arms are tested from top to bottom and the first matching type decides. Any SDK
        // exception type not listed falls through to Unknown.
        return error switch
        {
            InvalidApiKeyException or RevokedApiKeyException or ReadOnlyApiKeyException
                or ApiKeyProductNotAllowedException or ApiKeyException
                or ConfigurationException or ProductNotFoundException
                => LicenseSpringError.NotConfigured,

            NetworkException or APINotFoundException or LicenseServerException
                => LicenseSpringError.NoNetwork,

            TrialLicenseExpiredException or LicenseExpiredException
                => LicenseSpringError.Expired,

            LicenseDeletedException or LicenseDisabledException or LicenseInactiveException
                or LicenseNotFoundException or ProductMismatchException
                => LicenseSpringError.InvalidKey,

            LicenseActivationException or CannotBeActivatedNowException
                => LicenseSpringError.ActivationLimitReached,

            DeviceNotLicensedException or DeviceBlacklistedException or VMIsNotAllowedException
                => LicenseSpringError.DeviceNotLicensed,

            SignatureMismatchException
                => LicenseSpringError.SignatureMismatch,

            ActivationFileException or LocalLicenseException or AirGapActivationException
                => LicenseSpringError.FileUnreadable,

            DateTimeCheatingException
                => LicenseSpringError.ClockTampered,

            _ => LicenseSpringError.Unknown,
        };
    }
}
