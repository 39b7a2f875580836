using System.Globalization;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Formatiert <see cref="RgbColor"/>-Werte als Plotly-taugliche CSS-Farbstrings
/// (<c>#RRGGBB</c> oder <c>rgba(r,g,b,a)</c>). Plotly akzeptiert nur CSS-Farben,
/// nicht den .NET-<c>#RRGGBBAA</c>-Hex.
/// </summary>
internal static class PlotlyColorFormatter
{
    internal static string ToCss(RgbColor c)
    {
        // Only fully opaque colours use the short hex form. Anything more transparent becomes
        // rgba, for example A=128 gives 128/255, written as 0.50.
        if (c.A >= 255)
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        return ToRgba(c, c.A / 255.0);
    }

    internal static string ToRgba(RgbColor c, double alpha)
    {
        if (alpha < 0) alpha = 0;
        if (alpha > 1) alpha = 1;
        // Invariant culture keeps the decimal point a dot, for example "0.50" rather than "0,50".
        return string.Format(CultureInfo.InvariantCulture,
            "rgba({0},{1},{2},{3:F2})", c.R, c.G, c.B, alpha);
    }

    /// <summary>
    /// Nimmt einen CSS-Hex-String (<c>#RRGGBB</c>) und wandelt ihn in einen
    /// rgba(...)-Plotly-tauglichen Farbstring.
    /// </summary>
    internal static string ToRgba(string hex, double alpha)
    {
        if (alpha < 0) alpha = 0;
        if (alpha > 1) alpha = 1;
        var a = alpha.ToString("F2", CultureInfo.InvariantCulture);

        // A missing or malformed value falls back to a fixed colour with the requested alpha,
        // instead of throwing.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length < 7)
        {
            return "rgba(70,130,180," + a + ")";
        }

        // Only the first six hex digits are read, so any trailing alpha digits are ignored.
        // Non-hex characters make int.Parse throw.
        int r = int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int g = int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int b = int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        return $"rgba({r},{g},{b},{a})";
    }
}
