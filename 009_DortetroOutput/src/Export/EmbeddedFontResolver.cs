/*
 * Supplies PDFsharp with font data from font files embedded in this assembly, so output does not
 * depend on fonts installed on the machine. EnsureRegistered installs the one shared instance as
 * PDFsharp's global resolver, once per process. PDFsharp then calls ResolveTypeface to turn a
 * family name plus bold and italic flags into a face name, which is a resource file name. Later it
 * calls GetFont with that face name to get the bytes. Bytes are read from the manifest resource on
 * the first request for a face and cached for the life of the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PdfSharp.Fonts;

namespace Dortetro.Output.Export;

public sealed class EmbeddedFontResolver : IFontResolver, IFontResolverMarker
{
    private const string ResourcePrefix = "Dortetro.Output.Export.Fonts.";

    private static readonly Lazy<EmbeddedFontResolver> _instance =
        new(() => new EmbeddedFontResolver(), isThreadSafe: true);
    private static readonly object _registerLock = new();
    /// <summary>
    /// Set only inside the lock, after the resolver has been assigned.
    /// </summary>
    private static bool _registered;

    private readonly ConcurrentDictionary<string, byte[]> _fontCache =
        new(StringComparer.Ordinal);

    public static EmbeddedFontResolver Instance => _instance.Value;

    public static void EnsureRegistered()
    {
        // The unlocked check keeps later calls from taking the lock. The check inside the lock
        // stops a second thread that passed the first check from assigning the resolver again.
        if (_registered) return;
        lock (_registerLock)
        {
            if (_registered) return;
            GlobalFontSettings.FontResolver = Instance;
            _registered = true;
        }
    }

    public FontResolverInfo? ResolveTypeface(string? familyName, bool isBold, bool isItalic)
    {
        if (string.IsNullOrEmpty(familyName)) return null;

        var kind = NormaliseFamily(familyName);
        // Monospace ignores the italic flag. For example, ("Courier", bold, italic) gives
        // LiberationMono-Bold.ttf. Unknown families and empty names give null, and PDFsharp is
        // told the face is not available here.
        var resourceFile = (kind, isBold, isItalic) switch
        {
            (FontFamilyKind.Sans, true, true) => "LiberationSans-BoldItalic.ttf",
            (FontFamilyKind.Sans, true, false) => "LiberationSans-Bold.ttf",
            (FontFamilyKind.Sans, false, true) => "LiberationSans-Italic.ttf",
            (FontFamilyKind.Sans, false, false) => "LiberationSans-Regular.ttf",
            (FontFamilyKind.Mono, false, _) => "LiberationMono-Regular.ttf",
            (FontFamilyKind.Mono, true, _) => "LiberationMono-Bold.ttf",
            _ => null
        };
        return resourceFile is null ? null : new FontResolverInfo(resourceFile);
    }

    public byte[]? GetFont(string faceName)
    {
        if (string.IsNullOrEmpty(faceName)) return null;
        // Face names are compared ordinally, so the cache key matches the file name returned by
        // ResolveTypeface exactly. If LoadFontBytes throws, nothing is cached and the exception
        // reaches PDFsharp.
        return _fontCache.GetOrAdd(faceName, LoadFontBytes);
    }

    private static byte[] LoadFontBytes(string faceName)
    {
        // For example, "LiberationSans-Bold.ttf" becomes
        // "Dortetro.Output.Export.Fonts.LiberationSans-Bold.ttf". Any face name without a matching
        // resource throws rather than returning null.
        var resourceName = ResourcePrefix + faceName;
        var asm = typeof(EmbeddedFontResolver).Assembly;
        using var stream = asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded font resource '{resourceName}' not found in {asm.GetName().Name}.");
        using var ms = new MemoryStream((int)stream.Length);
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static FontFamilyKind NormaliseFamily(string familyName)
    {
        // Matching ignores case, so "arial" and "ARIAL" both map to Sans.
        if (string.Equals(familyName, "Helvetica", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(familyName, "Arial", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(familyName, "Liberation Sans", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(familyName, "LiberationSans", StringComparison.OrdinalIgnoreCase))
            return FontFamilyKind.Sans;

        if (string.Equals(familyName, "Courier New", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(familyName, "Courier", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(familyName, "Liberation Mono", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(familyName, "LiberationMono", StringComparison.OrdinalIgnoreCase))
            return FontFamilyKind.Mono;

        return FontFamilyKind.Unknown;
    }

    private enum FontFamilyKind
    {
        Unknown,
        Sans,
        Mono
    }
}
