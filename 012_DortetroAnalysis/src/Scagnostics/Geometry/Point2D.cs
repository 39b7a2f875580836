namespace Dortetro.Analysis.Scagnostics.Geometry;

/// <summary>A point of the (binned) scatter, with the index of the bin or observation it stands for.</summary>
public readonly record struct Point2D(double X, double Y, int Index)
{
    /// <summary>Euclidean distance to <paramref name="other"/>.</summary>
    public double DistanceTo(Point2D other)
    {
        double dx = X - other.X, dy = Y - other.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
