using Dortetro.DataTable;
using Dortetro.DataTable.Enums;
using Xunit;

namespace ObtaRen.Tests.DataTable;

public class NumericFormatterTests
{
    // OLE day 45292 is 2024-01-01; 45413 is 2024-05-01; 45656 is Monday 2024-12-30 (ISO week 2025-W01).
    [Theory]
    [InlineData(45292.5, NumericFormat.DateTime, "2024-01-01 12:00:00")]
    [InlineData(45413.0, NumericFormat.Quarter, "2024-Q2")]
    [InlineData(45656.0, NumericFormat.IsoWeek, "2025-W01")]
    [InlineData(25.0, NumericFormat.Time, "01:00:00")]
    [InlineData(30.0, NumericFormat.Duration, "1.06:00:00")]
    [InlineData(-1.5, NumericFormat.Duration, "-01:30:00")]
    [InlineData(double.NaN, NumericFormat.Date, "")]
    public void Format_renders_serials_and_hours(double value, NumericFormat format, string expected)
        => Assert.Equal(expected, NumericFormatter.Format(value, format));

    /// <summary>
    /// Parsing gives the start of the period: Q2 reads back as 45383, the first of April, and the
    /// date format drops the 18:00.
    /// </summary>
    [Theory]
    [InlineData("2024-Q2", NumericFormat.Quarter, 45383.0)]
    [InlineData("2025-W01", NumericFormat.IsoWeek, 45656.0)]
    [InlineData("1.06:00:00", NumericFormat.Duration, 30.0)]
    [InlineData("2024-01-01 18:00", NumericFormat.Date, 45292.0)]
    public void TryParse_reads_the_formatted_text_back(string text, NumericFormat format, double expected)
    {
        Assert.True(NumericFormatter.TryParse(text, format, out double value));
        // Compared to nine decimal places, since serials carry fractions of a day.
        Assert.Equal(expected, value, 9);
    }

    [Fact]
    public void Only_date_datetime_and_aggregation_formats_are_date_like()
    {
        Assert.True(NumericFormatInfo.IsDateLike(NumericFormat.Quarter));
        Assert.True(NumericFormatInfo.IsDateLike(NumericFormat.DateTimeMs));
        Assert.False(NumericFormatInfo.IsDateLike(NumericFormat.Time));
        Assert.False(NumericFormatInfo.IsDateLike(NumericFormat.None));
        Assert.Equal("%d.%m.%Y", NumericFormatInfo.Get(NumericFormat.DateDe).PlotlyTickFormat);
    }
}
