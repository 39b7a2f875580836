using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Dortetro.Analysis.Logging
{
    /// <summary>
    /// Privacy-preserving renderer for <see cref="ActivityLog.Add"/> arguments.
    /// <para>
    /// File paths collapse to <c>~/&lt;filename&gt;</c> so a session log never carries the
    /// user's local folder tree. Keys whose name implies a secret
    /// (<c>token</c>, <c>secret</c>, <c>password</c>, …) render as <c>&lt;redacted&gt;</c> regardless
    /// of value type. Long string values render only as their length to keep the buffer tight —
    /// no analysis ever needs a 4 KiB string in a one-line log entry.
    /// </para>
    /// </summary>
    public static class ActivityArgsSanitizer
    {
        /// <summary>
        /// Strings longer than this are shown only by length. For example, a 61-character value
        /// renders as "&lt;string len=61&gt;".
        /// </summary>
        private const int MaxValueChars = 60;

        // Lightweight keyword match — IndexOf with ordinal-ignore-case rather than Regex
        // because the keyword list is short and fixed at compile time, and Regex on the
        // hot path of every Add() call is overkill.
        private static readonly string[] SensitiveKeyFragments =
        {
            "token", "secret", "password", "apikey", "api_key", "auth"
        };

        /// <summary>
        /// Renders the supplied argument bag as a single <c>key=value, key=value</c> string
        /// suitable for appending to a one-line <see cref="ActivityKind.Argument"/> entry.
        /// Returns the empty string when <paramref name="args"/> is <c>null</c> or yields no entries.
        /// </summary>
        public static string Render(object args)
        {
            // A null or empty argument bag yields an empty string, never null.
            if (args == null) return string.Empty;
            List<KeyValuePair<string, object>> pairs = ExtractPairs(args);
            if (pairs.Count == 0) return string.Empty;

            var sb = new StringBuilder();
            bool first = true;
            foreach ((string key, object value) in pairs)
            {
                // Redaction is checked before rendering, so a secret is hidden whatever the
                // value's type, including null.
                if (IsSensitiveKey(key))
                {
                    if (!first) sb.Append(", ");
                    sb.Append(key).Append("=<redacted>");
                    first = false;
                    continue;
                }

                // Pairs whose rendered value is null are dropped entirely, and no separator is
                // written for them.
                string rendered = RenderValue(key, value);
                if (rendered == null) continue;

                if (!first) sb.Append(", ");
                sb.Append(key).Append('=').Append(rendered);
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strips the directory portion of <paramref name="path"/>, prepending <c>~/</c>
        /// so both <c>X/Y/Z.csv</c> and <c>Z.csv</c> round-trip to <c>~/Z.csv</c>.
        /// Covers Windows separators (<c>\</c>) and POSIX (<c>/</c>) evenly.
        /// </summary>
        public static string SanitizePath(string path)
        {
            // Null, empty and whitespace-only paths all render as "(empty)".
            if (string.IsNullOrWhiteSpace(path)) return "(empty)";
            string leaf = SafeGetFileName(path);
            // A path ending in a separator, such as "data/", has an empty leaf and renders as
            // "(unknown)".
            if (!String.IsNullOrEmpty(leaf))
                return "~/" + leaf;
            return "(unknown)";
        }

        // ----- internals -----

        private static List<KeyValuePair<string, object>> ExtractPairs(object args)
        {
            var result = new List<KeyValuePair<string, object>>();

            // Common shapes first — no reflection needed.
            if (args is IEnumerable<KeyValuePair<string, object>> directDict)
            {
                // Matches only an exact object-valued pair sequence. Dictionary<string,string>
                // does not match here and falls through to the next branch.
                result.AddRange(directDict);
                return result;
            }

            if (args is IEnumerable<KeyValuePair<string, string>> stringDict)
            {
                foreach (KeyValuePair<string, string> kv in stringDict)
                    result.Add(new KeyValuePair<string, object>(kv.Key, kv.Value));
                return result;
            }

            // Anonymous-type fallback. The properties of an anonymous type are public,
            // get-only — reflection here runs only on the few non-dictionary calls (e.g.
            // `new { Path = path, Rows = n }`), not on the per-cell hot path.
            Type type = args.GetType();
            // Public properties only. An indexer or a throwing getter fails in GetValue and is
            // skipped by the catch below.
            PropertyInfo[] props = type.GetProperties();
            foreach (PropertyInfo p in props)
            {
                if (!p.CanRead) continue;
                object value;
                try { value = p.GetValue(args); }
                catch
                {
                    continue;
                }
                result.Add(new KeyValuePair<string, object>(p.Name, value));
            }
            return result;
        }

        private static bool IsSensitiveKey(string key)
        {
            // A null or empty key is never treated as sensitive.
            if (String.IsNullOrEmpty(key)) return false;
            foreach (string fragment in SensitiveKeyFragments)
            {
                // This is a substring match, so any key merely containing a fragment is redacted
                // too, for example "Author" through "auth".
                if (key.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string RenderValue(string key, object value)
        {
            // A null value renders as the literal text "null".
            if (value == null) return "null";

            // Path keys: collapse to filename so we never leak the user's directory tree.
            if (LooksLikePathKey(key) && value is string pathStr)
                return SanitizePath(pathStr);

            switch (value)
            {
                case string s:
                    if (s.Length > MaxValueChars) return $"<string len={s.Length}>";
                    // Commas and equals signs are swapped so a value cannot fake an extra
                    // "key=value" pair in the joined line. For example, "a=b,c" becomes "a:b;c".
                    return s.Replace(',', ';').Replace('=', ':');
                case bool bo:    return bo ? "true" : "false";
                case int  i32:   return i32.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case long i64:   return i64.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // G4 with invariant culture keeps entries short and locale-independent. For
                // example, 3.14159 becomes "3.142".
                case double d:   return d.ToString("G4", System.Globalization.CultureInfo.InvariantCulture);
                case Enum en:    return en.ToString();
                default:
                    Type t = value.GetType();
                    // Non-primitive objects show only their type name, so their contents never
                    // reach the log.
                    return t.IsPrimitive
                        ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
                        : $"<{t.Name}>";
            }
        }

        /// <summary>
        /// Case-insensitive substring match, so keys such as "FilePath", "Profile" or "OutputFile"
        /// all count as path keys.
        /// </summary>
        private static bool LooksLikePathKey(string key) =>
            key.Contains("path", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("file", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Splits the path on the last forward OR backslash, returning the leaf name.
        /// </summary>
        private static string SafeGetFileName(string path)
        {
            if (String.IsNullOrEmpty(path)) return String.Empty;
            // Both '/' and '\\' are treated as separators on every OS. For example, "C:\\x\\y.csv"
            // and "a/b/y.csv" both yield "y.csv".
            int last = path.LastIndexOfAny(s_pathSeparators);
            return last < 0 ? path : path.Substring(last + 1);
        }

        private static readonly char[] s_pathSeparators = { '/', '\\' };
    }
}
