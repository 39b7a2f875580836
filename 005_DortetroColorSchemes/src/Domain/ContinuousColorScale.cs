/*
 * A scheme made of color stops plus a diverging flag; the constructor fixes the base Kind to
 * Continuous instead of taking it as an argument.
 */
using System.Collections.Generic;

namespace Dortetro.ColorSchemes.Domain;

public sealed record ContinuousColorScale: ColorScheme
{
    public ContinuousColorScale(string Id, string Name, ColorSchemeOrigin Origin, IReadOnlyList<ColorStop> Stops, bool IsDiverging)
        : base(Id, Name, ColorSchemeKind.Continuous, Origin)
    {
        this.Stops       = Stops;
        this.IsDiverging = IsDiverging;
    }

    public IReadOnlyList<ColorStop> Stops { get; init; }

    public bool IsDiverging { get; init; }

    /// <summary>
    /// Yields five values in constructor order, omitting Kind because it is always Continuous here.
    /// </summary>
    public void Deconstruct(out string Id, out string Name, out ColorSchemeOrigin Origin, out IReadOnlyList<ColorStop> Stops, out bool IsDiverging)
    {
        Id          = this.Id;
        Name        = this.Name;
        Origin      = this.Origin;
        Stops       = this.Stops;
        IsDiverging = this.IsDiverging;
    }
}
