/*
 * Produces the IQ and OQ validation PDFs in a per-user application-data folder, naming each by the
 * build version (with its "+" metadata removed) and the local date. The IQ path is skipped
 * whenever any IQ PDF for the same version already exists. Otherwise it takes the screen
 * resolution from the window first, then gathers host facts, the executable hash and requirement
 * checks and renders them on the thread pool. The OQ path runs the check catalogue on the thread
 * pool on every call and writes its certificate.
 */
using Avalonia.Controls;
using ObtaRen.Core.Validation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Desktop-side glue for the formal validation deliverables. Every heavy step runs off
/// the UI thread.
/// </summary>
public static class ValidationService
{
    /// <summary>
    /// Where validation PDFs live: <c>ObtaRen/Validation</c> under <c>ApplicationData</c>.
    /// </summary>
    public static string ValidationDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "ObtaRen",
        "Validation");

    /// <summary>
    /// The app version without informational build metadata (the <c>+...</c> suffix).
    /// </summary>
    public static string AppVersion
    {
        get
        {
            string? informational = typeof(ValidationService).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;

            // Without an informational version, the assembly version's first three parts are used,
            // or "0.0.0" if the assembly has none.
            if (string.IsNullOrEmpty(informational))
            {
                return typeof(ValidationService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            }

            // Build metadata starts at the first '+', so "1.4.2+abc" gives "1.4.2"; a string with
            // no '+' (index -1) or one starting with '+' is kept whole.
            int metadata = informational.IndexOf('+', StringComparison.Ordinal);
            return metadata > 0 ? informational[..metadata] : informational;
        }
    }

    /// <summary>
    /// Ensures an IQ certificate exists for the running build, returning its path (or
    /// <c>null</c> when one is already on disk). The screen resolution is read on the
    /// calling thread; data collection and PDF rendering run on the thread pool.
    /// </summary>
    public static async Task<string?> EnsureIqReportAsync(Window mainWindow)
    {
        string version = AppVersion;
        Directory.CreateDirectory(ValidationDirectory);
        // The wildcard covers every date, so at most one IQ report is written per version, and
        // later calls return null without writing anything.
        if (Directory.EnumerateFiles(ValidationDirectory, $"IQ-{version}-*.pdf").Any())
        {
            return null;
        }

        // Read here, before Task.Run, so the window's screens are queried on the calling thread
        // and the pool code only sees the resulting string.
        string resolution = FormatScreenResolution(mainWindow);
        string path = Path.Combine(ValidationDirectory, $"IQ-{version}-{DateTime.Now:yyyy-MM-dd}.pdf");

        return await Task.Run(() =>
        {
            IqReportData data = CollectIqData(version, resolution);
            File.WriteAllBytes(path, IqReportBuilder.ToPdf(data));
            return path;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs every OQ check on the thread pool, streaming per-check progress, and writes the
    /// certificate.
    /// </summary>
    public static async Task<(OqRunReport, string? PdfPath)> RunOqAsync(
        IProgress<OqProgress> progress,
        CancellationToken cancellationToken)
    {
        string version = AppVersion;
        Directory.CreateDirectory(ValidationDirectory);
        // Runs on the same day share this name, and WriteAllBytes replaces the earlier
        // certificate.
        string path = Path.Combine(ValidationDirectory, $"OQ-{version}-{DateTime.Now:yyyy-MM-dd}.pdf");

        return await Task.Run(() =>
        {
            // The token stops Task.Run from starting the work when it is already cancelled, and it
            // is also handed to the runner.
            OqRunReport report = OqRunner.Run(OqCatalog.Checks, version, progress, cancellationToken);
            File.WriteAllBytes(path, OqCertificateBuilder.ToPdf(report));
            return (report, path);
        }, cancellationToken).ConfigureAwait(false);
    }

    private static IqReportData CollectIqData(string version, string screenResolution)
    {
        string installDirectory = AppContext.BaseDirectory;
        string? exePath = Environment.ProcessPath;

        // Both stay "n/a" when the process path is unknown or the file no longer exists.
        string executableHash = "n/a";
        string buildDate = "n/a";

        if (exePath != null && File.Exists(exePath))
        {
            using var stream = File.OpenRead(exePath);
            // Streams the running executable through SHA-256 and stores the digest as uppercase
            // hex.
            executableHash = Convert.ToHexString(SHA256.HashData(stream));
            // The build date comes from the file's last-write time in UTC, not from assembly
            // metadata.
            buildDate = File.GetLastWriteTimeUtc(exePath).ToString("yyyy-MM-dd HH:mm 'UTC'",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        return new IqReportData
        {
            AppVersion = version,
            BuildDate = buildDate,
            InstallDirectory = installDirectory,
            ExecutableHash = executableHash,
            SigningCertificate = TryReadAuthenticodeSigner(exePath),
            Manifest = IqManifestScanner.Scan(installDirectory),
            Requirements = CollectRequirements(screenResolution),
            Timestamp = DateTimeOffset.Now,
            Hostname = Environment.MachineName,
            UserName = Environment.UserName
        };
    }

    private static IqRequirementCheck[] CollectRequirements(string screenResolution)
    {
        Version osVersion = Environment.OSVersion.Version;
        Version runtime = Environment.Version;
        long freeBytes = GetFreeDiskBytes();
        // The display string is parsed back: "1920 × 1080" passes, while "unbekannt" fails to
        // parse and so fails the check.
        bool resolutionFits = TryParseResolution(screenResolution, out int width, out int height)
                              && width >= 1280 && height >= 720;

        // The OS row passes on any non-Windows host, and the language row always passes. An
        // unknown free-space value (-1) also passes and is shown as "unbekannt". Known space is
        // shown in GiB with one decimal against a 500 MiB floor, so 524,288,000 bytes shows "0.5
        // GB" and just passes.
        return new[]
        {
            new IqRequirementCheck("Betriebssystem",
                "Windows 10 (Build 10.0) oder neuer",
                Environment.OSVersion.VersionString ?? "",
                !OperatingSystem.IsWindows() || osVersion.Major >= 10),

            new IqRequirementCheck(".NET-Runtime",
                "9.0 oder neuer",
                runtime.ToString(),
                runtime.Major >= 9),

            new IqRequirementCheck("Freier Speicherplatz",
                "≥ 500 MB",
                freeBytes >= 0 ? FormattableString.Invariant($"{freeBytes / 1_073_741_824.0:F1} GB") : "unbekannt",
                freeBytes < 0 || freeBytes >= 500L * 1024 * 1024),

            new IqRequirementCheck("Bildschirmauflösung",
                "≥ 1280 × 720",
                screenResolution,
                resolutionFits),

            new IqRequirementCheck("Anzeigesprachen",
                "Deutsch / Englisch (in der App umschaltbar)",
                $"System: {System.Globalization.CultureInfo.InstalledUICulture.Name}, " +
                $"aktuell: {System.Globalization.CultureInfo.CurrentUICulture.Name}",
                true)
        };
    }

    private static long GetFreeDiskBytes()
    {
        try
        {
            string? root = Path.GetPathRoot(AppContext.BaseDirectory);
            // A result of -1 marks the free space as unknown, for a missing path root or an
            // IOException.
            return root == null ? -1 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (IOException)
        {
            return -1;
        }
    }

    private static string FormatScreenResolution(Window window)
    {
        // Prefers the screen holding the window, then the primary screen.
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen == null)
        {
            return "unbekannt";
        }

        // The invariant digits and the '×' separator must match what TryParseResolution splits on.
        return FormattableString.Invariant($"{screen.Bounds.Width} × {screen.Bounds.Height}");
    }

    private static bool TryParseResolution(string text, out int width, out int height)
    {
        width = 0;
        height = 0;
        // TrimEntries drops the spaces around '×'; anything other than exactly two integer parts
        // returns false.
        string[] parts = text.Split('×', StringSplitOptions.TrimEntries);
        return parts.Length == 2
               && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out width)
               && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out height);
    }

    /// <summary>
    /// Reads the subject of the executable's embedded Authenticode certificate, without a
    /// revocation/chain check. Returns <c>null</c> when the executable isn't signed (or
    /// can't be read).
    /// </summary>
    private static string? TryReadAuthenticodeSigner(string? exePath)
    {
        // Off Windows, or without a process path, no signer is read.
        if (exePath == null || !OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using X509Certificate cert = X509Certificate.CreateFromSignedFile(exePath);
            // The certificate is wrapped as an X509Certificate2 to reach its Subject and expiry
            // date.
            var cert2 = new X509Certificate2(cert);
            return $"{cert2.Subject} (gültig bis {cert2.NotAfter:yyyy-MM-dd})";
        }
        catch (CryptographicException)
        {
            // An unsigned or unreadable file surfaces here and yields null.
            return null;
        }
    }
}
