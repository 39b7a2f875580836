using System.Text.RegularExpressions;
using Sentry;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// What leaves the machine when a crash report is sent, and what never does.
///
/// A desktop stack trace is a path-disclosing artifact: source file paths routinely embed an OS
/// username, which can plausibly identify a participant of a study. Stack frames keep only the file
/// basename, user directories and the OS user name are redacted from text, extras are filtered, and
/// the server name, user and machine name are dropped.
/// </summary>
public static class CrashReportScrubber
{
    private const string Redacted = "[Filtered]";

    /// <summary>
    /// Group 1 keeps the separator and the Users or home segment, so "C:\Users\anna\x" becomes
    /// "C:\Users\[Filtered]\x".
    /// </summary>
    private static readonly Regex UserDirRegex = new(
        @"(?i)([/\\](?:Users|home)[/\\])([^/\\]+)", RegexOptions.Compiled);

    public static SentryEvent Scrub(SentryEvent evt)
    {
        evt.ServerName = null;
        // Replaced with an empty user rather than null so no user data is kept or filled back in.
        evt.User = new SentryUser();
        evt.Contexts.Device.Name = null;           // no machine name

        // The keys are copied to a list first because SetExtra changes the dictionary while it is
        // being enumerated.
        foreach (string key in evt.Extra.Keys.ToList())
        {
            // Extras are replaced wholesale, not redacted, because their contents are arbitrary.
            evt.SetExtra(key, Redacted);
        }

        foreach (string key in evt.Tags.Keys.ToList())
        {
            // RedactText returns null only for a null tag value; the fallback keeps tag values
            // non-null.
            evt.SetTag(key, RedactText(evt.Tags[key]) ?? Redacted);
        }

        if (evt.Message is { } message)
        {
            message.Message = RedactText(message.Message);
            message.Formatted = RedactText(message.Formatted);
        }

        foreach (var ex in evt.SentryExceptions ?? Enumerable.Empty<Sentry.Protocol.SentryException>())
        {
            ex.Value = RedactText(ex.Value);
            ScrubFrames(ex.Stacktrace);
        }

        foreach (var thread in evt.SentryThreads ?? Enumerable.Empty<SentryThread>())
        {
            ScrubFrames(thread.Stacktrace);
        }

        return evt;
    }

    private static void ScrubFrames(SentryStackTrace? stacktrace)
    {
        if (stacktrace is null)
        {
            return;
        }

        // Keep the language's recordable symbol (type/method) for debugging, but drop the absolute
        // path — `FileName ?? AbsolutePath` may hold an absolute build/home path (which names the
        // OS user). Reduce what remains to its basename.
        foreach (var frame in stacktrace.Frames)
        {
            // AbsolutePath is used when FileName is missing, so a frame still keeps a basename
            // after AbsolutePath is cleared.
            frame.FileName = FileNameOnly(frame.FileName ?? frame.AbsolutePath);
            frame.AbsolutePath = null;
        }
    }

    public static string? FileNameOnly(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        int slash = path.LastIndexOfAny(new[] { '/', '\\' });
        // Both separators are checked so Windows and Unix paths both reduce, e.g. "/a/b/c.cs" to
        // "c.cs".
        return slash < 0 ? path : path[(slash + 1)..];
    }

    public static string? RedactText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Directory names are removed first, then the OS user name wherever it appears elsewhere
        // in the text.
        string result = UserDirRegex.Replace(text, m => m.Groups[1].Value + Redacted);
        string user = Environment.UserName;
        if (!string.IsNullOrEmpty(user))
        {
            // The user name is escaped so characters such as '.' match literally; matching ignores
            // case.
            result = Regex.Replace(result, Regex.Escape(user), Redacted, RegexOptions.IgnoreCase);
        }

        return result;
    }
}
