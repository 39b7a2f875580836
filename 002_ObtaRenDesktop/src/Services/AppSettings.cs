using ObtaRen.Core.Generators;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Program settings kept in the per-user settings.json: crash-report consent and the design size
/// limits handed to <see cref="RunCountValidator"/>.
/// </summary>
public sealed class AppSettings
{
    public TelemetrySettings Telemetry { get; set; } = new();

    public DesignLimitSettings DesignLimits { get; set; } = new();

    public sealed class TelemetrySettings
    {
        public CrashSettings Crashes { get; set; } = new();
    }

    /// <summary>Crash reports are opt-in: off until the user consents.</summary>
    public sealed class CrashSettings
    {
        public bool Enabled { get; set; }

        public bool ConsentPrompted { get; set; }
    }

    public sealed class DesignLimitSettings
    {
        public long RunCountConfirmationThreshold { get; set; } = RunCountValidator.DefaultConfirmationThreshold;

        public long RunCountHardLimit { get; set; } = RunCountValidator.DefaultHardLimit;
    }
}
