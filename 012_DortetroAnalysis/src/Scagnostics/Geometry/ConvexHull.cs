namespace Dortetro.Analysis.Scagnostics.Geometry;

/// <summary>
/// 2D convex hull via Andrew's monotone chain algorithm — O(N log N).
/// Uses the canonical Andrew convention: sort by X, tie-break on
/// Y, and produce the hull in counter-clockwise order.
/// </summary>
public static class ConvexHull
{
    /// <summary>
    /// Returns the convex hull of the supplied points in counter-clockwise
    /// order as an open ring (the first vertex is not repeated at the end).
    /// If fewer than three distinct points are supplied, the deduplicated,
    /// sorted input is returned.
    /// </summary>
    public static IReadOnlyList<Point2D> Compute(IReadOnlyList<Point2D> points)
    {
        if (points is null)
        {
            throw new ArgumentNullException(nameof(points));
        }

        // Removing duplicates stops repeated points from adding zero-length hull edges; sorting is
        // the order the chain algorithm needs.
        List<Point2D> pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        int n = pts.Count;
        // Two or fewer distinct points come back sorted, not as a polygon.
        if (n < 3)
        {
            return pts;
        }

        var lower = new List<Point2D>();
        foreach (Point2D p in pts)
        {
            // Using "≤ 0" also removes collinear points, so only corner vertices remain.
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }
            lower.Add(p);
        }

        var upper = new List<Point2D>();
        // Scanning right to left builds the upper chain with the same left-turn test.
        for (int i = n - 1; i >= 0; i--)
        {
            Point2D p = pts[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }
            upper.Add(p);
        }

        // Drop the last vertex of each chain — it duplicates the first vertex
        // of the other chain, which is the canonical "open ring" layout.
        lower.RemoveAt(lower.Count - 1);
        // After this, lower ends just before the rightmost point and upper ends just before the
        // leftmost one.
        upper.RemoveAt(upper.Count - 1);

        lower.AddRange(upper);
        return lower;
    }

    /// <summary>Signed cross product of vectors <paramref name="o"/>→<paramref name="a"/> and <paramref name="o"/>→<paramref name="b"/>.</summary>
    /// <remarks>Positive means a → b is a left turn (counter-clockwise).</remarks>
    public static double Cross(Point2D o, Point2D a, Point2D b)
    {
        // Zero means the three points are collinear.
        return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }

    /// <summary>Polygon area via the Shoelace / Green's theorem formula.</summary>
    public static double PolygonArea(IReadOnlyList<Point2D> vertices)
    {
        if (vertices is null || vertices.Count < 3)
        {
            return 0.0;
        }

        double sum = 0.0;
        int count = vertices.Count;
        for (int i = 0; i < count; i++)
        {
            Point2D a = vertices[i];
            Point2D b = vertices[(i + 1) % count];
            // Shoelace term; taking the absolute value makes the area the same for either winding
            // order.
            sum += a.X * b.Y - b.X * a.Y;
        }

        return Math.Abs(sum) * 0.5;
    }

    /// <summary>Polygon perimeter (closed ring). Vertices are assumed to be in order.</summary>
    public static double PolygonPerimeter(IReadOnlyList<Point2D> vertices)
    {
        // With two vertices the ring closes back, so the result is twice their distance.
        if (vertices is null || vertices.Count < 2)
        {
            return 0.0;
        }

        double sum = 0.0;
        int count = vertices.Count;
        for (int i = 0; i < count; i++)
        {
            Point2D a = vertices[i];
            Point2D b = vertices[(i + 1) % count];
            sum += a.DistanceTo(b);
        }

        return sum;
    }
}
