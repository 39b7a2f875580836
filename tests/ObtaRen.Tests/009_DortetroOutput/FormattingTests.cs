using System.Globalization;
using Dortetro.Output.Export;
using Dortetro.Output.Formatting;
using Dortetro.Output.Values;
using Xunit;

namespace ObtaRen.Tests.Output;

public class FormattingTests
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    [Theory]
    [InlineData(0.0004, "< 0.001")]
    [InlineData(0.0344, "0.034")]
    [InlineData(1.7, "1.000")]
    [InlineData(double.NaN, "n/a")]
    public void PValue_uses_three_decimals_and_a_less_than_floor(double p, string expected)
        => Assert.Equal(expected, StatNumberFormat.PValue(p, Inv));

    /// <summary>
    /// Each cut is strict: exactly 0.001 gets two stars, and exactly 0.05 is "ns".
    /// </summary>
    [Theory]
    [InlineData(0.0009, "***")]
    [InlineData(0.001, "**")]
    [InlineData(0.01, "*")]
    [InlineData(0.05, "ns")]
    public void SignificanceStars_cut_strictly_below_each_threshold(double p, string expected)
        => Assert.Equal(expected, StatNumberFormat.SignificanceStars(p));

    [Fact]
    public void Document_format_writes_counts_without_decimals_and_p_values_in_the_culture()
    {
        var de = CultureInfo.GetCultureInfo("de-DE");

        // A whole double prints with no decimals, 3.14159 rounds to 3,14, and 0.0004 keeps its
        // significant digit. A value marked as a p-value uses three fixed decimals.
        Assert.Equal("12", OutputValueFormatter.FormatDocument(OutputValue.FromDouble(12.0), de));
        Assert.Equal("3,14", OutputValueFormatter.FormatDocument(OutputValue.FromDouble(3.14159), de));
        Assert.Equal("0,0004", OutputValueFormatter.FormatDocument(OutputValue.FromDouble(0.0004), de));
        Assert.Equal("p < 0,001", StatNumberFormat.PValueStatement(0.00002, de));
        Assert.Equal("0,020", OutputValueFormatter.FormatDocument(OutputValue.FromPValue(0.02), de));
    }
}
