namespace Dortetro.Analysis.Scagnostics.Geometry;

public static class DelaunayTriangulation
{
    /// <summary>
    /// Bowyer–Watson incrementally inserts each input point.
    /// Each insertion removes triangles whose circumcircle contains
    /// the point and re-triangulates the polygonal hole.
    ///
    /// Implementation: we isolate the bad triangles, take their
    /// boundary edges (edges that appear exactly once across all
    /// bad triangles), and connect each boundary edge with the
    /// new point.
    /// </summary>
    public static IReadOnlyList<Triangle> Compute(IReadOnlyList<Point2D> points)
    {
        if (points == null) throw new ArgumentNullException(nameof(points));

        // Fewer than three points cannot form a triangle, so the result is empty rather than an
        // error.
        int n = points.Count;
        if (n < 3) return Array.Empty<Triangle>();

        // Bounding box → super-triangle that strictly contains all points.
        double minX = points[0].X, minY = points[0].Y;
        double maxX = minX, maxY = minY;
        for (int i = 1; i < n; i++)
        {
            var p = points[i];
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        double dx = maxX - minX, dy = maxY - minY;
        double dmax = Math.Max(dx, dy);
        // All points coincide, so no super-triangle can be sized; the result is empty.
        if (dmax <= 0) return Array.Empty<Triangle>();

        double midX = (minX + maxX) / 2;
        double midY = (minY + maxY) / 2;

        // Super-triangle vertices are appended at indices n, n+1, n+2 in the
        // working point buffer.
        var s0 = new Point2D(midX - 20 * dmax, midY - dmax, -100);
        var s1 = new Point2D(midX, midY + 20 * dmax, -101);
        var s2 = new Point2D(midX + 20 * dmax, midY - dmax, -102);

        var buf = new Point2D[n + 3];
        for (int i = 0; i < n; i++) buf[i] = points[i];
        buf[n] = s0; buf[n + 1] = s1; buf[n + 2] = s2;

        // Indices n, n+1 and n+2 refer to the super-triangle vertices in buf, so every input index
        // stays below n.
        var triangles = new List<Triangle> { new Triangle(n, n + 1, n + 2) };

        for (int p = 0; p < n; p++)
        {
            var newPoint = buf[p];

            // Find bad triangles.
            var bad = new List<Triangle>();
            foreach (var t in triangles)
            {
                var a = buf[t.A];
                var b = buf[t.B];
                var c = buf[t.C];
                if (InCircumcircle(a, b, c, newPoint))
                    bad.Add(t);
            }

            // Extract boundary edges: edges that belong to exactly one bad triangle.
            var edgeCount = new Dictionary<(int a, int b), int>();
            foreach (var t in bad)
                foreach (var e in t.Edges())
                {
                    // A missing key leaves c at 0, so the first sighting stores 1.
                    edgeCount.TryGetValue(e, out var c);
                    edgeCount[e] = c + 1;
                }

            // Drop bad triangles.
            triangles.RemoveAll(t => bad.Contains(t));

            // Connect new point to each boundary edge.
            foreach (var kv in edgeCount)
            {
                var (u, v) = kv.Key;
                // Edges counted twice lie between two bad triangles inside the hole, so linking
                // them to the new point would overlap triangles.
                if (kv.Value != 1) continue;  // shared inside the hole
                triangles.Add(new Triangle(u, v, p));
            }
        }

        // Strip triangles touching super-triangle vertices.
        return triangles.Where(t => t.A < n && t.B < n && t.C < n).ToList();
    }

    /// <summary>
    /// True when D lies strictly inside the circle passing
    /// through A, B, C. Uses the standard determinant test,
    /// normalized so positive = inside for CCW-oriented A,B,C.
    /// </summary>
    public static bool InCircumcircle(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        // Orient A, B, C counter-clockwise.
        if (ConvexHull.Cross(a, b, c) < 0)
        {
            var tmp = c; c = b; b = tmp;
        }

        double adx = a.X - d.X, ady = a.Y - d.Y;
        double bdx = b.X - d.X, bdy = b.Y - d.Y;
        double cdx = c.X - d.X, cdy = c.Y - d.Y;

        double ad2 = adx * adx + ady * ady;
        double bd2 = bdx * bdx + bdy * bdy;
        double cd2 = cdx * cdx + cdy * cdy;

        double det = adx * (bdy * cd2 - cdy * bd2)
                   - ady * (bdx * cd2 - cdx * bd2)
                   + ad2 * (bdx * cdy - bdy * cdx);

        // Points exactly on the circle give 0 and are not inside, so cocircular points do not mark
        // triangles as bad.
        return det > 0;
    }

    /// <summary>
    /// All edges of a triangulation, deduplicated and oriented (u &lt; v).
    /// </summary>
    public static IReadOnlyList<(int u, int v)> ExtractEdges(IReadOnlyList<Triangle> triangles)
    {
        var set = new HashSet<(int u, int v)>();
        foreach (var t in triangles)
            foreach (var (u, v) in t.Edges())
                set.Add((u, v));
        // Every edge is already ordered by Triangle.Order, so the set removes shared edges between
        // neighbouring triangles.
        return set.Select(e => (e.u, e.v)).ToList();
    }

    public sealed record Triangle(int A, int B, int C)
    {
        public IEnumerable<(int u, int v)> Edges()
        {
            yield return Order(A, B);
            yield return Order(B, C);
            yield return Order(C, A);
        }

        /// <summary>
        /// Ordering makes (3,1) and (1,3) the same key, which both the boundary count and the
        /// deduplication depend on.
        /// </summary>
        private static (int, int) Order(int u, int v) => u < v ? (u, v) : (v, u);

        public bool ContainsVertex(int idx) => A == idx || B == idx || C == idx;
    }
}
