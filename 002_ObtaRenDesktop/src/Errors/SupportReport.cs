/*
 * Builds zip support packages and helps hand them to a mail client or the file manager. Create
 * writes README, system info, optional incident text, every error-log file from ErrorLog's
 * directory (redacted) and the loaded project file into one archive, then prunes old packages.
 * BuildMailtoUri composes a mailto URI from localized texts, and OpenMail and OpenFolder pass
 * their targets to Launch, which uses the shell or a test override. The log pattern and directory
 * come from ErrorLog, so both classes must agree on file names.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.Errors;

/// <summary>
/// Supportpaket des Fehlerdialogs: sammelt den Fehlerkontext, die Protokolle und
/// Systemdaten unter <c>%APPDATA%/ObtaRen/Support</c> und hinterlegt eine vorbelegte
/// E-Mail an <see cref="Contact"/>.
///
/// Paketname mit Sekundenauflösung; die <see cref="KeepPackages"/> jüngsten bleiben.
///
/// Keine Rückmeldung an den Server. Paketerstellung und Protokollzugriff
/// sind best effort und werfen nie in die aufrufende Anzeige.
/// </summary>
public static class SupportReport
{
    /// <summary>Anzahl aufbewahrter Supportpakete.</summary>
    internal const int KeepPackages = 5;

    /// <summary>
    /// Together these form the pattern PruneOldPackages matches, so a file named any other way is
    /// never counted or deleted.
    /// </summary>
    internal const string FilePrefix = "ObtaRen-Support-";
    internal const string FileExtension = ".zip";

    /// <summary>Vorbelegte Ziel-E-Mail-Adresse.</summary>
    internal const string Contact = "vertrieb@hersteller.example";

    /// <summary>Obergrenze der vorbelegten <c>mailto:</c>-URI.</summary>
    private const int MaxMailtoLength = 1800;

    /// <summary>Mindestlänge eines Rechnernamens, der sicher geschwärzt werden kann.</summary>
    private const int MinRedactableNameLength = 4;

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Set only through OverrideDirectoryForTests; while null, DirectoryPath falls back to the
    /// roaming AppData folder, which GetFolderPath creates if missing.
    /// </summary>
    private static string? _directoryOverride;

    /// <summary>Verzeichnis der Supportpakete (<c>%APPDATA%/ObtaRen/Support</c>).</summary>
    public static string DirectoryPath =>
        _directoryOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ObtaRen", "Support");

    /// <summary>Testhaken: leitet ins angegebene Verzeichnis (<see langword="null"/> hebt auf).</summary>
    internal static void OverrideDirectoryForTests(string? directory) => _directoryOverride = directory;

    /// <summary>Testhaken: ersetzt den Programmstart (<see langword="null"/> hebt auf).</summary>
    internal static Func<String, bool>? LauncherOverride { get; set; }

    /// <summary>
    /// Erstellt ein Supportpaket (<c>.zip</c>) mit Protokollen, Systeminfo und dem
    /// Fehlerkontext. Gibt den Dateipfad zurück,
    /// <see langword="null"/> bei jedem I/O-Fehler.
    /// </summary>
    public static string? Create(SupportReportRequest request)
    {
        // A null request throws here, before the try, so it reaches the caller as an exception
        // instead of a null result.
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // The name holds the app version and the UTC time down to the second
            // (yyyyMMdd-HHmmss), so two packages in the same second share a path and File.Create
            // overwrites the earlier one.
            string path = Path.Combine(DirectoryPath,
                FilePrefix + ValidationService.AppVersion + "-"
                + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                + FileExtension);

            // One timestamp is shared by every entry, so all entries in the archive show the same
            // modification time.
            DateTimeOffset stamp = DateTimeOffset.UtcNow;
            // Disposing the ZipArchive writes its central directory, so the file is a complete zip
            // only after these blocks end, before pruning and returning.
            using (FileStream stream = File.Create(path))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                AddText(zip, "README.txt", ReadmeText(), stamp);
                AddText(zip, "system.txt", SystemInfo(), stamp);

                string? incident = request.IncidentDetails;
                // Null or empty incident details leave error.txt out of the package.
                if (incident is { Length: > 0 })
                {
                    AddText(zip, "error.txt", incident, stamp);
                }

                AddLogs(zip, stamp);
                AddProjectFile(zip, request.ProjectFile, stamp);
            }

            // Runs after the new archive is closed; as the newest file it is among the
            // KeepPackages survivors.
            PruneOldPackages();
            return path;
        }
        catch (Exception)
        {
            // Any exception from directory creation, archive writing or pruning becomes null, so
            // the calling dialog never sees it.
            return null;
        }
    }

    /// <summary>
    /// Baut die vorbelegte Fehlermeldungs-E-Mail als <c>mailto:</c>-URI. Überschreitet
    /// die URI <see cref="MaxMailtoLength"/>, bleibt nur der Betreff ohne Text.
    /// </summary>
    public static string BuildMailtoUri(string? packagePath)
    {
        string version = ValidationService.AppVersion;
        string subject = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Loc.T("Support.Mail.Subject"), version);
        string body = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Loc.T("Support.Mail.Body"),
            packagePath ?? Loc.T("Support.Mail.NoPackage"), version, Environment.OSVersion.VersionString);

        // Uri.EscapeDataString percent-encodes spaces and line breaks, and the length check below
        // measures this escaped form.
        string target = "mailto:" + Contact
            + "?subject=" + Uri.EscapeDataString(subject)
            + "&body=" + Uri.EscapeDataString(body);
        // If the escaped URI exceeds 1800 characters, the body is dropped and only the subject
        // remains; that shorter form is not checked again.
        return target.Length <= MaxMailtoLength
            ? target
            : "mailto:" + Contact + "?subject=" + Uri.EscapeDataString(subject);
    }

    /// <summary>Öffnet das E-Mail-Programm mit vorbelegter <c>mailto:</c>-URI.</summary>
    public static bool OpenMail(string? packagePath) =>
        Launch(BuildMailtoUri(packagePath));

    /// <summary>Öffnet den Ordner mit den Supportpaketen im Dateimanager des Systems.</summary>
    public static bool OpenFolder(string? packagePath)
    {
        // A package path opens its parent folder; null or empty opens the support directory.
        // Launch runs only if that folder exists, otherwise false.
        string? directory = packagePath is { Length: > 0 } ? Path.GetDirectoryName(packagePath) : DirectoryPath;
        return directory is { Length: > 0 } && Directory.Exists(directory) && Launch(directory);
    }

    /// <summary>
    /// LogFiles is queried at call time, so the reported count is the number of log files present
    /// when the package is built.
    /// </summary>
    internal static string SystemInfo()
    {
        var text = new StringBuilder();
        text.AppendLine("ObtaRen — Supportpaket")
            .AppendLine("======================")
            .Append("Erstellt (UTC):   ")
            .AppendLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture))
            .Append("App-Version:      ").AppendLine(ValidationService.AppVersion)
            .Append("Betriebssystem:   ").AppendLine(Environment.OSVersion.VersionString)
            .Append("Architektur:      ").Append(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture)
            .Append(" / Prozess ")
            .AppendLine(System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString())
            .Append(".NET-Runtime:     ")
            .AppendLine(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription)
            .Append("Prozessorkerne:   ")
            .AppendLine(Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append("Oberflächen-Spr.: ").AppendLine(Loc.Instance.Language.ToString())
            .Append("Kultur:           ").AppendLine(System.Globalization.CultureInfo.CurrentCulture.Name)
            .Append("Fehlerprotokolle: ")
            .AppendLine(LogFiles().Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return text.ToString();
    }

    private static FileInfo[] LogFiles()
    {
        try
        {
            var info = new DirectoryInfo(ErrorLog.DirectoryPath);
            // Same pattern as ErrorLog, so rolled files are included; a missing directory yields
            // an empty array rather than an exception.
            return !info.Exists
                ? Array.Empty<FileInfo>()
                : info.EnumerateFiles(ErrorLog.FilePrefix + "*" + ErrorLog.FileExtension)
                    .OrderByDescending(static f => f.LastWriteTimeUtc)
                    .ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<FileInfo>();
        }
    }

    private static void AddLogs(ZipArchive zip, DateTimeOffset stamp)
    {
        // Each log is read fully into memory; an unreadable file is skipped on its own and the
        // remaining logs are still added.
        foreach (FileInfo file in LogFiles())
        {
            try
            {
                // Erst CrashReportScrubber, dann den Rechnernamen schwärzen.
                AddText(zip, "logs/" + file.Name, Redact(File.ReadAllText(file.FullName)), stamp);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Protokolldatei gerade gesperrt — das Paket bleibt ein Paket.
            }
        }
    }

    /// <summary>
    /// Legt die geladene Projektdatei, sofern vorhanden, unter <c>projekt/</c> ins Paket.
    /// </summary>
    private static void AddProjectFile(ZipArchive zip, string? projectFile, DateTimeOffset stamp)
    {
        // A null, empty or nonexistent path leaves out the projekt/ entry without error.
        if (projectFile is not { Length: > 0 } || !File.Exists(projectFile))
        {
            return;
        }

        try
        {
            ZipArchiveEntry entry = zip.CreateEntry("projekt/" + Path.GetFileName(projectFile),
                CompressionLevel.Optimal);
            entry.LastWriteTime = stamp;
            using Stream source = File.OpenRead(projectFile);
            using Stream target = entry.Open();
            // The project file is copied byte for byte and, unlike the logs, does not pass through
            // Redact.
            source.CopyTo(target);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Die Projektdatei ist optional — das Paket entsteht auch ohne sie.
        }
    }

    /// <summary>Rechnernamen schwärzen — das Paket landet beim Support.</summary>
    private static string Redact(string text)
    {
        text = CrashReportScrubber.RedactText(text) ?? string.Empty;
        string machine = Environment.MachineName;
        // Names shorter than four characters are not replaced at all; only the scrubber's output
        // is returned.
        if (machine.Length < MinRedactableNameLength)
        {
            return text;
        }

        // Regex.Escape makes the machine name match literally, and IgnoreCase replaces every
        // spelling variant, upper or lower case, with [Filtered].
        return Regex.Replace(text, Regex.Escape(machine), "[Filtered]",
            RegexOptions.IgnoreCase);
    }

    private static void AddText(ZipArchive zip, string name, string content, DateTimeOffset stamp)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = stamp;
        using Stream stream = entry.Open();
        // Without a BOM, each entry starts directly with the content bytes.
        byte[] bytes = Utf8NoBom.GetBytes(content);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static string ReadmeText()
    {
        // The localized template receives Contact as its first placeholder argument.
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Loc.T("Support.Readme"), Contact);
    }

    private static void PruneOldPackages()
    {
        var info = new DirectoryInfo(DirectoryPath);
        // ToList materializes the sorted list before any deletion; Skip keeps the newest
        // KeepPackages files by LastWriteTimeUtc, so with seven packages the two oldest are
        // deleted.
        foreach (FileInfo old in info
                     .EnumerateFiles(FilePrefix + "*" + FileExtension)
                     .OrderByDescending(static f => f.LastWriteTimeUtc)
                     .Skip(KeepPackages)
                     .ToList())
        {
            try
            {
                old.Delete();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Wird gerade versandt — im nächsten Durchlauf erneut versuchen.
            }
        }
    }

    private static bool Launch(string target)
    {
        // A test override replaces the process start completely and its result is returned
        // unchanged.
        Func<string, bool>? runner = LauncherOverride;
        if (runner is not null)
        {
            return runner(target);
        }

        try
        {
            // UseShellExecute lets the operating system choose the handler, such as the mail
            // client for mailto: or the file manager for a folder; any exception turns into false.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
