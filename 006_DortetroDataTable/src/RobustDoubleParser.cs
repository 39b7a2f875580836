/*
 * Parses user-typed numbers after stripping ordinary and non-breaking spaces, so "1 234.5" reads
 * as 1234.5; on failure the out value is NaN, which ParseOrNaN passes straight through.
 */
using System.Globalization;

namespace Dortetro.DataTable;

public static class RobustDoubleParser
{
    public static bool TryParse(string text, out double value)
    {
        value = double.NaN;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var clean = text.Trim().Replace(" ", "").Replace("\u00A0", "");

        // Invariant first: always tried first so "3.5" never becomes 35 in de-CH.
        if (double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ||
            double.TryParse(clean, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
        { value = v; return true; }
        return false;
    }

    public static double ParseOrNaN(string text) => TryParse(text, out var v) ? v : double.NaN;
}
