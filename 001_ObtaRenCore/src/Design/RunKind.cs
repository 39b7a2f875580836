namespace ObtaRen.Core.Design;

/// <summary>
/// The role of one run in a design. Saved projects store it by name, so members may be added but not
/// renamed.
/// </summary>
public enum RunKind
{
    /// <summary>A factorial corner point (every coded value at ±1).</summary>
    Corner,

    /// <summary>A centre point (every coded value at 0).</summary>
    Center,

    /// <summary>A star point on one axis (CCD).</summary>
    Axial,

    /// <summary>A mid-edge point (Box–Behnken, 3-level grids).</summary>
    Edge,

    /// <summary>A point inside the region that is neither corner, edge nor centre.</summary>
    Interior,

    /// <summary>A vertex of a constrained mixture region.</summary>
    Vertex,

    /// <summary>A mixture blend (lattice or centroid point).</summary>
    Blend,

    /// <summary>A repeat of an existing run.</summary>
    Replicate,

    /// <summary>A point added to test lack of fit.</summary>
    LackOfFit,

    /// <summary>A run of a nested (hierarchical) design.</summary>
    Nested,
}
