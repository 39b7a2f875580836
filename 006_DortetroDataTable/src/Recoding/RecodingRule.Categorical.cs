using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dortetro.DataTable.Recoding;

/// <summary>
/// Replace each input label with a user-supplied output label. Mappings are
/// case-sensitive.
/// </summary>
public sealed class ValueMapRule : RecodingRule
{
    /// <summary>
    /// Source-label → target-label substitution. Anything not present falls
    /// back to <see cref="DefaultTarget"/>.
    /// </summary>
    public Dictionary<string, string> Mapping { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Target label to emit for inputs that have no entry in <see cref="Mapping"/>.
    /// <c>null</c> means "leave unchanged".
    /// </summary>
    public string? DefaultTarget { get; set; }

    public override RecodingKind OutputKind => RecodingKind.Categorical;

    public override string? ApplyToString(string? value)
    {
        // Null stays null even when DefaultTarget is set.
        if (value is null) return null;
        if (Mapping.TryGetValue(value, out var mapped)) return mapped;
        // A non-null DefaultTarget replaces every unmapped label.
        return DefaultTarget ?? value;
    }

    /// <summary>
    /// NaN is treated as a missing label, so the result for NaN is null despite the non-nullable
    /// return type.
    /// </summary>
    public override string DoubleToString(double value)
        => ApplyToString(double.IsNaN(value) ? null : value.ToString("R", CultureInfo.InvariantCulture))!;
}

public sealed class CaseTransformRule : RecodingRule
{
    public CaseMode Mode { get; set; }

    public override RecodingKind OutputKind => RecodingKind.Categorical;

    /// <summary>
    /// The null arm comes first, so the later arms can dereference value.
    /// </summary>
    public override string? ApplyToString(string? value) => Mode switch
    {
        _ when value is null => null,
        CaseMode.Lower => value.ToLowerInvariant(),
        CaseMode.Upper => value.ToUpperInvariant(),
        CaseMode.Title => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant()),
        CaseMode.TrimWhitespace => value.Trim(),
        _ => value,
    };

    public override string DoubleToString(double value)
        => ApplyToString(double.IsNaN(value) ? null : value.ToString("R", CultureInfo.InvariantCulture))!;
}

public sealed class RegexReplaceRule : RecodingRule
{
    public string Pattern { get; set; } = string.Empty;
    public string Replacement { get; set; } = string.Empty;
    public bool IgnoreCase { get; set; }

    [JsonIgnore]
    private Regex? _compiled;

    public override RecodingKind OutputKind => RecodingKind.Categorical;

    public override string? ApplyToString(string? value)
    {
        if (value is null) return null;
        if (string.IsNullOrEmpty(Pattern)) return value;
        try
        {
            // Built on first use and reused for every later value. An invalid pattern throws here
            // on each call and leaves _compiled null.
            _compiled ??= new Regex(Pattern,
                IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            // Replacement follows .NET substitution syntax, so "$1" inserts the first group.
            return _compiled.Replace(value, Replacement ?? string.Empty);
        }
        catch (ArgumentException)
        {
            // Invalid pattern — defensive no-op so a typo in the rule doesn't
            // detonate the whole grid render.
            return value;
        }
    }

    public override string DoubleToString(double value)
        => ApplyToString(double.IsNaN(value) ? null : value.ToString("R", CultureInfo.InvariantCulture))!;
}
