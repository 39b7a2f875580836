using System.Globalization;
using System.Text;

namespace ObtaRen.Core.Import;

/// <summary>
/// Numbers written with either a decimal comma or a decimal point, optionally with
/// thousands separators. Parsing with the ambient culture would silently change
/// values, so both forms are normalized first. Missing-value markers are treated
/// as missing rather than as data errors.
/// </summary>
public static class LocaleNumber
{
    /// <summary>
    /// Markers are matched against the trimmed text, ignoring case, so "N/A " and "NaN" both count
    /// as missing. A lone "." also counts as missing.
    /// </summary>
    private static readonly string[] MissingMarkers = { "-", "--", "–", "—", "n/a", "n.a.", "na", "nan", "null", "none", "#n/a", "#nv", "#wert!", "#value!", "?", "." };

    private const char NarrowNoBreakSpace = '\u202F';
    private const char RightSingleQuote = '\u2019';

    /// <summary>True for a value that means "no observation" rather than a bad number.</summary>
    public static bool IsMissing(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        string trimmed = raw.Trim();
        foreach (string marker in MissingMarkers)
        {
            if (trimmed.Equals(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses a number in either locale. Returns false for missing markers and for
    /// anything that is not unambiguously a number, so the caller records an issue
    /// instead of accepting a wrong value.
    /// </summary>
    public static bool TryParse(string? raw, out double value)
    {
        value = double.NaN;
        if (IsMissing(raw))
        {
            return false;
        }

        string canonical = Normalize(raw!);
        // An empty result from Normalize means the separators did not fit any grouping pattern, so
        // the value is rejected.
        return canonical.Length > 0 && double.TryParse(
            canonical,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>The parsed value, or null for missing or unparsable input.</summary>
    public static double? Parse(string? raw) => TryParse(raw, out double value) ? value : null;

    /// <summary>
    /// A culture-neutral canonical string ("." decimal point, no grouping), or an
    /// empty string when the input is not a number we understand.
    /// </summary>
    public static string Normalize(string raw)
    {
        // Whitespace, narrow no-break spaces and apostrophes used as thousands
        // separators are dropped, since double parsers reject them.
        var stripped = new StringBuilder(raw.Length);
        foreach (char ch in raw)
        {
            if (char.IsWhiteSpace(ch) || ch == NarrowNoBreakSpace || ch == '\'' || ch == RightSingleQuote)
            {
                continue;
            }

            stripped.Append(ch);
        }

        string text = stripped.ToString();
        if (text.Length == 0)
        {
            return text;
        }

        int lastDot = text.LastIndexOf('.');
        int lastComma = text.LastIndexOf(',');
        if (lastDot < 0 && lastComma < 0)
        {
            // Text with no separators is passed through unchanged, and the double parser decides
            // whether it is valid.
            return text;
        }

        char decimalSeparator;
        if (lastDot >= 0 && lastComma >= 0)
        {
            // When both separators occur, the last one is the decimal mark. For example, "1.234,5"
            // becomes "1234.5" and "1,234.5" becomes "1234.5".
            decimalSeparator = lastDot > lastComma ? '.' : ',';
        }
        else
        {
            char only = lastDot >= 0 ? '.' : ',';
            // A single separator type that occurs more than once can only be grouping.
            decimalSeparator = Count(text, only) > 1 ? '\0' : only;
        }

        // The value -1 means every separator must pass the grouping check.
        int decimalIndex = decimalSeparator == ',' ? lastComma : decimalSeparator == '.' ? lastDot : -1;
        var result = new StringBuilder(text.Length);
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            if (ch == '.' || ch == ',')
            {
                if (index == decimalIndex)
                {
                    result.Append('.');
                }
                else if (!IsGroupingPosition(text, index))
                {
                    // "12.34.5" is rejected here, because the first dot is not followed by exactly
                    // three digits.
                    return string.Empty;
                }

                continue;
            }

            result.Append(ch);
        }

        return result.ToString();
    }

    // A grouping mark must separate runs of exactly three digits; anything else
    // means the locale guess was wrong and the value should not be accepted.
    private static bool IsGroupingPosition(string text, int index)
    {
        if (index == 0 || !char.IsAsciiDigit(text[index - 1]))
        {
            return false;
        }

        for (int digit = 1; digit <= 3; digit++)
        {
            if (index + digit >= text.Length || !char.IsAsciiDigit(text[index + digit]))
            {
                return false;
            }
        }

        // A group of three digits must end at the end of the text or at another separator. So the
        // dot in "1.2345,6" fails the check.
        return index + 4 >= text.Length || text[index + 4] == '.' || text[index + 4] == ',';
    }

    private static int Count(string text, char ch)
    {
        int count = 0;
        foreach (char c in text)
        {
            if (c == ch)
            {
                count++;
            }
        }

        return count;
    }
}
