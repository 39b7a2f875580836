using System.Text;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.Errors;

/// <summary>
/// Persistentes Fehlerprotokoll der Desktop-Oberfläche nach
/// <c>%APPDATA%/ObtaRen/Logs/obtaren-JJJJ-MM-TT.log</c>: Tagesdateien, Größenschutz
/// per Umbenennung auf Zeitstempelsuffix, Aufbewahrung der letzten
/// <see cref="KeepFiles"/> Dateien.
///
/// Eine Datei wird umbenannt, sobald ihre Größe die Grenze nicht unterschreitet.
///
/// UTF-8 ohne BOM. Schreibfehler dürfen die App nie in den
/// Fehlerpfad zurückreißen: jede Ausnahme wird <see langword="null"/>.
/// </summary>
public static class ErrorLog
{
    /// <summary>Rollover-Grenze in Bytes (512 KiB).</summary>
    internal const long MaxFileBytes = 512 * 1024;

    /// <summary>Anzahl Tagesdateien, die nach dem Schreiben behalten werden.</summary>
    internal const int KeepFiles = 14;

    internal const string FilePrefix = "obtaren-";
    internal const string FileExtension = ".log";

    /// <summary>
    /// Serializes rolling, appending and pruning within this process, because several channels can
    /// report at the same moment and would otherwise race on the same day file.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    private static string? _directoryOverride;

    /// <summary>Verzeichnis des Protokolls (<c>%APPDATA%/ObtaRen/Logs</c>).</summary>
    public static string DirectoryPath =>
        _directoryOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ObtaRen", "Logs");

    /// <summary>Tagesdatei des aktuellen Tages (<c>obtaren-JJJJ-MM-TT.log</c>, UTC).</summary>
    public static string CurrentFilePath =>
        Path.Combine(DirectoryPath, FilePrefix + DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + FileExtension);

    /// <summary>Testhaken: leitet ins angegebene Verzeichnis (<see langword="null"/> hebt auf).</summary>
    internal static void OverrideDirectoryForTests(string? directory) => _directoryOverride = directory;

    /// <summary>
    /// Hängt den Fehler an die Tagesdatei an. Gibt den Dateipfad zurück,
    /// <see langword="null"/> bei jedem I/O-Fehler.
    /// </summary>
    public static string? Write(ErrorChannel channel, Exception exception)
    {
        try
        {
            lock (Gate)
            {
                // Runs on every write because the folder may have been deleted since the last one;
                // it does nothing when the folder already exists.
                Directory.CreateDirectory(DirectoryPath);
                string path = CurrentFilePath;
                // The size check comes before the append, so a new entry always lands in the day
                // file and never in a renamed one. A 524,288-byte file is renamed; a 524,287-byte
                // file is not.
                RollIfTooLarge(path);
                File.AppendAllText(path, Describe(channel, exception), Utf8NoBom);
                // Pruning runs after the append, so the file just written is among the newest and
                // is never deleted.
                PruneOldFiles();
                return path;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Formatiert einen protokollierten Fehler aller Kanäle einheitlich.
    /// Meldung und Stacktrace laufen vor dem Schreiben durch <see cref="CrashReportScrubber"/>.
    /// </summary>
    public static string Describe(ErrorChannel channel, Exception exception)
    {
        var text = new StringBuilder();
        text.Append("=== ")
            .Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture))
            .Append(" | ObtaRen ").Append(ValidationService.AppVersion)
            .Append(" | ").Append(ChannelLabel(channel)).AppendLine(" ===");
        AppendException(text, exception, depth: 0);
        text.AppendLine();
        return text.ToString();
    }

    internal static string ChannelLabel(ErrorChannel channel) => channel switch
    {
        ErrorChannel.UiThread => "UI-Thread",
        ErrorChannel.BackgroundTask => "Task",
        ErrorChannel.Process => "AppDomain",
        _ => "Unbekannt",
    };

    private static void AppendException(StringBuilder text, Exception exception, int depth)
    {
        // Two spaces per nesting level, for example four spaces at depth 2.
        string indent = depth == 0 ? string.Empty : new string(' ', depth * 2);
        if (depth > 0)
        {
            text.Append(indent).AppendLine("--- InnerException ---");
        }

        text.Append(indent).Append(exception.GetType().FullName)
            .Append(": ").AppendLine(CrashReportScrubber.RedactText(exception.Message) ?? string.Empty);

        string? stackTrace = exception.StackTrace; // nach einem Throw gefüllt
        if (!string.IsNullOrEmpty(stackTrace))
        {
            text.AppendLine(CrashReportScrubber.RedactText(stackTrace));
        }

        // An AggregateException's InnerException is only its first inner exception. Walking
        // InnerExceptions keeps the sibling exceptions in the log.
        if (exception is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                AppendException(text, inner, depth + 1);
            }
        }
        else if (exception.InnerException is { } inner)
        {
            AppendException(text, inner, depth + 1);
        }
    }

    private static void RollIfTooLarge(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < MaxFileBytes)
        {
            return;
        }

        // The rolled name keeps the day and adds HHmmssfff, giving for example
        // "obtaren-<day>.134501123.log". It still matches the pattern obtaren-*.log, so rolled
        // files count toward KeepFiles.
        string rolled = Path.Combine(DirectoryPath,
            Path.GetFileNameWithoutExtension(path) + "."
            + DateTime.UtcNow.ToString("HHmmssfff", System.Globalization.CultureInfo.InvariantCulture)
            + FileExtension);
        // overwrite: true means two rolls within the same millisecond replace the earlier file
        // instead of throwing.
        File.Move(path, rolled, overwrite: true);
    }

    private static void PruneOldFiles()
    {
        var info = new DirectoryInfo(DirectoryPath);
        // The list is built with ToList before any delete, so nothing is deleted while the
        // directory is still being enumerated. Everything beyond the 14 most recently written
        // files is removed, whether it is a day file or a rolled file.
        foreach (FileInfo old in info
                     .EnumerateFiles(FilePrefix + "*" + FileExtension)
                     .OrderByDescending(static f => f.LastWriteTimeUtc)
                     .Skip(KeepFiles)
                     .ToList())
        {
            try
            {
                old.Delete();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Wird gerade gelesen/gesichert — im nächsten Durchlauf erneut versuchen.
            }
        }
    }
}
