using Sentry;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Wires Sentry crash reporting: errors only, opt-in via the telemetry settings, and every event
/// passes through <see cref="CrashReportScrubber"/> before it is sent.
/// </summary>
public static class CrashReporting
{
    /// <summary>
    /// IsUsableDsn rejects any DSN containing "PLACEHOLDER", so a build that keeps this value never
    /// starts the SDK.
    /// </summary>
    public const string SentryDsn = "<SENTRY_DSN_PLACEHOLDER>";

    public const string PrivacyPolicyUrl = "https://www.product.example/datenschutz";
    private static IDisposable? _sdk;

    /// <param name="dsnOverride">Test seam: use this DSN instead of the embedded one.</param>
    public static bool Initialize(AppSettings settings, string? dsnOverride = null)
    {
        // Idempotent: a second call keeps the running SDK and reports success without re-reading
        // the settings.
        if (_sdk != null)
        {
            return true;
        }

        string? dsn = dsnOverride ?? SentryDsn;
        // Both opt-in and a usable DSN are required; if either is missing, nothing is initialized
        // and false is returned.
        if (!settings.Telemetry.Crashes.Enabled || !IsUsableDsn(dsn))
        {
            return false;
        }

        _sdk = SentrySdk.Init(o =>
        {
            o.Dsn = dsn;
            // The scrubber still runs in BeforeSend; this only stops the SDK adding default
            // personal data itself.
            o.SendDefaultPii = false;
            o.AutoSessionTracking = false;     // no sessions / user journeys — errors only
            o.AttachStacktrace = true;
            // Every outgoing event is rewritten here, so the scrubber is the single place to
            // change what is sent.
            o.SetBeforeSend((evt, _) => CrashReportScrubber.Scrub(evt));
        });
        return true;
    }

    /// <summary>
    /// Only absolute http or https URIs pass; null, blank, placeholder and relative strings all
    /// yield false.
    /// </summary>
    public static bool IsUsableDsn(string? dsn) =>
        !string.IsNullOrWhiteSpace(dsn)
        && !dsn.Contains("PLACEHOLDER", StringComparison.OrdinalIgnoreCase)
        && Uri.TryCreate(dsn, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    public static void CaptureFatal(Exception exception)
    {
        // Without this check, capture would go nowhere when reporting was never enabled.
        if (!SentrySdk.IsEnabled)
        {
            return;
        }

        SentrySdk.CaptureException(exception);
        // Blocks for up to 3 seconds so a fatal report can be sent before the process exits.
        SentrySdk.Flush(TimeSpan.FromSeconds(3));
    }

    public static void Shutdown()
    {
        _sdk?.Dispose();
        _sdk = null;
    }
}
