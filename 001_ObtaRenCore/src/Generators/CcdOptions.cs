using System;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Options controlling the central composite design generator.
/// </summary>
public sealed record CcdOptions
{
    /// <summary>CCD shape: circumscribed (axial ±α), inscribed (factorial range scaled),
    /// or face-centered (axial = ±1).</summary>
    public CcdType Type { get; init; }

    /// <summary>
    /// Number of center points. Default 5.
    /// </summary>
    public int CenterPoints { get; init; } = 5;

    /// <summary>Overrides the rotatable distance α in coded units; otherwise computed.</summary>
    public double? AlphaOverride { get; init; }

    /// <summary>Use a fractional factorial for the corner points rather than a full one.</summary>
    public bool FractionalCorners { get; init; } = false;
}
