/*
 * Formats a p-value as text. GP style returns significance stars from StatNumberFormat. Any other
 * style prints fixed-point with the invariant culture, so 0.0123 with six digits becomes
 * "0.012300" with a dot separator whatever the user's locale.
 */
using System.Globalization;
using Dortetro.Analysis.Enums;
using Dortetro.Output.Formatting;

namespace Dortetro.Analysis.OneWayAnova
{
    public static class PValueFormatter
    {
        public static string FormatGP(double p) => StatNumberFormat.SignificanceStars(p);

        public static string Format(double p, PValueStyleType style, int decimalDigits = 6)
        {
            if (style == PValueStyleType.GP)
                return FormatGP(p);
            return p.ToString("F" + decimalDigits, CultureInfo.InvariantCulture);
        }
    }
}
