namespace ObtaRen.Core.Generators;

/// <summary>
/// A point of a constrained mixture region (extreme vertex or face centroid).
/// </summary>
/// <param name="Coordinates">The point's coordinates in concentration space.</param>
/// <param name="FaceDimension">0 for extreme vertices, the face-dimension index for centroids.</param>
public sealed record MixtureRegionPoint(double[] Coordinates, int FaceDimension)
{
    /// <summary>True when this point is an extreme vertex (face dimension zero).</summary>
    public bool IsVertex => FaceDimension == 0;
}
