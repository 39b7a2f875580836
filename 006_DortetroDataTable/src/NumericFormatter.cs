/*
 * Converts doubles to display text and back for each NumericFormat. Values are read as plain
 * numbers, as hour counts for durations and clock times, or as OLE Automation dates for date-like
 * formats. Format and TryParse mirror each other: a quarter formats from a date and parses back to
 * its first day, an ISO week parses back to its Monday, and a time of day maps to hours wrapped
 * into 0–24. A value that cannot be converted falls back to general "G10" number text, and parsing
 * accepts a plain number before it tries any format-specific text.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable;

public static class NumericFormatter
{
    /// <summary>
    /// Accepts year-first or quarter-first text such as "2024-Q3", "2024 Q3" or "Q3-2024", in
    /// either case; the quarter digits are range-checked later.
    /// </summary>
    private static readonly Regex QuarterPattern =
        new(@"^(?:(?<year>\d{4})\s*-?\s*Q(?<q>\d{1,2})|Q(?<q>\d{1,2})\s*-?\s*(?<year>\d{4}))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex IsoWeekPattern =
        new(@"^(?:(?<year>\d{4})\s*-?\s*W(?<wk>\d{1,2})|W(?<wk>\d{1,2})\s*-?\s*(?<year>\d{4}))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Format(double value, NumericFormat format, CultureInfo? culture = null)
    {
        // NaN shows as an empty cell.
        if (double.IsNaN(value)) return string.Empty;
        culture ??= CultureInfo.InvariantCulture;

        // Infinity is handled before any date or TimeSpan conversion, since neither type can
        // represent it.
        if (double.IsInfinity(value))
            return value.ToString("G10", culture);

        switch (format)
        {
            case NumericFormat.None:
                return value.ToString("G10", culture);

            case NumericFormat.Duration:
                return FormatDuration(value);

            case NumericFormat.Quarter:
            {
                var dt = SafeFromOADate(value);
                if (dt == null) return value.ToString("G10", culture);
                // Maps months to quarters: August is month 8, so (8 - 1) / 3 + 1 = 3, giving
                // "YYYY-Q3".
                int q = (dt.Value.Month - 1) / 3 + 1;
                return $"{dt.Value.Year:D4}-Q{q}";
            }
            case NumericFormat.IsoWeek:
            {
                var dt = SafeFromOADate(value);
                if (dt == null) return value.ToString("G10", culture);
                // Uses the ISO week-based year, not the calendar year, so a late-December date can
                // print as week 01 of the next year.
                int year = ISOWeek.GetYear(dt.Value);
                int wk = ISOWeek.GetWeekOfYear(dt.Value);
                return $"{year:D4}-W{wk:D2}";
            }
        }

        var fmt = NumericFormatInfo.Get(format);
        if (fmt.NetFormat is null) return value.ToString("G10", culture);

        if (fmt.Group == NumericFormatGroup.Time)
        {
            // The value is hours and is wrapped into [0, 24) so it reads as a clock time: 25.5
            // becomes 1.5 (01:30) and -1 becomes 23.
            var normalized = value % 24.0;
            if (normalized < 0) normalized += 24.0;
            var ts = TimeSpan.FromHours(normalized);
            return ts.ToString(fmt.NetFormat, culture);
        }

        var date = SafeFromOADate(value);
        return date?.ToString(fmt.NetFormat, culture) ?? value.ToString("G10", culture);
    }

    private static string FormatDuration(double hours)
    {
        // Values beyond TimeSpan's range would throw in FromHours, so they are shown as the raw
        // number.
        if (Math.Abs(hours) > TimeSpan.MaxValue.TotalHours)
            return hours.ToString("G10", CultureInfo.InvariantCulture);

        var ts = TimeSpan.FromHours(hours);
        bool neg = ts.Ticks < 0;
        // Every component of a negative TimeSpan is negative, so the sign is removed first and
        // added once in front: -1.5 hours gives "-01:30:00", and 26.5 hours gives "1.02:30:00".
        if (neg) ts = ts.Negate();
        var body = ts.Days > 0
            ? $"{ts.Days}.{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        return neg ? "-" + body : body;
    }

    public static bool TryParse(string? text, NumericFormat format, out double value, CultureInfo? culture = null)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        culture ??= CultureInfo.InvariantCulture;

        // A plain number is accepted for every format, trying invariant culture first so "3.5" is
        // read the same everywhere.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
        if (double.TryParse(text, NumberStyles.Float, culture, out value)) return true;

        switch (format)
        {
            case NumericFormat.None:
                return false;

            case NumericFormat.Duration:
                if (TimeSpan.TryParse(text, culture, out var dts) ||
                    TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out dts))
                {
                    // Duration text maps back to hours, so "1.02:30:00" yields 26.5.
                    value = dts.TotalHours;
                    return true;
                }
                return false;
        }

        var group = NumericFormatInfo.Get(format).Group;

        if (group == NumericFormatGroup.Time)
        {
            if (TimeSpan.TryParse(text, culture, out var ts) ||
                TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out ts))
            {
                // Wrapped into [0, 24) the same way Format wraps it.
                double h = ts.TotalHours % 24.0;
                if (h < 0) h += 24.0;
                value = h;
                return true;
            }
            return false;
        }

        // A quarter number outside 1–4 fails here, and the text still gets the general date parse
        // below.
        if (format == NumericFormat.Quarter && TryParseQuarter(text, out var qDate))
        {
            value = qDate.ToOADate();
            return true;
        }
        if (format == NumericFormat.IsoWeek && TryParseIsoWeek(text, out var wDate))
        {
            value = wDate.ToOADate();
            return true;
        }

        if (DateTime.TryParse(text, culture, DateTimeStyles.AssumeLocal, out var dt) ||
            DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out dt))
        {
            // Date formats drop the time of day, so the stored value is a whole day number.
            value = group == NumericFormatGroup.Date ? dt.Date.ToOADate() : dt.ToOADate();
            return true;
        }

        return false;
    }

    private static bool TryParseQuarter(string text, out DateTime date)
    {
        date = default;
        var m = QuarterPattern.Match(text.Trim());
        if (!m.Success) return false;
        int year = int.Parse(m.Groups["year"].Value, CultureInfo.InvariantCulture);
        int q = int.Parse(m.Groups["q"].Value, CultureInfo.InvariantCulture);
        if (q < 1 || q > 4) return false;
        int firstMonth = (q - 1) * 3 + 1;
        date = new DateTime(year, firstMonth, 1);
        return true;
    }

    private static bool TryParseIsoWeek(string text, out DateTime date)
    {
        date = default;
        var m = IsoWeekPattern.Match(text.Trim());
        if (!m.Success) return false;
        int year = int.Parse(m.Groups["year"].Value, CultureInfo.InvariantCulture);
        int wk = int.Parse(m.Groups["wk"].Value, CultureInfo.InvariantCulture);
        try
        {
            // The week is checked against that year's own week count, 52 or 53; a year that
            // ISOWeek rejects throws and is reported as no match.
            int wksInYear = ISOWeek.GetWeeksInYear(year);
            if (wk < 1 || wk > wksInYear) return false;
            date = ISOWeek.ToDateTime(year, wk, DayOfWeek.Monday);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static DateTime? SafeFromOADate(double v)
    {
        // Returns null for numbers outside the OLE Automation date range, so callers can fall back
        // to plain number text.
        try { return DateTime.FromOADate(v); }
        catch (ArgumentException) { return null; }
        catch (OverflowException) { return null; }
    }
}
