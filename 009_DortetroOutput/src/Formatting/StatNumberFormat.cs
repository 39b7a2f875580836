using System.Globalization;

namespace Dortetro.Output.Formatting;

/// <summary>
/// P3-1b: one place that knows how Dortetro prints numbers — P-values
/// (significance threshold style), effect sizes and descriptive statistics.
/// All methods take the target culture explicitly; callers decide Invariant
/// vs User (this is presentation only — never used for serialization).
/// </summary>
public static class StatNumberFormat
{
    public const int DefaultPValueDecimals = 3;
    public const int DefaultEffectSizeDecimals = 2;
    public const int DefaultDescriptiveDecimals = 2;

    /// <summary>P-value with the conventional significance threshold: values
    /// below 10^-decimals render as "&lt; 0.001" instead of "0.000" (which
    /// reads as an error, not as a result). Values outside [0, 1] are clamped.</summary>
    public static string PValue(double p, CultureInfo culture, int decimals = DefaultPValueDecimals)
    {
        if (double.IsNaN(p)) return "n/a";   // presentation only — not localized strings
        // Clamping means a slightly negative rounding artefact prints as "< 0.001" and anything
        // above 1 prints as "1.000".
        if (p < 0) p = 0;
        if (p > 1) p = 1;

        // With decimals = 3 the threshold is 0.001; p = 0.0004 gives "< 0.001", p = 0.034 gives
        // "0.034".
        double threshold = Math.Pow(10, -decimals);   // 10^-decimals
        return p < threshold
            ? "< " + threshold.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), culture)
            : p.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), culture);
    }

    /// <summary>P-value with a conventional symbol prefix and operator —
    /// "p = 0.034" or "p &lt; 0.001". The symbol is a parameter so callers
    /// can request "p°" or another variant without changing the formatting
    /// policy. <paramref name="decimals"/> controls the significance
    /// threshold (values below 10^-decimals collapse to the "less than"
    /// form, e.g. default 3 → "&lt; 0.001").</summary>
    public static string PValueStatement(double p, CultureInfo culture, string symbol = "p", int decimals = DefaultPValueDecimals)
    {
        string formatted = PValue(p, culture, decimals);
        // Only the "less than" form starts with '<', so this picks the operator without reparsing
        // the number.
        return formatted.StartsWith('<')
            ? symbol + " " + formatted
            : symbol + " = " + formatted;
    }

    /// <summary>Significance stars per the conventional APA cuts. Returns
    /// empty string for NaN so callers can concatenate safely.</summary>
    public static string SignificanceStars(double p)
    {
        if (double.IsNaN(p)) return string.Empty;
        // Boundaries are strict: p = 0.05 exactly is "ns", p = 0.01 is "*".
        if (p < 0.001) return "***";
        if (p < 0.01) return "**";
        if (p < 0.05) return "*";
        return "ns";
    }

    /// <summary>Fixed-decimals number with Infinity/NaN rendering for display
    /// surfaces; callers that need an inline label still own localization.</summary>
    public static string Number(double value, CultureInfo culture, int decimals)
    {
        if (double.IsNaN(value)) return "n/a";   // presentation only — not localized strings
        // Infinity gets a symbol because "F" formatting would print the culture's infinity text.
        if (double.IsPositiveInfinity(value)) return "∞";
        if (double.IsNegativeInfinity(value)) return "−∞";
        return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), culture);
    }

    public static string EffectSize(double value, CultureInfo culture, int decimals = DefaultEffectSizeDecimals)
        => Number(value, culture, decimals);

    public static string TestStatistic(double value, CultureInfo culture, int decimals = 2)
        => Number(value, culture, decimals);

    /// <summary>Descriptive value (mean, SD, median, CI bound, …): 2 decimals
    /// unless the value is an integer (counts, Ns), in which case 0 — never
    /// prints 3+ pointless decimals on a count.</summary>
    public static string Descriptive(double value, CultureInfo culture, int decimals = DefaultDescriptiveDecimals)
    {
        if (double.IsNaN(value)) return "n/a";   // presentation only — not localized strings
        if (double.IsPositiveInfinity(value)) return "∞";
        if (double.IsNegativeInfinity(value)) return "−∞";

        // Exact integer (finite, small enough to print without exponent) → 0
        // decimals.
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
            return value.ToString("F0", culture);

        // Round to fixed decimals, then detect collapse (e.g. 0.0001 → "0.00"):
        // fall back to three significant digits.
        double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // Example: 0.0004 rounds to 0 at 2 decimals, so it prints via G3 as "0.0004" instead of
        // "0.00".
        if (rounded == 0 && value != 0)
            return value.ToString("G3", culture);

        return rounded.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), culture);
    }
}
