/*
 * Formats statistics for display under a culture, with separate methods for p-values, effect
 * sizes, test statistics, descriptives and fixed decimals.
 */
namespace Dortetro.Output.Formatting;

public interface INumberFormatter
{
    System.Globalization.CultureInfo Culture { get; }

    string FormatPValue(double p);
    string FormatPValueStatement(double p, string symbol = "p");
    string FormatEffectSize(double value);
    string FormatTestStatistic(double value);
    string FormatDescriptive(double value);
    string FormatNumber(double value, int decimals);
}
