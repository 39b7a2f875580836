namespace Dortetro.DataTable.Enums;

/// <summary>
/// Display format of a numeric column. Date and date-time values are OLE Automation day serials,
/// time-of-day and duration values are hours (see <see cref="NumericFormatter"/>).
/// </summary>
public enum NumericFormat
{
    None,
    Auto,
    GeneralPoint,

    Date,
    DateDe,
    DateDeShort,
    DateUk,
    DateUs,

    DateTime,
    DateTimeDe,
    DateTimeMs,
    IsoTz,

    Time,
    TimeShort,
    TimeMs,

    Year,
    MonthShort,
    MonthLong,
    Quarter,
    IsoWeek,

    Duration,
}
