using System;
using System.Globalization;

namespace Dortetro.Output.Media;

/// <summary>
/// Platform‑agnostic RGBA 32‑bit colour (four bytes R·G·B·A, 255 = opaque).  Pure record
/// struct with no dependencies beyond the .NET BCL; serialised to JSON through
/// <see cref="RgbColorJsonConverter"/>.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(RgbColorJsonConverter))]
public readonly record struct RgbColor(byte R, byte G, byte B, byte A)
{
    /// <summary>Construct from RGB 0‑255 with default opaque alpha.</summary>
    public static RgbColor FromRgb(byte r, byte g, byte b)
        => new(r, g, b, 255);

    /// <summary>Construct from packed 0xAARRGGBB integer (high byte = alpha).</summary>
    public static RgbColor FromArgb(int argb)
    {
        // Shifting a negative int keeps the sign bits, and the mask keeps one byte, so 0xFF336699
        // still yields A=255.
        byte a = (byte)((argb >> 24) & 0xFF);
        byte r = (byte)((argb >> 16) & 0xFF);
        byte g = (byte)((argb >>  8) & 0xFF);
        byte b = (byte)( argb        & 0xFF);
        return new(r, g, b, a);
    }

    /// <summary>Parse <c>#RRGGBB</c> / <c>#RGB</c> / <c>RRGGBB</c> / <c>RGB</c> /
    /// <c>#AARRGGBB</c> / <c>AARRGGBB</c> hex strings — leading <c>#</c> optional.</summary>
    public static RgbColor FromHex(string hex)
    {
        // Null throws ArgumentNullException rather than FormatException.
        ArgumentNullException.ThrowIfNull(hex);
        // Only one leading # is removed; any other length, including empty, reaches the
        // FormatException below.
        var s = hex.StartsWith('#') ? hex.AsSpan(1) : hex.AsSpan();
        switch (s.Length)
        {
            case 3:
            {
                // Shorthand doubles each digit, so F80 expands to FF, 88, 00; alpha is always
                // opaque.
                Span<char> rr = stackalloc char[2] { s[0], s[0] };
                Span<char> gg = stackalloc char[2] { s[1], s[1] };
                Span<char> bb = stackalloc char[2] { s[2], s[2] };
                return new(ParseHex2(rr), ParseHex2(gg), ParseHex2(bb), 255);
            }
            case 6:
                return new(ParseHex2(s[..2]), ParseHex2(s[2..4]), ParseHex2(s[4..6]), 255);
            case 8:
                // The eight-digit form puts alpha first, so it comes from the first two digits:
                // 80FF0000 gives A=0x80, R=0xFF, G=0, B=0.
                return new(ParseHex2(s[2..4]), ParseHex2(s[4..6]), ParseHex2(s[6..8]),
                          ParseHex2(s[..2]));
            default:
                throw new FormatException($"'{hex}' is not a valid #RGB/#RRGGBB/#AARRGGBB color.");
        }
    }

    /// <summary>Packed 0xAARRGGBB integer.</summary>
    public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

    /// <summary>#RRGGBB hex (or #AARRGGBB when alpha != 255) — culture‑invariant.</summary>
    public string ToHex()
        => A == 255 ? $"#{R:X2}{G:X2}{B:X2}" : $"#{A:X2}{R:X2}{G:X2}{B:X2}";

    public override string ToString() => ToHex();

    // ------------------------------ presets ------------------------------
    public static RgbColor Transparent => new(0, 0, 0, 0);
    public static RgbColor Black       => new(0, 0, 0, 255);
    public static RgbColor White       => new(255, 255, 255, 255);

    // ----------------------------- static helper -----------------------------
    internal static byte ParseHex2(ReadOnlySpan<char> span)
        => byte.Parse(span, NumberStyles.HexNumber,
           CultureInfo.InvariantCulture);
}
