namespace Dortetro.DataTable.Tidy.WideProjection;

using System.Globalization;

/// <summary>
/// Internal helpers shared across the built-in projections. Kept file-private-ish so
/// custom <see cref="IWideProjection"/> implementations don't accidentally rely on the
/// exact behaviour without the core team knowing.
/// </summary>
internal static class ParseHelpers
{
    /// <summary>
    /// Parse a grid cell edit to a nullable <see cref="double"/>.
    /// Returns <c>null</c> for null, empty, whitespace, or any value that fails to parse —
    /// this is intentional: clearing a cell must produce a delete, not a <c>NaN</c> write.
    /// </summary>
    public static double? ParseNumeric(object? value)
    {
        if (value is null) return null;
        // NaN is folded into null so it clears a cell rather than being written as a value.
        if (value is double d1) return double.IsNaN(d1) ? null : d1;
        if (value is float f1) return float.IsNaN(f1) ? null : f1;
        if (value is int i) return i;
        if (value is long l) return l;

        // Anything else is parsed as text with invariant culture, so "1.5" parses but "1,5" does
        // not.
        var text = value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : value.ToString();
        if (string.IsNullOrWhiteSpace(text)) return null;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && !double.IsNaN(parsed)
            ? parsed
            : null;
    }
}
