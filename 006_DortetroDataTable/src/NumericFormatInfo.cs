using System.Collections.Generic;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable;

/// <summary>
/// Static lookup for <see cref="NumericFormatDescriptor"/>. Every
/// <see cref="NumericFormat"/> enum value has an entry; the
/// <see cref="NumericFormat.None"/> row is the "no override" sentinel.
///
/// Each descriptor carries a .NET format string (for
/// <c>DateTimeOffset.ToString(format, …)</c>-style rendering) and a
/// strftime-style <see cref="NumericFormatDescriptor.PlotlyTickFormat"/>.
/// </summary>
public static class NumericFormatInfo
{
    /// <summary>
    /// Return the descriptor for <paramref name="f"/>. Always returns a valid
    /// entry — falls back to <see cref="NumericFormat.None"/> for unknown
    /// enum values (defensive against a future enum extension being loaded
    /// into an older core lib).
    /// </summary>
    public static NumericFormatDescriptor Get(NumericFormat f)
        => _table.TryGetValue(f, out NumericFormatDescriptor? d) ? d : _table[NumericFormat.None];

    /// <summary>All registered descriptors. For UI dropdowns.</summary>
    public static IReadOnlyDictionary<NumericFormat, NumericFormatDescriptor> All => _table;

    /// <summary>True when <paramref name="f"/> belongs to the Date, DateTime or
    /// Aggregation group. False for plain-numeric, time-of-day and duration
    /// formats.</summary>
    public static bool IsDateLike(NumericFormat f)
    {
        // Get never throws, so an unknown enum value falls back to the None row's Plain group and
        // is reported as not date-like.
        NumericFormatGroup g = Get(f).Group;
        return g == NumericFormatGroup.Date
            || g == NumericFormatGroup.DateTime
            || g == NumericFormatGroup.Aggregation;
    }

    // ── Registry ────────────────────────────────────────────────────────
    private static readonly Dictionary<NumericFormat, NumericFormatDescriptor> _table = new()
    {
        // ── Plain ──────────────────────────────────────────────────────
        [NumericFormat.None] = new(
            NumericFormat.None,
            NumericFormatGroup.Plain,
            LocKey:        "ColumnInfo.FormatNumber",
            NetFormat:     null,
            PlotlyTickFormat: null),

        // ── Date ───────────────────────────────────────────────────────
        [NumericFormat.Date]        = new(NumericFormat.Date,        NumericFormatGroup.Date,     "ColumnInfo.FormatDate",        "yyyy-MM-dd",   "%Y-%m-%d"),
        [NumericFormat.DateDe]      = new(NumericFormat.DateDe,      NumericFormatGroup.Date,     "ColumnInfo.FormatDateDe",      "dd.MM.yyyy",   "%d.%m.%Y"),
        [NumericFormat.DateDeShort] = new(NumericFormat.DateDeShort, NumericFormatGroup.Date,     "ColumnInfo.FormatDateDeShort", "dd.MM.yy",     "%d.%m.%y"),
        [NumericFormat.DateUk]      = new(NumericFormat.DateUk,      NumericFormatGroup.Date,     "ColumnInfo.FormatDateUk",      "dd/MM/yyyy",   "%d/%m/%Y"),
        [NumericFormat.DateUs]      = new(NumericFormat.DateUs,      NumericFormatGroup.Date,     "ColumnInfo.FormatDateUs",      "MM/dd/yyyy",   "%m/%d/%Y"),

        // ── DateTime ───────────────────────────────────────────────────
        [NumericFormat.DateTime]   = new(NumericFormat.DateTime,   NumericFormatGroup.DateTime, "ColumnInfo.FormatDateTime",   "yyyy-MM-dd HH:mm:ss",     "%Y-%m-%d %H:%M:%S"),
        [NumericFormat.DateTimeDe] = new(NumericFormat.DateTimeDe, NumericFormatGroup.DateTime, "ColumnInfo.FormatDateTimeDe", "dd.MM.yyyy HH:mm",       "%d.%m.%Y %H:%M"),
        [NumericFormat.DateTimeMs] = new(NumericFormat.DateTimeMs, NumericFormatGroup.DateTime, "ColumnInfo.FormatDateTimeMs", "yyyy-MM-dd HH:mm:ss.fff", "%Y-%m-%d %H:%M:%S.%L"),
        [NumericFormat.IsoTz]      = new(NumericFormat.IsoTz,      NumericFormatGroup.DateTime, "ColumnInfo.FormatIsoTz",      "yyyy-MM-ddTHH:mm:sszzz",  "%Y-%m-%dT%H:%M:%S"),

        // ── Time-of-day ────────────────────────────────────────────────
        // .NET uses backslash-escaped colons in format strings ("\:" reads
        // as a literal ':' rather than the culture time-separator).
        [NumericFormat.Time]      = new(NumericFormat.Time,      NumericFormatGroup.Time, "ColumnInfo.FormatTime",      @"hh\:mm\:ss",     "%H:%M:%S"),
        [NumericFormat.TimeShort] = new(NumericFormat.TimeShort, NumericFormatGroup.Time, "ColumnInfo.FormatTimeShort", @"hh\:mm",        "%H:%M"),
        [NumericFormat.TimeMs]    = new(NumericFormat.TimeMs,    NumericFormatGroup.Time, "ColumnInfo.FormatTimeMs",    @"hh\:mm\:ss\.fff", "%H:%M:%S.%L"),

        // ── Aggregation (computed columns) ────────────────────────────
        [NumericFormat.Year]       = new(NumericFormat.Year,       NumericFormatGroup.Aggregation, "ColumnInfo.FormatYear",       @"yyyy",        "%Y"),
        [NumericFormat.MonthShort] = new(NumericFormat.MonthShort, NumericFormatGroup.Aggregation, "ColumnInfo.FormatMonthShort", "MMM yyyy",    "%b %Y"),
        [NumericFormat.MonthLong]  = new(NumericFormat.MonthLong,  NumericFormatGroup.Aggregation, "ColumnInfo.FormatMonthLong",  "MMMM yyyy",   "%B %Y"),
        [NumericFormat.Quarter]    = new(NumericFormat.Quarter,    NumericFormatGroup.Aggregation, "ColumnInfo.FormatQuarter",    null,           "%Y-%m"),
        [NumericFormat.IsoWeek]    = new(NumericFormat.IsoWeek,    NumericFormatGroup.Aggregation, "ColumnInfo.FormatIsoWeek",    null,           "%G-W%V"),

        // ── Duration ──────────────────────────────────────────────────
        [NumericFormat.Duration] = new(NumericFormat.Duration, NumericFormatGroup.Duration, "ColumnInfo.FormatDuration", null, null),
    };
}
