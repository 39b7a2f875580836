namespace Dortetro.GraphicPlots.DendrogramPlot;

/// <summary>The distance between two observations.</summary>
public enum DistanceMetric
{
    Euclidean,
    Manhattan,
    Cosine,
    Correlation,
    Mahalanobis,
    Chebyshev,
}
