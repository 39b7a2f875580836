/*
 * A scheme carrying a list of hex color strings; the constructor pins the base Kind to
 * Categorical, so callers cannot choose it.
 */
using System.Collections.Generic;

namespace Dortetro.ColorSchemes.Domain;

public sealed record CategoricalColorPalette: ColorScheme
{
    public CategoricalColorPalette(string Id, string Name, ColorSchemeOrigin Origin, IReadOnlyList<string> ColorsHex)
        : base(Id, Name, ColorSchemeKind.Categorical, Origin)
    {
        this.ColorsHex = ColorsHex;
    }

    public IReadOnlyList<string> ColorsHex { get; init; }

    /// <summary>
    /// Leaves out Kind, since every instance built by this constructor is Categorical.
    /// </summary>
    public void Deconstruct(out string Id, out string Name, out ColorSchemeOrigin Origin, out IReadOnlyList<string> ColorsHex)
    {
        Id        = this.Id;
        Name      = this.Name;
        Origin    = this.Origin;
        ColorsHex = this.ColorsHex;
    }
}
