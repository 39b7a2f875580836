using System.Collections.Generic;
using ObtaRen.Core.Constraints;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Options controlling the extreme-vertices mixture-region enumerator.
/// </summary>
public sealed record ExtremeVerticesOptions
{
    /// <summary>Highest face-dimension considered for face centroids. Default 1.</summary>
    public int MaxFaceCentroidDimension { get; init; } = 1;

    /// <summary>Include the overall centroid in the returned list.</summary>
    public bool IncludeOverallCentroid { get; init; } = true;

    /// <summary>Extra constraints to clip against before enumeration.</summary>
    public IReadOnlyList<LinearExpressionConstraint> AdditionalConstraints { get; init; }

    /// <summary>Numerical tolerance for the extreme-point vertex enumeration.</summary>
    public double Tolerance { get; init; } = 1e-9;
}
