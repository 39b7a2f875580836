/*
 * Turns a position t into a hex colour by finding the pair of neighbouring stops around t and
 * blending their RGB channels linearly. Values at or beyond the first or last stop clamp to that
 * stop's stored hex. The scan assumes stops sorted by ascending position, since it takes the first
 * stop whose position is at least t.
 */
using System;
using System.Globalization;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.Services;

/// <summary>
/// Sampling helpers for <see cref="ContinuousColorScale"/>: linear
/// interpolation between neighbouring stops.
/// </summary>
public static class ContinuousScaleSampler
{
    public static string SampleAt(ContinuousColorScale scale, double t)
    {
        // Missing or empty stops give black; NaN becomes 0 and then clamps like any low value.
        if (scale?.Stops is null || scale.Stops.Count == 0) return "#000000";
        if (double.IsNaN(t)) t = 0.0;
        if (t <= scale.Stops[0].Position) return scale.Stops[0].Hex;
        if (t >= scale.Stops[^1].Position) return scale.Stops[^1].Hex;

        for (int i = 1; i < scale.Stops.Count; i++)
        {
            var lo = scale.Stops[i - 1];
            var hi = scale.Stops[i];
            if (t <= hi.Position)
            {
                double span = hi.Position - lo.Position;
                // Example: stops at 0.2 and 0.6 with t 0.5 give span 0.4 and frac 0.75; a zero
                // span uses the lower colour.
                double frac = span > 0 ? (t - lo.Position) / span : 0.0;
                return Lerp(lo.Hex, hi.Hex, frac);
            }
        }
        return scale.Stops[^1].Hex;
    }

    private static string Lerp(string aHex, string bHex, double f)
    {
        var (ar, ag, ab) = HexToRgb(aHex);
        var (br, bg, bb) = HexToRgb(bHex);
        // Example: channel 0x10 to 0x30 with f 0.75 gives 16 + 32 × 0.75 = 40, written as 28.
        int r = (int)Math.Round(ar + (br - ar) * f);
        int g = (int)Math.Round(ag + (bg - ag) * f);
        int b = (int)Math.Round(ab + (bb - ab) * f);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    private static (int r, int g, int b) HexToRgb(string hex)
    {
        // Input without a leading # or shorter than seven characters reads as black;
        // nine-character input skips two alpha digits, so interpolated output carries no alpha.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length < 7) return (0, 0, 0);
        // Tolerate both #RRGGBB and #AARRGGBB by examining length.
        int offset = hex.Length == 9 ? 3 : 1;
        int r = int.Parse(hex.AsSpan(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int g = int.Parse(hex.AsSpan(offset + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int b = int.Parse(hex.AsSpan(offset + 4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return (r, g, b);
    }
}
