using static Dortetro.Analysis.Scagnostics.Engine.MinimumSpanningTree;

namespace Dortetro.Analysis.Scagnostics.Geometry;

/// <summary>
/// Alpha-shape outline of a point set, used by <c>SkinnyMeasure</c> to
/// detect elongated / band-like configurations.
/// </summary>
/// <remarks>
/// The alpha shape is derived from the Delaunay triangulation: triangles
/// whose longest edge exceeds <c>alpha</c> are removed, and edges belonging
/// to exactly one surviving triangle form the outline. This implementation
/// returns the surviving triangles, the outline edges, the total area and
/// the outline perimeter.
/// </remarks>
public static class AlphaShape
{
    public sealed record AlphaShapeReport(
        double Alpha,
        IReadOnlyList<DelaunayTriangulation.Triangle> InteriorTriangles,
        IReadOnlyList<(int U, int V)> BoundaryEdges,
        double Area,
        double Perimeter);

    /// <summary>
    /// Compute the alpha-shape for <paramref name="points"/>. If
    /// <paramref name="alpha"/> is not supplied, it defaults to the 90th
    /// percentile of the Delaunay edge lengths.
    /// </summary>
    public static AlphaShapeReport? Compute(IReadOnlyList<Point2D> points, double? alpha = null)
    {
        // A triangulation needs at least three points; null means there is no shape.
        if (points is null || points.Count < 3)
        {
            return null;
        }

        IReadOnlyList<DelaunayTriangulation.Triangle> allTri = DelaunayTriangulation.Compute(points);
        if (allTri.Count == 0)
        {
            return null;
        }

        double threshold;
        // A caller-supplied alpha is used unchanged, with no range check.
        if (alpha is { } a0)
        {
            threshold = a0;
        }
        else
        {
            double[] lengths = DelaunayTriangulation.ExtractEdges(allTri)
                .Select(e => points[e.u].DistanceTo(points[e.v]))
                .OrderBy(l => l)
                .ToArray();
            // With the default threshold, roughly the longest tenth of Delaunay edges exceeds the
            // cut, so triangles touching them are dropped.
            threshold = Quantile(lengths, 0.90);
        }

        var kept = new List<DelaunayTriangulation.Triangle>();
        foreach (DelaunayTriangulation.Triangle t in allTri)
        {
            // Edges exactly equal to the threshold are kept.
            if (MaxEdge(points, t) <= threshold)
            {
                kept.Add(t);
            }
        }

        if (kept.Count == 0)
        {
            // Every triangle was too large; zero area and perimeter make SkinnyMeasure return
            // null.
            return new AlphaShapeReport(threshold, kept, Array.Empty<(int, int)>(), 0.0, 0.0);
        }

        var edgeCount = new Dictionary<(int, int), int>();
        foreach (DelaunayTriangulation.Triangle t in kept)
        {
            foreach ((int U, int V) e in t.Edges())
            {
                // Counting works only if Edges() gives each shared edge the same key in both
                // triangles; an edge counted once is on the outline.
                edgeCount.TryGetValue(e, out int n);
                edgeCount[e] = n + 1;
            }
        }

        List<(int U, int V)> boundary = edgeCount
            .Where(kv => kv.Value == 1)
            .Select(kv => kv.Key)
            .ToList();

        double area = 0.0;
        foreach (DelaunayTriangulation.Triangle t in kept)
        {
            // Triangles never overlap, so their sum is the shape's area, holes included.
            area += TriangleArea(points[t.A], points[t.B], points[t.C]);
        }

        double perimeter = 0.0;
        foreach ((int U, int V) e in boundary)
        {
            // Outline edges are unordered, and the perimeter also includes the edges of any inner
            // holes.
            perimeter += points[e.U].DistanceTo(points[e.V]);
        }

        return new AlphaShapeReport(threshold, kept, boundary, area, perimeter);
    }

    private static double MaxEdge(IReadOnlyList<Point2D> points, DelaunayTriangulation.Triangle t)
    {
        double d0 = points[t.A].DistanceTo(points[t.B]);
        double d1 = points[t.B].DistanceTo(points[t.C]);
        double d2 = points[t.C].DistanceTo(points[t.A]);
        return Math.Max(d0, Math.Max(d1, d2));
    }

    private static double TriangleArea(Point2D a, Point2D b, Point2D c)
    {
        return Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) * 0.5;
    }

    /// <summary>
    /// Interpolating quantile, the same as the one in MstMeasures.
    /// </summary>
    private static double Quantile(double[] sorted, double q)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }

        if (sorted.Length == 1)
        {
            return sorted[0];
        }

        if (q <= 0)
        {
            return sorted[0];
        }

        if (q >= 1)
        {
            return sorted[^1];
        }

        double position = q * (sorted.Length - 1);
        int low = (int)Math.Floor(position);
        int high = (int)Math.Ceiling(position);
        if (low == high)
        {
            return sorted[low];
        }

        double frac = position - low;
        return sorted[low] * (1 - frac) + sorted[high] * frac;
    }
}
