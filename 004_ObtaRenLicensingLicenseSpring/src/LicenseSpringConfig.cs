using ObtaRen.Licensing;

namespace ObtaRen.Licensing.LicenseSpring;

/// <summary>
/// Die eine Stelle, an der die Zugangsdaten des Backends stehen. Die Werte unten
/// sind noch Platzhalter — Applikationsname und -version liefert der Aufrufer.
/// </summary>
public static class LicenseSpringConfig
{
    /// <summary>Der API-Schlüssel aus dem Shop (noch Platzhalter).</summary>
    public const string ApiKey = "<LICENSESPRING_PLACEHOLDER>";

    /// <summary>Der Produkt-Shared-Schlüssel aus dem Shop (noch Platzhalter).</summary>
    public const string SharedKey = "<LICENSESPRING_PLACEHOLDER>";

    /// <summary>Der Produktcode aus dem Shop (noch Platzhalter).</summary>
    public const string ProductCode = "<LICENSESPRING_PLACEHOLDER>";

    /// <summary>Der öffentliche Prüfschlüssel der Air-Gap-Pipeline (noch Platzhalter).</summary>
    public const string AirGapPublicKey = "<LICENSESPRING_PLACEHOLDER>";

    /// <summary>
    /// Die Umgebungsvariablen, deren Werte die einkompilierten Werte ersetzen —
    /// bewusst nicht über Dateiablagen, wo der geteilte Schlüssel mit derselben
    /// Wahrscheinlichkeit wie ein beliebiges Textdokument landet.
    /// </summary>
    public const string ApiKeyVariable = "OBTAREN_LICENSESPRING_API_KEY";
    public const string SharedKeyVariable = "OBTAREN_LICENSESPRING_SHARED_KEY";
    public const string ProductCodeVariable = "OBTAREN_LICENSESPRING_PRODUCT_CODE";
    public const string AirGapPublicKeyVariable = "OBTAREN_LICENSESPRING_AIRGAP_PUBLIC_KEY";

    /// <summary>
    /// env lets tests supply values instead of the process environment; when null, real environment
    /// variables are read. App name and version always come from the caller.
    /// </summary>
    public static LicenseSpringOptions Resolve(string appName, string appVersion, Func<string, string?>? env = null)
    {
        var read = env ?? Environment.GetEnvironmentVariable;

        return new LicenseSpringOptions(
            ApiKey: Pick(read(ApiKeyVariable), ApiKey),
            SharedKey: Pick(read(SharedKeyVariable), SharedKey),
            ProductCode: Pick(read(ProductCodeVariable), ProductCode),
            AppName: appName,
            AppVersion: appVersion,
            AirGapPublicKey: Pick(read(AirGapPublicKeyVariable), AirGapPublicKey)
        );
    }

    private static string Pick(string? fromEnvironment, string compiledIn)
    {
        // Each value is chosen on its own, so one variable can override its key while the others
        // stay compiled in; a rejected environment value falls back to the constant.
        return LicenseSpringOptions.IsReal(fromEnvironment) ? fromEnvironment! : compiledIn;
    }
}
