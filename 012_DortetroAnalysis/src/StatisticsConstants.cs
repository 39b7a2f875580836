namespace Dortetro.Analysis;

/// <summary>
/// Shared thresholds and conventions for p-value reporting.
/// </summary>
public static class StatisticsConstants
{
    /// <summary>
    /// Default random seed used across bootstrap operations (e.g. ICC BCa).
    /// Provided for reproducibility; callers may supply their own seed.
    /// </summary>
    public const int DefaultRandomSeed = 42;

    /// <summary>
    /// Threshold for display of p-values. Values below this are shown as "&lt; .001".
    /// </summary>
    public const double PValueDisplayThreshold = 0.001;

    /// <summary>
    /// Text shown in place of formatted tiny p-values.
    /// </summary>
    public const string PValueBelowThreshold = "< .001";

    /// <summary>
    /// Formats a p-value for UI display using the standard convention —
    /// three decimal places with leading zero stripped (e.g. ".043").
    /// Values below <see cref="PValueDisplayThreshold"/> render as "&lt; .001".
    /// </summary>
    public static string FormatPValue(double p)
    {
        if (double.IsNaN(p)) return "NaN";
        // Infinities and negative values are not checked. A negative p would take this branch.
        if (p < PValueDisplayThreshold) return PValueBelowThreshold;
        // F3 rounds first, so 0.0004 is caught above, but 0.9996 rounds to "1.000". Trimming only
        // leading zeros turns 0.043 into ".043".
        return p.ToString("F3", System.Globalization.CultureInfo.InvariantCulture).TrimStart('0');
    }

    /// <summary>
    /// Formats a p-value for logging/tooltips. Preserves the leading zero;
    /// values below <see cref="PValueDisplayThreshold"/> render as "&lt; .001".
    /// </summary>
    public static string FormatPValueFull(double p)
    {
        if (double.IsNaN(p)) return "NaN";
        if (p < PValueDisplayThreshold) return PValueBelowThreshold;
        // Same threshold and rounding as FormatPValue, keeping the leading zero, so 0.043 becomes
        // "0.043".
        return p.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
    }
}
